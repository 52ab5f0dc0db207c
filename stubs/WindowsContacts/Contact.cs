// Stand-in for Windows Contacts (Microsoft.Communications.Contacts), written for this project.
// A contact is a list of array nodes ("PhoneNumberCollection/PhoneNumber[2]"), each with labels, text leaves
// and binary leaves, kept in one XML file in the layout of the real .contact files:
//
//   <c:contact xmlns:c="http://schemas.microsoft.com/Contact">
//     <c:ContactIDCollection><c:ContactID><c:Value>5b0e...-...</c:Value></c:ContactID></c:ContactIDCollection>
//     <c:NameCollection><c:Name><c:GivenName>Mina</c:GivenName><c:FamilyName>Park</c:FamilyName>
//       <c:LabelCollection><c:Label>Preferred</c:Label></c:LabelCollection></c:Name></c:NameCollection>
//     <c:PhoneNumberCollection><c:PhoneNumber><c:Number>010-1234-5678</c:Number>
//       <c:LabelCollection><c:Label>Cellular</c:Label></c:LabelCollection></c:PhoneNumber></c:PhoneNumberCollection>
//     <c:PhotoCollection><c:Photo><c:Value c:ContentType="image/jpeg">(base64)</c:Value>
//       <c:LabelCollection><c:Label>UserTile</c:Label></c:LabelCollection></c:Photo></c:PhotoCollection>
//     <c:Notes>text</c:Notes>
//   </c:contact>
//
// Elements are read by local name (the namespace may be left out). A file without a ContactID gets one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Microsoft.Communications.Contacts
{
    /// <summary>
    /// One array node of a contact: its collection, labels, text leaves and binary leaves (bytes and MIME type).
    /// </summary>
    internal class ContactNode
    {
        public readonly string Collection;
        public readonly List<string> Labels = new List<string>();
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        public readonly Dictionary<string, KeyValuePair<byte[], string>> Binaries = new Dictionary<string, KeyValuePair<byte[], string>>();

        public ContactNode(string collection)
        {
            Collection = collection;
        }

        /// <summary>A text leaf; a missing one reads as "".</summary>
        public string Get(string leaf)
        {
            string value;
            return Values.TryGetValue(leaf, out value) ? value : "";
        }
    }

    /// <summary>
    /// A Windows contact: a .contact file once committed.
    /// </summary>
    public class Contact
    {
        private const string Ns = "http://schemas.microsoft.com/Contact";
        internal readonly List<ContactNode> Nodes = new List<ContactNode>();
        private string _path;

        /// <summary>A new contact with its own ContactID and no file yet.</summary>
        internal Contact() : this(null)
        {
            ContactIds.Add(Guid.NewGuid());
        }

        private Contact(string path)
        {
            _path = path;
            ContactIds = new LabeledPropertyCollection<Guid?>(this, "ContactIDCollection",
                n => { Guid id; return Guid.TryParse(n.Get("Value"), out id) ? id : (Guid?)null; },
                (n, v) => n.Values["Value"] = v.HasValue ? v.Value.ToString() : "");
            Names = new LabeledPropertyCollection<Name>(this, "NameCollection", n => new Name(Copy(n)), (n, v) => Replace(n, v._leaves));
            Positions = new LabeledPropertyCollection<Position>(this, "PositionCollection", n => new Position(Copy(n)), (n, v) => Replace(n, v._leaves));
            PhoneNumbers = new LabeledPropertyCollection<PhoneNumber>(this, "PhoneNumberCollection", n => new PhoneNumber(Copy(n)), (n, v) => Replace(n, v._leaves));
            EmailAddresses = new LabeledPropertyCollection<EmailAddress>(this, "EmailAddressCollection", n => new EmailAddress(Copy(n)), (n, v) => Replace(n, v._leaves));
            Addresses = new LabeledPropertyCollection<PhysicalAddress>(this, "PhysicalAddressCollection", n => new PhysicalAddress(Copy(n)), (n, v) => Replace(n, v._leaves));
            Urls = new LabeledPropertyCollection<Uri>(this, "UrlCollection",
                n => { Uri uri; return Uri.TryCreate(n.Get("Value"), UriKind.RelativeOrAbsolute, out uri) && n.Get("Value").Length > 0 ? uri : null; },
                (n, v) => n.Values["Value"] = v == null ? "" : v.OriginalString);
            Dates = new LabeledPropertyCollection<DateTime?>(this, "DateCollection",
                n => n.Get("Value").Length == 0 ? (DateTime?)null : XmlConvert.ToDateTime(n.Get("Value"), XmlDateTimeSerializationMode.RoundtripKind),
                (n, v) => n.Values["Value"] = v.HasValue ? XmlConvert.ToString(v.Value, XmlDateTimeSerializationMode.RoundtripKind) : "");
            Photos = new LabeledPropertyCollection<Photo>(this, "PhotoCollection", n => new Photo(n), null);
        }

        public LabeledPropertyCollection<Guid?> ContactIds { get; private set; }
        public LabeledPropertyCollection<Name> Names { get; private set; }
        public LabeledPropertyCollection<Position> Positions { get; private set; }
        public LabeledPropertyCollection<PhoneNumber> PhoneNumbers { get; private set; }
        public LabeledPropertyCollection<EmailAddress> EmailAddresses { get; private set; }
        public LabeledPropertyCollection<PhysicalAddress> Addresses { get; private set; }
        public LabeledPropertyCollection<Uri> Urls { get; private set; }
        public LabeledPropertyCollection<DateTime?> Dates { get; private set; }
        public LabeledPropertyCollection<Photo> Photos { get; private set; }
        public string Notes { get; set; }

        /// <summary>The contact's file; null until the first CommitChanges.</summary>
        public string Path
        {
            get { return _path; }
        }

        /// <summary>The id ContactManager.Remove takes.</summary>
        public string Id
        {
            get { return string.Format("/GUID:\"{0}\" /PATH:\"{1}\"", ContactIds.Default, _path); }
        }

        /// <summary>Adds an array node to a collection and returns its name, e.g. "PhotoCollection/Photo[1]".</summary>
        public string AddNode(string collectionName, bool appendNode)
        {
            // appendNode is ignored here, so the new node always goes last in its collection and
            // its index is the collection's new count. In Windows Contacts, whose CreateArrayNode
            // takes an append flag, a false value puts the node first instead.
            Nodes.Add(new ContactNode(collectionName));
            return string.Format("{0}/{1}[{2}]", collectionName, ElementName(collectionName), Nodes.Count(n => n.Collection == collectionName));
        }

        /// <summary>Sets a binary leaf ("PhotoCollection/Photo[1]/Value") from the whole stream.</summary>
        public void SetBinaryProperty(string propertyName, Stream value, string valueType)
        {
            int slash = propertyName.LastIndexOf('/');
            MemoryStream bytes = new MemoryStream();
            value.Position = 0;
            value.CopyTo(bytes);
            FindNode(propertyName.Substring(0, slash)).Binaries[propertyName.Substring(slash + 1)] = new KeyValuePair<byte[], string>(bytes.ToArray(), valueType);
        }

        public LabelCollection GetLabelCollection(string nodeName)
        {
            return new LabelCollection(FindNode(nodeName).Labels);
        }

        /// <summary>Writes the contact's file (a new one, named after the contact, on the first call).</summary>
        public void CommitChanges()
        {
            if (_path == null)
            {
                Directory.CreateDirectory(ContactManager.RootFolder);
                string name = string.Join("_", (Names.Default.ToString().Trim().Length > 0 ? Names.Default.ToString().Trim() : ContactIds.Default.ToString())
                    .Split(System.IO.Path.GetInvalidFileNameChars()));
                _path = System.IO.Path.Combine(ContactManager.RootFolder, name + ".contact");
                for (int i = 2; File.Exists(_path); i++)
                {
                    _path = System.IO.Path.Combine(ContactManager.RootFolder, string.Format("{0} ({1}).contact", name, i));
                }
            }
            DateTime before = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : DateTime.MinValue;
            using (XmlWriter writer = XmlWriter.Create(_path, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("c", "contact", Ns);
                foreach (string collection in Nodes.Select(n => n.Collection).Distinct().ToList())
                {
                    writer.WriteStartElement("c", collection, Ns);
                    foreach (ContactNode node in Nodes.Where(n => n.Collection == collection))
                    {
                        writer.WriteStartElement("c", ElementName(collection), Ns);
                        foreach (KeyValuePair<string, string> leaf in node.Values.Where(l => l.Value != null))
                        {
                            writer.WriteElementString("c", leaf.Key, Ns, leaf.Value);
                        }
                        foreach (KeyValuePair<string, KeyValuePair<byte[], string>> leaf in node.Binaries)
                        {
                            writer.WriteStartElement("c", leaf.Key, Ns);
                            writer.WriteAttributeString("c", "ContentType", Ns, leaf.Value.Value);
                            writer.WriteBase64(leaf.Value.Key, 0, leaf.Value.Key.Length);
                            writer.WriteEndElement();
                        }
                        if (node.Labels.Count > 0)
                        {
                            writer.WriteStartElement("c", "LabelCollection", Ns);
                            foreach (string label in node.Labels)
                            {
                                writer.WriteElementString("c", "Label", Ns, label);
                            }
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                if (!string.IsNullOrEmpty(Notes))
                {
                    writer.WriteElementString("c", "Notes", Ns, Notes);
                }
                writer.WriteEndElement();
            }
            if (File.GetLastWriteTimeUtc(_path) <= before)
            {
                File.SetLastWriteTimeUtc(_path, before.AddSeconds(1));
            }
        }

        /// <summary>Reads a .contact file.</summary>
        internal static Contact Load(string path)
        {
            Contact contact = new Contact(path);
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            foreach (XmlElement collection in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                if (collection.LocalName == "Notes")
                {
                    contact.Notes = collection.InnerText;
                }
                if (!collection.LocalName.EndsWith("Collection", StringComparison.Ordinal))
                {
                    continue;
                }
                foreach (XmlElement element in collection.ChildNodes.OfType<XmlElement>())
                {
                    ContactNode node = new ContactNode(collection.LocalName);
                    foreach (XmlElement leaf in element.ChildNodes.OfType<XmlElement>())
                    {
                        XmlAttribute type = leaf.Attributes.OfType<XmlAttribute>().FirstOrDefault(a => a.LocalName == "ContentType");
                        if (leaf.LocalName == "LabelCollection")
                        {
                            node.Labels.AddRange(leaf.ChildNodes.OfType<XmlElement>().Select(l => l.InnerText));
                        }
                        else if (type != null)
                        {
                            node.Binaries[leaf.LocalName] = new KeyValuePair<byte[], string>(Convert.FromBase64String(leaf.InnerText), type.Value);
                        }
                        else
                        {
                            node.Values[leaf.LocalName] = leaf.InnerText;
                        }
                    }
                    contact.Nodes.Add(node);
                }
            }
            if (!contact.ContactIds.Default.HasValue)
            {
                contact.ContactIds.Default = Guid.NewGuid();
                contact.CommitChanges();
            }
            return contact;
        }

        private ContactNode FindNode(string nodeName)
        {
            int open = nodeName.IndexOf('[');
            string collection = nodeName.Substring(0, nodeName.IndexOf('/'));
            int index = int.Parse(nodeName.Substring(open + 1, nodeName.IndexOf(']') - open - 1));
            return Nodes.Where(n => n.Collection == collection).ElementAt(index - 1);
        }

        private static string ElementName(string collection)
        {
            return collection.Substring(0, collection.Length - "Collection".Length);
        }

        private static Dictionary<string, string> Copy(ContactNode node)
        {
            return new Dictionary<string, string>(node.Values);
        }

        private static void Replace(ContactNode node, Dictionary<string, string> leaves)
        {
            node.Values.Clear();
            foreach (KeyValuePair<string, string> leaf in leaves ?? new Dictionary<string, string>())
            {
                node.Values[leaf.Key] = leaf.Value;
            }
        }
    }
}
