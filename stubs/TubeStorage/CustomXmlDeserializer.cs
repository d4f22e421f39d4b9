// Stand-in for the maker's TubeStorage assembly: CustomXmlDeserializer, reading an object back from an XML file, refusing too new versions.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace TubeStorage.Xml
{
    public static class CustomXmlDeserializer
    {
        /// Null when the file does not exist; throws when it cannot be read or its version is above aMaxVersion.
        public static T DeserializeFromFileOrNull<T>(string aDirectory, string aFileName, int aMaxVersion, params object[] aCtorArgs) where T : class
        {
            string path = Path.Combine(aDirectory, aFileName);
            if (!File.Exists(path))
            {
                return null;
            }
            return DeserializeFile<T>(path, aMaxVersion, aCtorArgs);
        }

        /// A new T when the file does not exist, cannot be read or is too new.
        public static T DeserializeFromFileOrDefault<T>(string aDirectory, string aFileName, int aMaxVersion) where T : class, new()
        {
            try
            {
                return DeserializeFromFileOrNull<T>(aDirectory, aFileName, aMaxVersion) ?? new T();
            }
            catch (Exception)
            {
                return new T();
            }
        }

        public static T DeserializeTypeFile<T>(string aFilePath, int aMaxVersion) where T : class
        {
            return DeserializeFile<T>(aFilePath, aMaxVersion, new object[0]);
        }

        private static T DeserializeFile<T>(string aPath, int aMaxVersion, object[] aCtorArgs) where T : class
        {
            XElement root = XDocument.Load(aPath).Root;
            XAttribute versionAttribute = root.Attribute(CustomXmlCodec.VersionAttribute);
            int version = versionAttribute == null ? 0 : int.Parse(versionAttribute.Value, CultureInfo.InvariantCulture);
            if (version > aMaxVersion)
            {
                throw new NotSupportedException(string.Format("File '{0}' has version {1}, newer than the supported version {2}.", aPath, version, aMaxVersion));
            }

            Type type = CustomXmlCodec.TypeOf(root, typeof(T));
            object obj = aCtorArgs != null && aCtorArgs.Length > 0
                ? Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, aCtorArgs, CultureInfo.InvariantCulture)
                : CustomXmlCodec.CreateInstance(type);
            CustomXmlCodec.ReadObject(root, obj);
            return (T)obj;
        }
    }
}
