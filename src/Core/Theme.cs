using System;
using System.Reflection;
using System.Windows;

using NLog;

namespace WELNEVEL.Framework.Rawe.Core
{
    public enum ThemeType
    {
        ExpressionDarkTheme
    }

    public class ThemeChangedEventArgs : EventArgs
    {
        public ThemeChangedEventArgs(ThemeType themeType)
        {
            ThemeType = themeType;
        }

        public ThemeType ThemeType { get; }
    }

    public abstract class Theme
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised for the application once a theme has been applied.
        /// </summary>
        public static event EventHandler<ThemeChangedEventArgs> ThemeChanged;

        protected static void OnThemeChanged(ThemeChangedEventArgs e)
        {
            ThemeChanged?.Invoke(null, e);
        }

        /// <summary>
        /// Loads the XAML resource dictionary 'source' from the assembly at 'path'; null where it can't be loaded.
        /// </summary>
        protected static ResourceDictionary GetThemeResourceDictionary(string source, string path)
        {
            try
            {
                string assemblyName = Assembly.LoadFrom(path).GetName().Name;
                Uri uri = new Uri("/" + assemblyName + ";component/" + source.TrimStart('/'), UriKind.Relative);
                return Application.LoadComponent(uri) as ResourceDictionary;
            }
            catch (Exception exc)
            {
                logger.Warn(exc, "Theme resource '{0}' can't be loaded from '{1}'", source, path);
                return null;
            }
        }
    }
}
