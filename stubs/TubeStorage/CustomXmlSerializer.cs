// Stand-in for the maker's TubeStorage assembly: CustomXmlSerializer, writing an object to an XML file with version and root name.
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace TubeStorage.Xml
{
    public static class CustomXmlSerializer
    {
        public static void SerializeToFile(object aObject, string aFileName, int aVersion, string aRootName, string aAppVersion, FileOptions aOptions)
        {
            XElement root = new XElement(XmlConvert.EncodeLocalName(aRootName),
                new XAttribute(CustomXmlCodec.VersionAttribute, aVersion),
                new XAttribute(CustomXmlCodec.AppVersionAttribute, aAppVersion ?? string.Empty));
            CustomXmlCodec.WriteObject(root, aObject);

            string directory = Path.GetDirectoryName(Path.GetFullPath(aFileName));
            Directory.CreateDirectory(directory);
            using (FileStream stream = new FileStream(aFileName, FileMode.Create, FileAccess.Write, FileShare.None, 4096, aOptions))
            {
                new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(stream);
            }
        }
    }
}
