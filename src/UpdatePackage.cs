using System.Collections.Generic;
using System.Xml.Serialization;

namespace NGSolutionGlobals
{
    /// <summary>
    /// One package the update service offers: its version, the file to fetch from the service
    /// and that file's size in bytes. An application update is one of these.
    /// </summary>
    public class UpdatePackage
    {
        [XmlAttribute]
        public string Version;
        [XmlAttribute]
        public string File;
        [XmlAttribute]
        public long Size;
    }

    /// <summary>
    /// A scanner plug-in package, for the scanner models listed and, where given, one firmware.
    /// </summary>
    public class ScannerPlugInVersion : UpdatePackage
    {
        [XmlAttribute]
        public string Family;
        [XmlAttribute]
        public string Name;
        [XmlAttribute]
        public string Firmware;
        [XmlElement("Model")]
        public List<string> Models = new List<string>();
    }
}
