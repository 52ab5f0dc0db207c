// Stand-in for Microsoft Outlook's interop (Microsoft.Office.Interop.Outlook), written for this project.
// All data lives in ONE XML file: OutlookStore.Path, which is the environment variable
// EVVINOR_OUTLOOK_STORE or else "outlook-store.xml" in the current directory. The file is read when the
// first Application is made (or by Load()) and written after every Save(), Delete() and category change.
//
//   <outlook version="16.0.0.0">
//     <categories><category id="{...}" name="Family" color="olCategoryColorDarkBlue" /></categories>
//     <store id="..." name="Personal Folders">
//       <folder id="..." name="Contacts" type="olContactItem" default="olFolderContacts">
//         <folder id="..." name="Work" type="olContactItem" />              (path \\Personal Folders\Contacts\Work)
//         <contact id="..." modified="2024-03-01T10:00:00">
//           <FirstName>Mina</FirstName> ...                                 (any property, by its Outlook name)
//           <userProperty name="shortcut/CELL/0101234" type="olNumber">3</userProperty>
//           <attachment fileName="ContactPicture.jpg" path="/photos/mina.jpg" />   (or base64 content)
//         </contact>
//       </folder>
//       <folder ... default="olFolderCalendar"><appointment ...>
//           <recurrence RecurrenceType="olRecursWeekly" DayOfWeekMask="olMonday" PatternStartDate="2024-03-04" ...>
//             <exception OriginalDate="2024-03-11T09:00:00" Deleted="true" />
//           </recurrence></appointment></folder>
//     </store>
//   </outlook>
//
// Missing ids, modification times and default folders are filled in (and the file rewritten) on Load.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public static class OutlookStore
    {
        internal static readonly object Sync = new object();
        internal static readonly DateTime EmptyDate = new DateTime(4501, 1, 1);
        internal static XDocument Doc;
        private static string _path;
        private static string _loadedPath;

        private static readonly string[][] Defaults =
        {
            new[] { "olFolderContacts", "Contacts", "olContactItem" },
            new[] { "olFolderCalendar", "Calendar", "olAppointmentItem" },
            new[] { "olFolderTasks", "Tasks", "olTaskItem" },
            new[] { "olFolderNotes", "Notes", "olNoteItem" },
            new[] { "olFolderDeletedItems", "Deleted Items", "olMailItem" },
        };

        internal static readonly Dictionary<string, OlItemType> Kinds = new Dictionary<string, OlItemType>
        {
            { "contact", OlItemType.olContactItem },
            { "appointment", OlItemType.olAppointmentItem },
            { "task", OlItemType.olTaskItem },
            { "note", OlItemType.olNoteItem },
        };

        /// <summary>The store file. Set it, then call Load() to switch files.</summary>
        public static string Path
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("EVVINOR_OUTLOOK_STORE");
                return _path ?? (string.IsNullOrEmpty(env) ? "outlook-store.xml" : env);
            }
            set { _path = value; }
        }

        /// <summary>The clock that stamps LastModificationTime (truncated to seconds).</summary>
        public static Func<DateTime> Clock = () => DateTime.Now;

        /// <summary>Reads Path (or starts an empty store there), completes it and keeps it as the process-wide store.</summary>
        public static void Load()
        {
            lock (Sync)
            {
                _loadedPath = System.IO.Path.GetFullPath(Path);
                bool exists = File.Exists(_loadedPath);
                Doc = exists ? XDocument.Load(_loadedPath) : new XDocument(new XElement("outlook"));
                if (Complete(Doc.Root) || !exists)
                {
                    Save();
                }
            }
        }

        /// <summary>Writes the store to the file it was loaded from.</summary>
        public static void Save()
        {
            lock (Sync)
            {
                var settings = new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize, Encoding = new UTF8Encoding(false) };
                using (XmlWriter w = XmlWriter.Create(_loadedPath, settings))
                {
                    Doc.Save(w);
                }
            }
        }

        internal static void EnsureLoaded()
        {
            lock (Sync)
            {
                if (Doc == null)
                {
                    Load();
                }
            }
        }

        internal static string Version
        {
            get { return (string)Doc.Root.Attribute("version") ?? "16.0.0.0"; }
        }

        internal static XElement CategoriesElement
        {
            get { return Doc.Root.Element("categories"); }
        }

        internal static IEnumerable<XElement> Stores
        {
            get { return Doc.Root.Elements("store"); }
        }

        internal static bool IsItem(XElement e)
        {
            return Kinds.ContainsKey(e.Name.LocalName);
        }

        internal static XElement FindItem(string id)
        {
            return Doc.Root.Descendants().FirstOrDefault(e => IsItem(e) && (string)e.Attribute("id") == id);
        }

        internal static XElement DefaultFolder(XElement store, string which)
        {
            return store.Descendants("folder").FirstOrDefault(f => (string)f.Attribute("default") == which);
        }

        internal static string NewId()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        internal static DateTime Now()
        {
            DateTime t = Clock();
            return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
        }

        internal static string Format(DateTime d)
        {
            return d.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        }

        internal static DateTime ParseDate(string s)
        {
            return string.IsNullOrEmpty(s) ? EmptyDate : DateTime.Parse(s, CultureInfo.InvariantCulture);
        }

        // Adds what a hand-written file may leave out; true when something was added.
        private static bool Complete(XElement root)
        {
            bool changed = false;
            if (root.Element("categories") == null)
            {
                root.AddFirst(new XElement("categories"));
                changed = true;
            }
            if (!root.Elements("store").Any())
            {
                root.Add(new XElement("store", new XAttribute("name", "Personal Folders")));
            }
            XElement first = root.Element("store");
            foreach (string[] d in Defaults)
            {
                if (DefaultFolder(first, d[0]) == null)
                {
                    first.Add(new XElement("folder", new XAttribute("name", d[1]), new XAttribute("type", d[2]), new XAttribute("default", d[0])));
                    changed = true;
                }
            }
            foreach (XElement e in root.Descendants().ToList())
            {
                string name = e.Name.LocalName;
                bool needsId = name == "store" || name == "folder" || name == "category" || IsItem(e);
                if (needsId && e.Attribute("id") == null)
                {
                    e.SetAttributeValue("id", name == "category" ? "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}" : NewId());
                    changed = true;
                }
                if (name == "store" && e.Attribute("name") == null)
                {
                    e.SetAttributeValue("name", "Personal Folders");
                    changed = true;
                }
                if (name == "folder" && e.Attribute("type") == null)
                {
                    e.SetAttributeValue("type", (string)e.Parent.Attribute("type") ?? "olMailItem");
                    changed = true;
                }
                if (IsItem(e) && e.Attribute("modified") == null)
                {
                    e.SetAttributeValue("modified", Format(Now()));
                    changed = true;
                }
            }
            return changed;
        }
    }
}
