using System;
using System.IO;

namespace MelroFen.Localization
{
    /// <summary>
    /// Answers resource lookups for the current theme from the resource file beside the program.
    /// </summary>
    public class ResManager
    {
        public const String ResourceFile = "Localization.xml";

        public static readonly ResManager Instance = new ResManager();

        private IResourceProvider provider;

        private ResManager()
        {
            provider = new XmlResourceProvider(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ResourceFile));
        }

        public Object GetResource(string nodeName, string key)
        {
            return provider.GetResource(nodeName, key, ThemeManager.Theme);
        }
    }
}
