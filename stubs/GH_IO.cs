// Stand-in for GH_IO, Grasshopper's archive library, which no registry serves. Its archive is a
// small XML format of its own (README): <archive> holds named <chunk>s; an object chunk holds
// <item name="...">value</item>s, among them the object's type "GUID", "InstanceGuid" and "Pivot".
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Grasshopper;
using Grasshopper.Kernel;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetString(string name, string value);
    }

    public interface GH_IReader
    {
        bool ItemExists(string name);
        string GetString(string name);
    }

    public class GH_Chunk : GH_IWriter, GH_IReader
    {
        public GH_Chunk(XElement element = null) => Element = element ?? new XElement("chunk");

        public XElement Element { get; }

        public void SetString(string name, string value) => Element.Add(new XElement("item", new XAttribute("name", name), value));

        public bool ItemExists(string name) => Item(name) != null;

        public string GetString(string name) => Item(name).Value;

        private XElement Item(string name) => Element.Elements("item").FirstOrDefault(i => (string)i.Attribute("name") == name);
    }

    public class GH_Archive
    {
        private XElement _root;

        public bool Deserialize_Xml(string xml)
        {
            try
            {
                _root = XElement.Parse(xml);
                return _root.Name == "archive";
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>Reads each object chunk of the named chunk into the document, its type from the component server.</summary>
        public bool ExtractObject(GH_Document document, string name)
        {
            var chunk = _root.Elements("chunk").FirstOrDefault(c => (string)c.Attribute("name") == name);
            if (chunk == null) return false;
            foreach (var reader in chunk.Elements("chunk").Select(c => new GH_Chunk(c)))
            {
                var obj = Instances.ComponentServer.EmitObject(new Guid(reader.GetString("GUID")));
                if (obj == null) return false;
                obj.InstanceGuid = new Guid(reader.GetString("InstanceGuid"));
                float[] pivot = reader.GetString("Pivot").Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                obj.Attributes.Pivot = new PointF(pivot[0], pivot[1]);
                if (!obj.Read(reader)) return false;
                document.Objects.Add(obj);
            }
            return true;
        }
    }
}
