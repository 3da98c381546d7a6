// Stand-in for the host SDK's resource loader: reads the keyed entries of a smartlet's
// resource file, a XAML ResourceDictionary. A sys:Uri entry gives a Uri, any other its text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Hp.TouchSmart.SmartletShared
{
    public class XamlElement
    {
        public object Value { get; set; }
    }

    public class ExternalResource
    {
        static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
        readonly Dictionary<string, XamlElement> _entries = new Dictionary<string, XamlElement>();

        public static ExternalResource Load(string path)
        {
            ExternalResource resource = new ExternalResource();
            using (Stream file = File.OpenRead(path))
            {
                foreach (XElement entry in XDocument.Load(file).Root.Elements())
                {
                    string key = (string)entry.Attribute(Xaml + "Key");
                    if (key == null) continue;
                    string text = entry.Value.Trim();
                    object value = entry.Name.LocalName == "Uri" ? new Uri(text, UriKind.RelativeOrAbsolute) : (object)text;
                    resource._entries[key] = new XamlElement { Value = value };
                }
            }
            return resource;
        }

        public XamlElement this[string key]
        {
            get
            {
                XamlElement entry;
                _entries.TryGetValue(key, out entry);
                return entry;
            }
        }
    }
}
