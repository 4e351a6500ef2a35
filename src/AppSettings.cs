namespace WinTop
{
    /// <summary>settings.json 中保存的配置。</summary>
    public sealed class AppSettings
    {
        public string Hotkey { get; set; } = "Ctrl+Alt+P";

        public bool AutoStart { get; set; }
    }
}
