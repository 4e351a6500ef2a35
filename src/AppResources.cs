using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace WinTop
{
    /// <summary>程序集内嵌的图标与标志图片，只加载一次；缺少时为 null。</summary>
    public static class AppResources
    {
        public static readonly Icon AppIcon = Load("WinTop.AppIcon.ico", stream => new Icon(stream));

        public static readonly Image LogoImage = Load("WinTop.Logo.png", Image.FromStream);

        private static T Load<T>(string name, Func<Stream, T> create) where T : class
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            // The image keeps reading its stream, so the stream is left open.
            return stream == null ? null : create(stream);
        }
    }
}
