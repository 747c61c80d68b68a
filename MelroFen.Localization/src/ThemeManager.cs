using System;

namespace MelroFen.Localization
{
    /// <summary>
    /// Holds the current theme. SupportedThemes: 0 Chinese, 1 English.
    /// </summary>
    public static class ThemeManager
    {
        public static readonly ThemeInfo[] SupportedThemes = new[] { new ThemeInfo("zh-CN"), new ThemeInfo("en-US") };

        public static ThemeInfo Theme { get; set; }
    }
}
