using System;
using System.Linq;
using System.Xml.Linq;

namespace MelroFen.Localization
{
    /// <summary>
    /// Reads resources from an XML file: &lt;Theme Name="..."&gt; holds &lt;Node Name="..."&gt;,
    /// which holds &lt;Key Name="..."&gt;text&lt;/Key&gt;. An unknown node or key gives null.
    /// </summary>
    public class XmlResourceProvider : IResourceProvider
    {
        private XDocument document;

        public XmlResourceProvider(string path)
        {
            document = XDocument.Load(path);
        }

        public Object GetResource(string nodeName, string key, ThemeInfo theme)
        {
            return document.Root.Elements("Theme").Where(t => (string)t.Attribute("Name") == theme.Name)
                .Elements("Node").Where(n => (string)n.Attribute("Name") == nodeName)
                .Elements("Key").Where(k => (string)k.Attribute("Name") == key)
                .Select(k => k.Value).FirstOrDefault();
        }
    }
}
