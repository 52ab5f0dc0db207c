/*
 * Abstract base for sync providers that work against Outlook folders. The constructor creates the
 * Outlook helper, reads the Outlook version and caches the Deleted Items folder, and turns any
 * failure there into a CustomOutlookException. Subclasses share the folder fields, and use
 * makeOL2SUID and getSUID2OL as a matched pair to pack and unpack an entry ID and store ID in one
 * string. The class also collects contact category names and decides from the registry and the
 * Outlook version and bitness whether Redemption is used.
 */
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Synchronization;

namespace Evvinor.Plugin.SyncProviderLib
{
    using Evvinor.Common.DeviceServiceLib.DeviceDataService;
    using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
    using System.Collections;

    public abstract class OutlookProvider : GeneralProvider, IDisposable
    {
        #region variables

        protected OutlookProvider_Helper _helper;
        protected bool _bAllFolders;
        protected MAPIFolder _oDefaultFolder;
        protected bool _bSelectedFolder;
        protected String _selectedFullFolderPath;
        protected MAPIFolder _oSelectedFolder;
        protected MAPIFolder _oDeletedFolder;
        protected ArrayList _folderList;
        protected Dictionary<string,MAPIFolder> _listAllFolders = new Dictionary<string, MAPIFolder>();
        protected string _sOutlookVersion = String.Empty;

        /// <summary>
        /// These markers must match the literal text in _suidFormat, because getSUID2OL finds the
        /// parts by searching for them.
        /// </summary>
        private readonly string _suidEntryID = "ENTRYID:";
        private readonly string _suidSep = "||";
        private readonly string _suidStoreID = "STOREID:";

        private readonly string _suidFormat = "ENTRYID:{0}||STOREID:{1}";
        #endregion


        #region constructors
        public OutlookProvider(Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService.SYNC_DATASTORE datastore, System.Guid replicaId,
                 string folderPath, string knowledgeFilePath, string metadataFilePath, string tickCountFilePath, IDeviceConnection connection)
            : base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath, connection)
        {
            DebugPrint("OutlookProvider constructor 1",SYNC_TYPE.common);
            try
            {
                // The helper must exist before the version lookup and the Deleted Items lookup
                // below, since both go through it.
                _helper = new OutlookProvider_Helper();
                _sOutlookVersion = _helper.getVersion();
                _oDeletedFolder = _helper.GetNS().GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            }
            catch (System.Exception e)
            {
                // The full exception text is only logged here; the rethrown exception carries just
                // the message.
                DebugPrint(e.ToString(),SYNC_TYPE.common);
                throw new CustomOutlookException(e.Message);
            }
            DebugPrint("OutlookProvider _secManager.ConnectTo",SYNC_TYPE.common);
        }

        #endregion constructors

        #region abstracts
        /// <summary>
        /// No-op hook that subclasses may override.
        /// </summary>
        protected virtual void prepareProvider()
        {}
        #endregion abstracts

        protected String makeOL2SUID(string entryid, string storeid)
        {
            return String.Format(this._suidFormat, entryid, storeid);
        }

        /// <summary>
        /// Example: "ENTRYID:AB||STOREID:CD" gives entry ID "AB", from index 8 up to the separator
        /// at 10, and store ID "CD", from index 20 to the end. The entry ID ends at the first "||".
        /// On false the outputs are empty, except that a missing STOREID marker leaves the entry ID
        /// already filled.
        /// </summary>
        protected bool getSUID2OL(String suid, out String entryid, out String storeid)
        {
            entryid = storeid = "";
            int epos = suid.IndexOf(_suidEntryID);
            if (epos == -1) return false;

            int spos = suid.IndexOf(_suidSep);
            if (spos == -1) return false;

            entryid = suid.Substring(epos + _suidEntryID.Length, spos - (epos + _suidEntryID.Length));

            spos = suid.IndexOf(_suidStoreID);
            if (spos == -1) return false;

            storeid = suid.Substring(spos + _suidStoreID.Length, suid.Length-(spos + _suidStoreID.Length));

            return true;
        }

        protected String GetAddInRegistryRoot()
        {
            return RegistryManager.Root + "\\OutlookAddIn";
        }

        protected IList GetAllCategoriesName(MAPIFolder folder)
        {
            List<String> catList = new List<string>();

            // Items that are not contacts are skipped. Duplicate names are kept, so the same
            // category can appear once for each contact that has it.
            foreach (var item in folder.Items)
            {
                ContactItem con = item as ContactItem;
                if (con == null)
                {
                    continue;
                }
                var cats = con.Categories;
                if (String.IsNullOrEmpty(cats))
                {
                    continue;
                }
                var datas = cats.Split(',');
                for (int i = 0; i < datas.Length; i++)
                {
                    if (String.IsNullOrEmpty(datas[i]))
                    {
                        continue;
                    }
                    // Only leading spaces are trimmed, so "Work, Home" yields "Work" and "Home".
                    catList.Add(datas[i].TrimStart(' '));
                }
            }
            return catList;

        }
        
        public bool isUseRedemption()
        {
            String root = RegistryManager.Root;
            int skipRedemption = (int)Microsoft.Win32.Registry.GetValue(root, "skipredemption", 0);
            String osVersion = _helper.getOSVersion();
            String Outlook2010Bitness = _helper.getOutlook2010Bitness();
            // Redemption is used only when the registry value skipredemption is 0 and Outlook is
            // not 64-bit version 14. For example, version "14" with "x64" always returns false.
            if (_sOutlookVersion != "14" || Outlook2010Bitness != "x64")
            {
                if (skipRedemption == 0)
                {
                    System.Diagnostics.Trace.WriteLine("[REDEMPTION] IsRedemption " + true.ToString() + " OS Version : " + osVersion + " Outlook2010Bitness : " + Outlook2010Bitness + " Skipredemption : " + skipRedemption);
                    return true;
                }
            }

            System.Diagnostics.Trace.WriteLine("[REDEMPTION] IsRedemption " + false.ToString() + " OS Version : " + osVersion + " Outlook2010Bitness : " + Outlook2010Bitness + " Skipredemption : " + skipRedemption);
            return false;
        }
        
        /// <summary>
        /// Empty; subclasses override it to release their own resources.
        /// </summary>
        public virtual void Dispose()
        {

        }

    }
}
