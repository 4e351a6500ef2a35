/*
 * Loads and saves the app settings as JSON in a per-user application data folder.
 * SettingsSerializer handles the file and turns every read problem into default settings.
 * SettingsService wraps it: on load it takes the autostart flag from the autostart service, and on
 * save it applies autostart before writing the file.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace WinTop
{
    /// <summary>
    /// 持久化配置：设置保存在 %APPDATA%\WinTop\settings.json。
    /// </summary>
    public sealed class SettingsSerializer
    {
        private readonly string _path;

        public SettingsSerializer(string path)
        {
            _path = path;
        }

        public AppSettings Load()
        {
            // 出错时总是返回默认值，避免损坏的文件让启动流程陷入不可恢复的状态。
            try
            {
                if (!File.Exists(_path))
                {
                    return new AppSettings();
                }
                string json = File.ReadAllText(_path);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                AppSettings settings = serializer.Deserialize<AppSettings>(json);
                // A file that parses to null or has no hotkey is treated the same as a missing
                // file.
                if (settings == null || string.IsNullOrEmpty(settings.Hotkey))
                {
                    return new AppSettings();
                }
                return settings;
            }
            catch
            {
                return new AppSettings();
            }
        }

        public void Save(AppSettings settings)
        {
            string directory = Path.GetDirectoryName(_path);
            // GetDirectoryName returns an empty or null result for a path with no directory part,
            // and then no directory is created.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string json = serializer.Serialize(settings);
            File.WriteAllText(_path, json);
        }
    }

    public sealed class SettingsService
    {
        private readonly SettingsSerializer _serializer;

        public SettingsService()
        {
            string appData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WinTop");
            string path = Path.Combine(appData, "settings.json");
            _serializer = new SettingsSerializer(path);
        }

        public AppSettings Load()
        {
            AppSettings settings = _serializer.Load();
            // 自启状态以实际登记为准，避免设置页显示过期。
            settings.AutoStart = AutostartService.IsEnabled();
            return settings;
        }

        /// <summary>更新开机自启并写入设置；无论自启是否成功都会写入设置，返回自启是否设置成功。</summary>
        public bool Save(AppSettings settings)
        {
            bool autoStartOk;
            try
            {
                autoStartOk = AutostartService.SetEnabled(settings.AutoStart);
            }
            catch
            {
                autoStartOk = false;
            }
            // An exception from writing the file is not caught here and reaches the caller, unlike
            // an autostart failure, which only turns the result false.
            _serializer.Save(settings);
            return autoStartOk;
        }
    }
}
