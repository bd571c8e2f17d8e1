using NGSolutionGlobals;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace NGApplicationManager
{
    /// <summary>
    /// A list of packages in the update service's form: the service's updates.xml of what it
    /// offers, and installed.xml in the update folder of what is installed.
    /// </summary>
    [XmlRoot("Updates")]
    public class UpdateCatalog
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(UpdateCatalog));

        [XmlElement("Application")]
        public List<UpdatePackage> Applications = new List<UpdatePackage>();
        [XmlElement("PlugIn")]
        public List<ScannerPlugInVersion> PlugIns = new List<ScannerPlugInVersion>();

        public static UpdateCatalog Read(Stream stream)
        {
            return (UpdateCatalog)serializer.Deserialize(stream);
        }

        /// <summary>
        /// A missing file is an empty list.
        /// </summary>
        public static UpdateCatalog Load(string path)
        {
            if (!File.Exists(path))
            {
                return new UpdateCatalog();
            }
            using (FileStream stream = File.OpenRead(path))
            {
                return Read(stream);
            }
        }

        public void Save(string path)
        {
            using (FileStream stream = File.Create(path))
            {
                serializer.Serialize(stream, this);
            }
        }
    }
}
