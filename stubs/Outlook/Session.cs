// Stand-in for Microsoft Outlook's interop (Microsoft.Office.Interop.Outlook), written for this project.
// Application, the MAPI namespace, folders and their items. The data lives in the one XML file of
// OutlookStore (EVVINOR_OUTLOOK_STORE or outlook-store.xml); every Application sees the same store.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        public Application()
        {
            OutlookStore.EnsureLoaded();
        }

        public string Version
        {
            get { return OutlookStore.Version; }
        }

        /// <summary>
        /// Type is ignored, so any string gives a new NameSpace here, while Outlook supports only
        /// "MAPI".
        /// </summary>
        public NameSpace GetNamespace(string Type)
        {
            return new NameSpace();
        }
    }

    public class _NameSpace
    {
        internal _NameSpace()
        {
        }

        public Folders Folders
        {
            get { return new Folders(OutlookStore.Stores); }
        }

        public Categories Categories
        {
            get { return new Categories(); }
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            lock (OutlookStore.Sync)
            {
                XElement f = OutlookStore.DefaultFolder(OutlookStore.Stores.First(), FolderType.ToString());
                if (f == null)
                {
                    throw new System.InvalidOperationException("The default folder " + FolderType + " does not exist.");
                }
                return new MAPIFolder(f);
            }
        }

        /// <summary>Finds a saved item in any folder; throws when there is none.</summary>
        public object GetItemFromID(string EntryIDItem, object EntryIDStore)
        {
            // EntryIDStore is never read in this stub: the item is looked up by its EntryID alone
            // across all stores, whereas Outlook uses the store ID when one is passed.
            lock (OutlookStore.Sync)
            {
                XElement e = string.IsNullOrEmpty(EntryIDItem) ? null : OutlookStore.FindItem(EntryIDItem);
                if (e == null)
                {
                    throw new System.ArgumentException("The operation failed. An object could not be found: " + EntryIDItem);
                }
                return OutlookItemBase.FromXml(e);
            }
        }
    }

    public class NameSpace : _NameSpace
    {
        internal NameSpace()
        {
        }
    }

    public class Folders : IEnumerable
    {
        private readonly List<MAPIFolder> _list;

        internal Folders(IEnumerable<XElement> elements)
        {
            lock (OutlookStore.Sync)
            {
                _list = elements.Select(e => new MAPIFolder(e)).ToList();
            }
        }

        public int Count
        {
            get { return _list.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _list.GetEnumerator();
        }
    }

    /// <summary>A folder, or the root folder of a store (the &lt;store&gt; element).</summary>
    public class MAPIFolder
    {
        internal readonly XElement E;

        internal MAPIFolder(XElement e)
        {
            E = e;
        }

        public string Name
        {
            get { return (string)E.Attribute("name"); }
        }

        public string EntryID
        {
            get { return (string)E.Attribute("id"); }
        }

        public string StoreID
        {
            get { return (string)E.AncestorsAndSelf("store").First().Attribute("id"); }
        }

        /// <summary>Outlook's form: \\Store\Folder\Sub.</summary>
        public string FolderPath
        {
            get
            {
                IEnumerable<string> names = E.AncestorsAndSelf().Where(x => x.Name != "outlook").Reverse().Select(x => (string)x.Attribute("name"));
                return "\\\\" + string.Join("\\", names);
            }
        }

        public OlItemType DefaultItemType
        {
            get
            {
                string type = (string)E.Attribute("type");
                return type == null ? OlItemType.olMailItem : (OlItemType)System.Enum.Parse(typeof(OlItemType), type, true);
            }
        }

        public Folders Folders
        {
            get { return new Folders(E.Elements("folder")); }
        }

        public Items Items
        {
            get { return new Items(E); }
        }
    }

    /// <summary>The saved items of a folder. Enumeration reads a snapshot; every item is a fresh copy.</summary>
    public class Items : IEnumerable
    {
        private readonly XElement _folder;

        internal Items(XElement folder)
        {
            _folder = folder;
        }

        public int Count
        {
            get
            {
                lock (OutlookStore.Sync)
                {
                    return _folder.Elements().Count(OutlookStore.IsItem);
                }
            }
        }

        /// <summary>A new, unsaved item of the given OlItemType whose Parent is this folder.</summary>
        public object Add(object Type)
        {
            // Type is required here: null converts to 0 (olMailItem), which Create rejects.
            // Outlook instead falls back to the folder's default item type when Type is omitted.
            return OutlookItemBase.Create((OlItemType)System.Convert.ToInt32(Type), _folder);
        }

        public IEnumerator GetEnumerator()
        {
            lock (OutlookStore.Sync)
            {
                return _folder.Elements().Where(OutlookStore.IsItem).Select(OutlookItemBase.FromXml).ToList().GetEnumerator();
            }
        }
    }
}
