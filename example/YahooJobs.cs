using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.DeviceManagement;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Plugin.SyncProviderLib;
using Microsoft.Win32;
using Yahoo.Social;

namespace SyncExample
{
    internal static partial class Program
    {
        /// <summary>
        /// Job yahoo: starts the Yahoo stand-in server on &lt;workdir&gt;/yahoo-server.xml, logs in as the settings
        /// screen does (WebSyncProvider_Helper; the user signs in on Yahoo's page and types the verifier), keeps
        /// the tokens protected, then syncs Yahoo contacts with the phone's contacts.
        /// </summary>
        private static int RunYahoo(string workdir, string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: SyncExample yahoo <workdir> <user> <password> [--memdb]");
                return 2;
            }
            string serverFile = Path.Combine(workdir, "yahoo-server.xml");
            using (YahooServer server = StartYahoo(serverFile))
            {
                try
                {
                    // the settings screen: log in and store the tokens protected
                    WebSyncProvider_Helper helper = new WebSyncProvider_Helper("YAHOO");
                    if (LoginAsSettingsScreen(helper, "YAHOO", args[2], args[3]) != (int)WebSyncProvider.eLoginResult.SUCCESS)
                    {
                        return 1;
                    }
                    List<string> saved = ((List<string>)helper.GetAuthInfos()).Select(WebSync_CryptSettings.Protect).ToList();

                    // the sync job: the provider gets the stored tokens
                    PhoneConnection connection = ConnectPhone(args);
                    ReplicaFiles pcFiles = new ReplicaFiles(workdir, "pc-yahoo");
                    ReplicaFiles phoneFiles = new ReplicaFiles(workdir, "phone-yahoo");
                    ActionResultHandler onPhoneAnswer = delegate (bool isEnd) { };
                    YahooProvider_Contact yahoo = new YahooProvider_Contact(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, pcFiles.ReplicaId,
                        pcFiles.Folder, pcFiles.Knowledge, pcFiles.Metadata, pcFiles.TickCount, connection);
                    PhoneContactProvider phone = new PhoneContactProvider(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, phoneFiles.ReplicaId,
                        phoneFiles.Folder, phoneFiles.Knowledge, phoneFiles.Metadata, phoneFiles.TickCount, connection, onPhoneAnswer, "");
                    yahoo.PbSettingInfo = phone.PbSettingInfo = new SettingInfo();
                    yahoo._enSyncType = phone._enSyncType = SYNC_TYPE.Yahoo;
                    List<string> tokens = saved.Select(WebSync_CryptSettings.Unprotect).ToList();
                    yahoo.SetAuthInfo(tokens[0], tokens[1], tokens[2], tokens[3]);

                    SyncBothWays(yahoo, phone);

                    Console.WriteLine("Yahoo:");
                    XElement user = XElement.Load(serverFile).Elements("user").First(u => (string)u.Attribute("login") == args[2]);
                    foreach (XElement contact in user.Elements("contact"))
                    {
                        Func<string, XElement> field = type => contact.Elements("fields").FirstOrDefault(f => (string)f.Element("type") == type);
                        XElement name = field("name");
                        Console.WriteLine("  {0} {1} | {2} | {3}", name == null ? "" : (string)name.Element("value").Element("givenName"),
                            name == null ? "" : (string)name.Element("value").Element("familyName"),
                            field("phone") == null ? "" : (string)field("phone").Element("value"),
                            field("email") == null ? "" : (string)field("email").Element("value"));
                    }

                    PrintPhonebook(connection, false);
                    return 0;
                }
                finally
                {
                    StopYahoo();
                }
            }
        }

        /// <summary>
        /// Job login: the settings screen's login through WebSyncProvider_Helper. GOOGLE checks the account in
        /// the Google stand-in's store (EVVINOR_GOOGLE_STORE, else ./google-store); YAHOO starts the Yahoo
        /// stand-in on its file (EVVINOR_YAHOO_SERVER, else ./yahoo-server.xml).
        /// </summary>
        private static int RunLogin(string[] args)
        {
            if (args.Length < 4 || (args[1] != "GOOGLE" && args[1] != "YAHOO"))
            {
                Console.WriteLine("usage: SyncExample login <GOOGLE|YAHOO> <user> <password>");
                return 2;
            }
            if (args[1] == "GOOGLE")
            {
                return LoginAsSettingsScreen(new WebSyncProvider_Helper("GOOGLE"), "GOOGLE", args[2], args[3]);
            }
            using (StartYahoo(Environment.GetEnvironmentVariable("EVVINOR_YAHOO_SERVER") ?? "yahoo-server.xml"))
            {
                try
                {
                    return LoginAsSettingsScreen(new WebSyncProvider_Helper("YAHOO"), "YAHOO", args[2], args[3]);
                }
                finally
                {
                    StopYahoo();
                }
            }
        }

        /// <summary>
        /// The settings screen: Login with its result callback; when Yahoo asks for the verifier (INPUT_VERIFY),
        /// the user signs in on the page it names, and the screen hands the verifier over and logs in again.
        /// Returns the last result code.
        /// </summary>
        private static int LoginAsSettingsScreen(WebSyncProvider_Helper helper, string site, string user, string password)
        {
            int loginResult = -1;
            string answer = null;
            WebSyncProvider.ActionResult onResult = delegate (int result, string id)
            {
                loginResult = result;
                answer = id;
                Console.WriteLine("login result: {0} {1} {2}", result, (WebSyncProvider.eLoginResult)result, id);
            };
            helper.Login(onResult, user, password);
            if (loginResult == (int)WebSyncProvider.eLoginResult.INPUT_VERIFY)
            {
                helper.SetVerifier(SignInAtYahoo(answer, user, password));
                helper.Login(onResult, user, password);
            }
            return loginResult;
        }

        /// <summary>The user in the browser: signs in on Yahoo's page and reads the verifier ("" when refused).</summary>
        private static string SignInAtYahoo(string authUrl, string user, string password)
        {
            using (WebClient browser = new WebClient())
            {
                browser.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                try
                {
                    string page = browser.UploadString(authUrl, "login=" + Uri.EscapeDataString(user) + "&passwd=" + Uri.EscapeDataString(password));
                    Console.WriteLine("sign-in page: " + page);
                    return page.Substring(page.IndexOf('=') + 1);
                }
                catch (WebException e)
                {
                    Console.WriteLine("sign-in page: " + e.Message);
                    return "";
                }
            }
        }

        /// <summary>Starts the Yahoo stand-in and points the settings of the Yahoo addresses at it.</summary>
        private static YahooServer StartYahoo(string serverFile)
        {
            YahooServer server = new YahooServer(serverFile);
            Registry.SetValue(RegistryManager.Root, "YahooApiBase", server.ApiBase);
            Registry.SetValue(RegistryManager.Root, "YahooOAuthBase", server.OAuthBase);
            return server;
        }

        /// <summary>Gives the Yahoo addresses back their defaults.</summary>
        private static void StopYahoo()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryManager.Root.Substring(@"HKEY_CURRENT_USER\".Length), true))
            {
                key.DeleteValue("YahooApiBase", false);
                key.DeleteValue("YahooOAuthBase", false);
            }
        }
    }
}
