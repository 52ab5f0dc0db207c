/*
 * Signs a user in to Google Contacts and tears the sync session down afterwards, on top of the
 * shared web sync base. Login builds the contacts request once and reuses any token already held.
 * It reports the outcome through the actionResult callback, and on success asks checkID for the
 * account id as Google spells it. Dispose drops the request state, then saves and closes the
 * metadata store.
 */
using System;  
using System.Net;
using Google.Contacts;
using Google.GData.Contacts;  
using Google.GData.Client;
using Google.GData.Extensions;
using Microsoft.Synchronization;
using Evvinor.Plugin.MetadataStoreLib;
using Evvinor.Common.Pims.Datastore;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
namespace Evvinor.Plugin.SyncProviderLib
{
	public class GoogleProvider : WebSyncProvider
	{
		protected ContactsQuery query;
		protected RequestSettings requestSetting;
		protected ContactsRequest request;
		/// <summary>
		/// Starts as batch processing, and this class never changes it.
		/// </summary>
		protected PROCESS_TYPE processType = PROCESS_TYPE.BATCH;
		public GoogleProvider()
		{
			//default constructor
		}
		public GoogleProvider(SYNC_DATASTORE datastore, Guid replicaId, String folderPath, String knowledgeFilePath, String metadataFilePath, String tickCountFilePath, IDeviceConnection connection)
			:base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath, connection)
		{
		}
		public override void Dispose()
		{
			if(requestSetting != null)
			{
				requestSetting = null;
			}
			if (query != null)
			{
				query = null;
			}
			if (request != null)
			{
				request = null;
			}
			// The store is saved before it is closed further down, and not at all when the sync
			// was cancelled, so a cancelled run's changes are not committed.
			if (!IsSyncCancel && metadataStore != null)
			{
				// Commit the knowledge and changes back to the store.
				metadataStore.Save();
			}
			if (_dataProvider != null)
			{
				_dataProvider.Dispose();
				_dataProvider = null;
			}
			if (_deviceConnection != null)
			{
				_deviceConnection = null;
			}
			if (_deviceProfile != null)
			{
				_deviceProfile = null;
			}
			if (metadataStore != null)
			{
				metadataStore.CloseStore();
				metadataStore = null;
			}
		}
		public override bool Login(string id, string password)
		{
			try
			{
				DebugLog("login..");
				// When a token is already held from an earlier call, the sign-in request is
				// skipped, so the settings and request are only built when no token exists yet.
				if (AuthToken == null)
				{
					requestSetting = new RequestSettings(AppName, id, password);
					// Fifty entries per page, with automatic paging fetching any further pages.
					requestSetting.PageSize = 50;
					requestSetting.AutoPaging = true;
					requestSetting.Timeout = MaxTimeout;
					request = new ContactsRequest(requestSetting);
					AuthToken = request.Service.QueryClientLoginToken();
				}
				// An empty token counts as a failed sign-in: control falls through, UNKNOWN_ERROR
				// is reported and false is returned.
				if (AuthToken.Length > 0)
				{
					IsLogin = true;
					LoginID = id;
					LoginPwd = password;
					DebugLog("login succeed.");
					if (actionResult != null)
					{
						string fixid = checkID(id);
						actionResult((int)eLoginResult.SUCCESS, fixid/*google fixed id*/);
					}
					return true;
				}
				else
				{
					DebugLog("login failed.");
				}
			}
			catch (Exception ex)
			{
				DebugLog(ex.ToString());
				if (actionResult != null)
				{
					// A connect failure is reported as a network fault, any other web error as
					// wrong credentials, and a non-web error as unknown.
					WebException webEx = ex as WebException;
					if (webEx != null)
					{
						if (webEx.Status == System.Net.WebExceptionStatus.ConnectFailure)
						{
							actionResult((int)eLoginResult.NETWORD_FAIL, null/*no resp */);
						}
						else
						{
							actionResult((int)eLoginResult.WRONG_IDPWD, null/*auth fail */);
						}
					}
					else
					{
						actionResult((int)eLoginResult.UNKNOWN_ERROR, null/*unknown */);
					}
				}
				// Once the callback has been told, an error is still raised to the caller.
				throw new Exception("Res.SYN_CannotConnectOutlook");
			}
			if (actionResult != null)
			{
				actionResult((int)eLoginResult.UNKNOWN_ERROR, null);
			}
			return false;
		}
		private string checkID(string inputid)
		{
			string fixid = inputid;
			Feed<Google.Contacts.Group> feed = request.GetGroups();
			if (feed.AtomFeed != null && !string.IsNullOrEmpty(feed.AtomFeed.Feed))
			{
				string googleid = feed.AtomFeed.Feed;
				googleid = googleid.Replace("http://www.google.com/m8/feeds/groups/", "");
				googleid = googleid.Replace("/full", "");
				googleid = googleid.Replace("%40", "@");
				googleid = googleid.ToLower();
				inputid = inputid.ToLower();
				// Both ids are lowered before the comparison, so only a real difference replaces
				// the input, and the lowered feed id is returned. Without a feed URL the input
				// comes back unchanged.
				if (googleid != inputid)
				{
					fixid = googleid;
					DebugLog(string.Format("login..user input id={0}, google web fullid={1}", inputid, fixid));
				}
			}
			return fixid;
		}
	}
}
