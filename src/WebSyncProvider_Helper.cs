/*
 * Picks a web sync provider by site name, drives its sign-in for a caller, and then hands back the
 * resulting tokens. Login passes the callback and credentials on to the provider, GetAuthInfos
 * reads the tokens once signed in, and the finalizer disposes the provider.
 */
using System;
using System.Collections.Generic;
namespace Evvinor.Plugin.SyncProviderLib
{
	public class WebSyncProvider_Helper
	{
		private WebSyncProvider _provider;
		private string _siteName; //GOOGLE, YAHOO..
		public WebSyncProvider_Helper()
		{
			//default contructor
		}
		public WebSyncProvider_Helper(string siteName)
		{
			_siteName = siteName;
			// Only the exact names GOOGLE and YAHOO create a provider; any other name leaves it
			// null, so Login returns at once and GetAuthInfos returns null.
			if (_siteName == "GOOGLE")
			{
				_provider = new GoogleProvider();
			}
			else if (_siteName == "YAHOO")
			{
				_provider = new YahooProvider();
			}
		}
		/// <summary>
		/// For a GoogleProvider, disposing here also saves and closes its metadata store.
		/// </summary>
		~WebSyncProvider_Helper()
		{
			if (_provider != null)
			{
				_provider.Dispose();
				_provider = null;
			}
		}
		public void Login(WebSyncProvider.ActionResult result, params string[] infos)
		{
			if (_provider == null)
			{
				return;
			}
			if (result == null)
			{
				return;
			}
			if (infos == null || infos.Length == 0)
			{
				return;
			}
			int i = 0;
			string id = "";
			string password = "";
			// The first entry is the id and the second is the password. Further entries are
			// ignored, and a single entry leaves the password empty.
			foreach (string str in infos)
			{
				if (i == 0)
				{
					id = str;
				}
				else if (i == 1)
				{
					password = str;
				}
				i++;
			}
			try
			{
				_provider.actionResult = result;
				_provider.Login(id, password);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex.Message);
			}
		}
		public bool SetVerifier(string verifier)
		{
			if (_siteName == "YAHOO")
			{
				((YahooProvider)_provider).SetAuthVerifier = verifier;
			}
			// Returns true whatever the site name.
			return true;
		}
		public object GetAuthInfos()
		{
			if (_provider == null)
			{
				return null;
			}
			if (!_provider.GetIsLogin)
			{
				return null;
			}
			// The order is fixed: token, token secret, then for Yahoo the session handle and user
			// guid, giving two or four entries.
			List<string> infoList = new List<string>();
			infoList.Add(_provider.GetAuthToken);//token
			infoList.Add(_provider.GetAuthTokenSecret);//tokensecret
			if (_siteName == "YAHOO")
			{
				infoList.Add(((YahooProvider)_provider).GetAuthSessionHandle);//sessionhandle
				infoList.Add(((YahooProvider)_provider).GetAuthUserGuid);//userguid
			}
			return infoList;
		}
	}
}
