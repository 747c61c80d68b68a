using System;

namespace MelroFen.Localization
{
    /// <summary>
    /// One theme, that is one language; Name is the culture name the resource file keys its texts by.
    /// </summary>
    public class ThemeInfo
    {
        public String Name { get; private set; }

        public ThemeInfo(String name)
        {
            Name = name;
        }
    }
}
