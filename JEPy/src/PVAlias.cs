/*
 * Defines the alias entries and the XML-serialised list that holds them. Load reads the list with
 * DTD processing prohibited and no external resolver, and Save writes it back, replacing any
 * existing file.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace JEPy
{
    [Serializable]
    public class PVAlias
    {
        /// <summary>
        /// Key used for this entry in every plugin table.
        /// </summary>
        public String PvName;
        /// <summary>
        /// Variable name the entry takes in the Python scope.
        /// </summary>
        public String Alias;
        public bool isDevice;
        public bool isRmote;
        public bool isOutput;
    }

    [Serializable]
    [XmlInclude(typeof(PVAlias))]
    public class PVAliases
    {
        /// <summary>
        /// Untyped list; XmlInclude tells the serializer its items are PVAlias.
        /// </summary>
        public ArrayList allPvs;
        public void Save(String path)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(PVAliases));
            // FileMode.Create truncates an existing file before writing.
            Stream sw = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            serializer.Serialize(sw, this);
            sw.Close();
        }

        public static PVAliases Load(String path)
        {
            XmlSerializer deserializer = new XmlSerializer(typeof(PVAliases));
            using Stream sr = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            using XmlReader reader = XmlReader.Create(sr, settings);
            // A malformed file throws here; the reader and the stream are closed as the method ends.
            PVAliases result = (PVAliases)deserializer.Deserialize(reader);
            reader.Close();
            sr.Close();
            return result;
        }

        public PVAliases()
        {
            // A file with no entries therefore loads as an empty list rather than null.
            allPvs = new ArrayList();
        }
    }
}
