using System;
using System.Collections.Generic;
using Microsoft.Win32;
using OL = Microsoft.Office.Interop.Outlook;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// Starts (or attaches to) Outlook for the Outlook providers and SyncHelper: the MAPI namespace,
    /// the version, and the folders of one item type keyed by their full Outlook path (\\Store\Folder\Sub).
    /// </summary>
    public class OutlookProvider_Helper : IDisposable
    {
        private OL.Application _application;
        private OL.NameSpace _ns;
        private OL.OlItemType? _listedType;

        public OutlookProvider_Helper()
        {
            // Creating the Application attaches to a running Outlook or starts one.
            _application = new OL.Application();
            _ns = _application.GetNamespace("MAPI");
        }

        public OL.NameSpace GetNS()
        {
            if (_ns == null)
            {
                throw new ObjectDisposedException("OutlookProvider_Helper");
            }
            return _ns;
        }

        /// <summary>The major version as text: "11", "12", "14", "16", ...</summary>
        public string getVersion()
        {
            // A version of "16.0.0.1234" gives "16"; a version without a dot is returned whole.
            string version = _application.Version ?? string.Empty;
            int dot = version.IndexOf('.');
            return dot < 0 ? version : version.Substring(0, dot);
        }

        public string getOSVersion()
        {
            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// "x86" or "x64", from the Bitness value Office writes under
        /// HKLM\SOFTWARE\Microsoft\Office\&lt;version&gt;.0\Outlook; "x86" when there is none.
        /// </summary>
        public Bitness getOutlook2010Bitness()
        {
            try
            {
                // For version "14", this reads HKLM\SOFTWARE\Microsoft\Office\14.0\Outlook.
                string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Office\" + getVersion() + @".0\Outlook";
                string value = Registry.GetValue(key, "Bitness", null) as string;
                // Any value other than exactly "x64", including a missing one, counts as x86.
                return new Bitness(value == "x64" ? "x64" : "x86");
            }
            catch (Exception)
            {
                return new Bitness("x86");
            }
        }

        /// <summary>Adds every folder of every store whose default item type is <paramref name="type"/>, keyed by its full path.</summary>
        public void getFolderList(OL.OlItemType type, Dictionary<string, OL.MAPIFolder> dict)
        {
            // The type is remembered so that getFolder with an empty path knows which default
            // folder to return.
            _listedType = type;
            AddFolders(GetNS().Folders, type, dict);
        }

        /// <summary>The folder with that full path, or null; for an empty path the default folder of the listed type.</summary>
        public OL.MAPIFolder getFolder(Dictionary<string, OL.MAPIFolder> dict, string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                // If getFolderList was never called, the type comes from whichever folder the
                // dictionary enumerates first.
                OL.OlItemType? type = _listedType;
                if (type == null && dict != null)
                {
                    foreach (OL.MAPIFolder f in dict.Values)
                    {
                        type = f.DefaultItemType;
                        break;
                    }
                }
                OL.OlDefaultFolders? which = DefaultFolderOf(type);
                return which == null ? null : GetNS().GetDefaultFolder(which.Value);
            }
            if (dict == null)
            {
                return null;
            }
            OL.MAPIFolder folder;
            // An exact key match is tried before the case-insensitive scan. The scan returns the
            // first match in enumeration order.
            if (dict.TryGetValue(fullPath, out folder))
            {
                return folder;
            }
            foreach (KeyValuePair<string, OL.MAPIFolder> pair in dict)
            {
                if (string.Equals(pair.Key, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value;
                }
            }
            return null;
        }

        /// <summary>Lets go of Outlook; an Outlook the user has open stays open.</summary>
        public void Dispose()
        {
            // Only the references are cleared; GetNS throws ObjectDisposedException afterwards.
            _ns = null;
            _application = null;
        }

        private static void AddFolders(OL.Folders folders, OL.OlItemType type, Dictionary<string, OL.MAPIFolder> dict)
        {
            foreach (OL.MAPIFolder folder in folders)
            {
                // Subfolders are searched even when the parent does not match, so a contacts
                // folder under a mail folder is still found.
                if (folder.DefaultItemType == type)
                {
                    // A repeated path overwrites the earlier entry.
                    dict[folder.FolderPath] = folder;
                }
                AddFolders(folder.Folders, type, dict);
            }
        }

        private static OL.OlDefaultFolders? DefaultFolderOf(OL.OlItemType? type)
        {
            switch (type)
            {
                case OL.OlItemType.olContactItem: return OL.OlDefaultFolders.olFolderContacts;
                case OL.OlItemType.olAppointmentItem: return OL.OlDefaultFolders.olFolderCalendar;
                case OL.OlItemType.olTaskItem: return OL.OlDefaultFolders.olFolderTasks;
                case OL.OlItemType.olNoteItem: return OL.OlDefaultFolders.olFolderNotes;
                // Types with no mapping here make getFolder return null for an empty path.
                default: return null;
            }
        }

        /// <summary>
        /// Outlook's bitness. OutlookProvider takes it as a string ("x86"/"x64") and OutlookContactProvider
        /// as an int (32/64), so it converts to both.
        /// </summary>
        public struct Bitness
        {
            private readonly string _name;

            internal Bitness(string name)
            {
                _name = name;
            }

            public static implicit operator string(Bitness b)
            {
                // A default(Bitness) has a null name and reads as "x86".
                return b._name ?? "x86";
            }

            public static implicit operator int(Bitness b)
            {
                // Any name other than "x64", including null, gives 32.
                return b._name == "x64" ? 64 : 32;
            }

            public override string ToString()
            {
                // This uses the implicit string conversion above.
                return this;
            }
        }
    }
}
