// Stand-in for the Windows Address Book COM object (NKTWABLib, nktwab.dll over wab32), written for this project.
// Every folder and contact lives in ONE XML file: NKTWAB.StorePath, which is the environment variable
// EVVINOR_WAB_STORE or else "wab-store.xml" in the current directory. A new NKTWAB reads the file (a missing
// file is started with one folder, "Main Identity's Contacts"); Contact.Save() and Delete() write it back.
//
//   <wab>
//     <folder id="6F1C..." name="Main Identity's Contacts" default="true">     (DefaultFolder; else the first)
//       <contact id="A03B..." modified="2026-03-01T10:00:00Z">                 (modified is UTC)
//         <FirstName>Mina</FirstName><LastName>Park</LastName>                 (any property, by its name;
//         <MobileTelephoneNumber>010-1234-5678</MobileTelephoneNumber>           a missing one reads as "")
//       </contact>
//     </folder>
//     <folder name="Active Directory" />                                       (a directory service)
//   </wab>
//
// Missing ids and modification times are filled in (and the file rewritten) when it is read.
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace NKTWABLib
{
    /// <summary>
    /// The address book.
    /// </summary>
    public class NKTWAB
    {
        private static string _storePath;
        private readonly string _file;
        private readonly XmlDocument _doc = new XmlDocument();

        /// <summary>The address book file; read by every new NKTWAB.</summary>
        public static string StorePath
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("EVVINOR_WAB_STORE");
                return _storePath ?? (string.IsNullOrEmpty(env) ? "wab-store.xml" : env);
            }
            set { _storePath = value; }
        }

        public NKTWAB()
        {
            _file = Path.GetFullPath(StorePath);
            bool changed = !File.Exists(_file);
            if (!changed)
            {
                _doc.Load(_file);
            }
            else
            {
                _doc.LoadXml("<wab><folder name=\"Main Identity's Contacts\" default=\"true\" /></wab>");
            }
            foreach (XmlElement element in _doc.SelectNodes("//folder|//contact"))
            {
                if (element.GetAttribute("id").Length == 0)
                {
                    element.SetAttribute("id", NewEntryId());
                    changed = true;
                }
                if (element.Name == "contact" && element.GetAttribute("modified").Length == 0)
                {
                    element.SetAttribute("modified", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc));
                    changed = true;
                }
            }
            if (changed)
            {
                Save();
            }
        }

        public Folder RootFolder
        {
            get { return new Folder(this, _doc.DocumentElement); }
        }

        /// <summary>The folder marked default="true", else the first folder.</summary>
        public Folder DefaultFolder
        {
            get
            {
                XmlElement folder = (XmlElement)(_doc.SelectSingleNode("//folder[@default='true']") ?? _doc.SelectSingleNode("/wab/folder"));
                return new Folder(this, folder);
            }
        }

        internal XmlDocument Document
        {
            get { return _doc; }
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            _doc.Save(_file);
        }

        internal static string NewEntryId()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }
    }

    /// <summary>
    /// A folder of the address book.
    /// </summary>
    public class Folder
    {
        private readonly NKTWAB _wab;
        private readonly XmlElement _element;

        internal Folder(NKTWAB wab, XmlElement element)
        {
            _wab = wab;
            _element = element;
        }

        public string Name
        {
            get { return _element.GetAttribute("name"); }
        }

        public string EntryID
        {
            get { return _element.GetAttribute("id"); }
        }

        public Folders Folders
        {
            get { return new Folders(_wab, _element); }
        }

        public IFolderContacts Contacts
        {
            get { return new FolderContacts(_wab, _element); }
        }
    }

    /// <summary>
    /// The sub-folders of a folder, counted from 1.
    /// </summary>
    public class Folders
    {
        private readonly NKTWAB _wab;
        private readonly XmlElement[] _folders;

        internal Folders(NKTWAB wab, XmlElement parent)
        {
            _wab = wab;
            _folders = parent.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "folder").ToArray();
        }

        public int Count
        {
            get { return _folders.Length; }
        }

        public Folder this[object idx]
        {
            get { return new Folder(_wab, _folders[Convert.ToInt32(idx) - 1]); }
        }
    }

    /// <summary>
    /// The contacts of a folder, counted from 1.
    /// </summary>
    public interface IFolderContacts
    {
        int Count { get; }
        Contact this[object idx] { get; }

        /// <summary>A new contact of the folder; it is stored by its first Save.</summary>
        Contact Add();
    }

    internal class FolderContacts : IFolderContacts
    {
        private readonly NKTWAB _wab;
        private readonly XmlElement _folder;

        public FolderContacts(NKTWAB wab, XmlElement folder)
        {
            _wab = wab;
            _folder = folder;
        }

        private XmlElement[] Elements
        {
            get { return _folder.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "contact").ToArray(); }
        }

        public int Count
        {
            get { return Elements.Length; }
        }

        public Contact this[object idx]
        {
            get { return new Contact(_wab, _folder, Elements[Convert.ToInt32(idx) - 1]); }
        }

        public Contact Add()
        {
            return new Contact(_wab, _folder, _wab.Document.CreateElement("contact"));
        }
    }
}
