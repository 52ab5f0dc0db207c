/*
 * Runs the yahoo sync job end to end against a local HTTP Yahoo server that works from an XML
 * file. The constructor writes that file with one user and one contact, prepares the phone's
 * phonebook and starts the server, whose addresses go into the registry settings. Each Sync logs
 * in through WebSyncProvider_Helper, including the browser verifier step, then gives the resulting
 * tokens to a Yahoo provider and syncs it with the phone provider. Tests check both sides by
 * reading the server's file and the phone's PHONEBOOK table, and Dispose stops the server and
 * removes the two registry values.
 */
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
using Microsoft.Synchronization;
using Microsoft.Win32;
using Xunit;
using Yahoo.Social;

namespace SyncProviderLib.Tests
{
    /// <summary>
    /// Job yahoo (Yahoo contacts with the phone's, after the OAuth login) and job login (WebSyncProvider_Helper),
    /// against the Yahoo stand-in server.
    /// </summary>
    public class YahooTests : PhoneSyncTest
    {
        /// <summary>
        /// Path of the server's XML file. YahooContacts reads it back, so it reflects the server's
        /// contacts after a sync.
        /// </summary>
        private readonly string _file;
        /// <summary>
        /// Replaced by each Start call; Dispose relies on Start having run in the constructor.
        /// </summary>
        private YahooServer _server;

        public YahooTests()
            : base("yahootest")
        {
            // The file must be saved before Start, because the server is built from it: one
            // consumer, the user alice/wonderland that Login signs in as, and Ann Lee with a
            // mobile number.
            _file = Path.Combine(_dir, "yahoo-server.xml");
            new XElement("yahoo",
                new XElement("consumer", new XAttribute("key", YahooProvider.CONSUMER_KEY), new XAttribute("secret", YahooProvider.CONSUMER_SECRET)),
                new XElement("user", new XAttribute("login", "alice"), new XAttribute("password", "wonderland"),
                    new XElement("contact",
                        new XElement("fields", new XElement("type", "name"), new XElement("value", new XElement("givenName", "Ann"), new XElement("familyName", "Lee"))),
                        new XElement("fields", new XElement("type", "phone"), new XElement("value", "010-1111-2222"), new XElement("flags", "MOBILE"))))).Save(_file);
            // The phone starts empty here; tests insert their own rows through Execute.
            InitPhone(DeviceDataProvider.CreatePhonebookInstance(_phone));
            Start();
        }

        public override void Dispose()
        {
            // Stops the server before the registry values that point at it are removed.
            _server.Dispose();
            // Root is a full path under HKEY_CURRENT_USER, so the hive prefix is cut off to open
            // it as a subkey with write access.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryManager.Root.Substring(@"HKEY_CURRENT_USER\".Length), true))
            {
                // The false argument makes a missing value no error, so Dispose works even if
                // Start never set it.
                key.DeleteValue("YahooApiBase", false);
                key.DeleteValue("YahooOAuthBase", false);
            }
            base.Dispose();
        }

        /// <summary>(Re)starts the stand-in on its file and points the Yahoo address settings at it.</summary>
        private void Start()
        {
            // A restart disposes the old listener first, so the new server can be built from the
            // same file.
            if (_server != null)
            {
                _server.Dispose();
            }
            _server = new YahooServer(_file);
            // Start is also the way tests undo a redirect of YahooApiBase, such as the
            // FailingYahoo one.
            Registry.SetValue(RegistryManager.Root, "YahooApiBase", _server.ApiBase);
            Registry.SetValue(RegistryManager.Root, "YahooOAuthBase", _server.OAuthBase);
        }

        /// <summary>
        /// The settings screen's login: INPUT_VERIFY names Yahoo's sign-in page, the user signs in there and the
        /// screen hands over the verifier the page shows ("" when refused) and logs in again. Returns the last code.
        /// </summary>
        private static int Login(WebSyncProvider_Helper helper, string password)
        {
            // Stays -1 if the helper never calls back; the delegate overwrites it on every result,
            // so the returned value comes from the second login.
            int code = -1;
            string answer = null;
            WebSyncProvider.ActionResult onResult = delegate (int result, string id) { code = result; answer = id; };
            helper.Login(onResult, "alice", password);
            // On the first call the callback's id carries the sign-in page address, which the
            // browser step posts to.
            Assert.Equal((int)WebSyncProvider.eLoginResult.INPUT_VERIFY, code);
            string verifier = "";
            using (WebClient browser = new WebClient())
            {
                try
                {
                    string page = browser.UploadString(answer, "login=alice&passwd=" + password);
                    // The verifier is everything after the first '=' of the page; with no '='
                    // IndexOf gives -1, so the whole page is taken.
                    verifier = page.Substring(page.IndexOf('=') + 1);
                }
                catch (WebException)
                {
                }
            }
            // A refused sign-in throws WebException and leaves the verifier "", which makes the
            // second login report the failure, as in the wrong-password test.
            helper.SetVerifier(verifier);
            helper.Login(onResult, "alice", password);
            return code;
        }

        /// <summary>The Yahoo provider of a job, with a step of the test run before each contact it applies.</summary>
        private class YahooWithStep : YahooProvider_Contact
        {
            /// <summary>
            /// Runs before each contact change is applied, so a test can alter the server or the
            /// settings partway through a sync.
            /// </summary>
            public Action BeforeApply;

            /// <summary>
            /// The replica id differs from the phone provider's Guid(2, 2, 2, ...), so the two
            /// sides are distinct replicas; files holds four paths from Files.
            /// </summary>
            public YahooWithStep(string[] files, PhoneConnection phone)
                : base(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, new Guid(1, 1, 1, new byte[8]), files[0], files[1], files[2], files[3], phone)
            {
            }

            /// <summary>
            /// The step runs before the base apply, so the change being applied already sees
            /// whatever the step altered.
            /// </summary>
            public override void ApplyChangeData_forContact(SaveChangeAction saveAction, ItemChange change, ItemMetadata item, SaveChangeContext saveChangeContext)
            {
                if (BeforeApply != null)
                {
                    BeforeApply();
                }
                base.ApplyChangeData_forContact(saveAction, change, item, saveChangeContext);
            }
        }

        /// <summary>
        /// A Yahoo that answers every request with 500 Internal Server Error and counts them; it stops after 20.
        /// </summary>
        private class FailingYahoo
        {
            /// <summary>
            /// Ends in /v1, in the same form the sync puts into YahooApiBase when a test redirects
            /// it here.
            /// </summary>
            public readonly string ApiBase;
            public int Requests;
            private readonly HttpListener _listener = new HttpListener();

            public FailingYahoo()
            {
                // Binding to port 0 lets the OS pick a free loopback port, read back and released
                // so the HttpListener can claim it.
                System.Net.Sockets.TcpListener free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                free.Start();
                int port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                ApiBase = "http://127.0.0.1:" + port + "/v1";
                _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                _listener.Start();
                // Background thread, so a listener still blocked in GetContext after a test does
                // not keep the process alive; it stops listening once 20 requests have been
                // counted.
                new System.Threading.Thread(() =>
                {
                    while (Requests < 20)
                    {
                        HttpListenerContext context = _listener.GetContext();
                        Requests++;
                        context.Response.StatusCode = 500;
                        context.Response.Close();
                    }
                    _listener.Stop();
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>One yahoo job: the login, Yahoo to the phone, the queued actions sent, the phone to Yahoo.</summary>
        private void Sync(bool expireTokens = false, Action beforeApply = null, string sessionHandle = null)
        {
            WebSyncProvider_Helper helper = new WebSyncProvider_Helper("YAHOO");
            Assert.Equal(0, Login(helper, "wonderland"));
            // The cast assumes GetAuthInfos returns a List of four strings: token, token secret,
            // session handle and a fourth value passed on as is.
            List<string> tokens = (List<string>)helper.GetAuthInfos();
            if (expireTokens)
            {
                // Expiring after the login means the first API call of the sync meets the expired
                // token and has to refresh.
                _server.ExpireTokens();
            }
            string[] yahoo = Files("pc-yahoo"), phone = Files("phone-yahoo");
            YahooWithStep pc = new YahooWithStep(yahoo, _phone) { BeforeApply = beforeApply };
            PhoneContactProvider device = new PhoneContactProvider(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, new Guid(2, 2, 2, new byte[8]),
                phone[0], phone[1], phone[2], phone[3], _phone, null, "");
            // Both providers share one SettingInfo and are set to the Yahoo sync type before they
            // run.
            pc.PbSettingInfo = device.PbSettingInfo = new SettingInfo();
            pc._enSyncType = device._enSyncType = SYNC_TYPE.Yahoo;
            // A given sessionHandle replaces the login's third value, so a refresh can be made to
            // fail.
            pc.SetAuthInfo(tokens[0], tokens[1], sessionHandle ?? tokens[2], tokens[3]);
            Sync(pc, device);
        }

        /// <summary>Yahoo's contacts as "given|family|phone", from the server's file.</summary>
        private List<string> YahooContacts()
        {
            // First throws if a contact lacks a name or phone field. Sorting gives a fixed order,
            // e.g. "Ann|Lee|010-1111-2222" before "Tom|Hale|010-5555-6666".
            return XElement.Load(_file).Element("user").Elements("contact").Select(c =>
            {
                Func<string, XElement> value = type => c.Elements("fields").First(f => (string)f.Element("type") == type).Element("value");
                return string.Join("|", (string)value("name").Element("givenName"), (string)value("name").Element("familyName"), value("phone").Value);
            }).OrderBy(s => s).ToList();
        }

        [Fact]
        public void YahooJob_ContactEachWay_ThenPhoneEditAndYahooDeleteOnTheNextRun()
        {
            // Tom exists only on the phone and Ann only on Yahoo, so one run must carry a contact
            // each way.
            Execute("INSERT INTO PHONEBOOK (FIRST_NAME, LAST_NAME, TEL_COUNT, TEL_TYPE_0, TEL_NUM_0) VALUES ('Tom', 'Hale', 1, 'CELL', '010-5555-6666')");
            Sync();

            Assert.Equal(new[] { "Ann|Lee|010-1111-2222", "Tom|Hale|010-5555-6666" }, YahooContacts());
            Assert.Equal(new[] { "Ann|Lee|010-1111-2222", "Tom|Hale|010-5555-6666" }, Rows("SELECT FIRST_NAME, LAST_NAME, TEL_NUM_0 FROM PHONEBOOK"));

            Execute("UPDATE PHONEBOOK SET TEL_NUM_0 = '010-5555-0000' WHERE FIRST_NAME = 'Tom'");
            // The file is edited while the server is stopped and Start rebuilds it, so the run
            // sees Ann deleted on Yahoo.
            _server.Dispose();
            XElement file = XElement.Load(_file);
            file.Element("user").Elements("contact").First().Remove();
            file.Save(_file);
            Start();
            Sync();

            Assert.Equal(new[] { "Tom|Hale|010-5555-0000" }, YahooContacts());
            Assert.Equal(new[] { "Tom|Hale|010-5555-0000" }, Rows("SELECT FIRST_NAME, LAST_NAME, TEL_NUM_0 FROM PHONEBOOK"));

            // a contact added on the phone while Yahoo answers 500 to everything: a few tries, then the sync fails
            Execute("INSERT INTO PHONEBOOK (FIRST_NAME, LAST_NAME, TEL_COUNT, TEL_TYPE_0, TEL_NUM_0) VALUES ('Eve', 'Moss', 1, 'CELL', '010-7777-8888')");
            FailingYahoo failing = new FailingYahoo();
            // The step redirects YahooApiBase after the login, so only the upload of Eve meets the
            // 500s; the count of 4 pins how many tries the sync makes before it throws.
            Assert.ThrowsAny<Exception>(() => Sync(false, () => Registry.SetValue(RegistryManager.Root, "YahooApiBase", failing.ApiBase)));
            Assert.Equal(4, failing.Requests);
            // Restores the working address; the next run must still carry Eve, so the failed run
            // did not mark her as sent.
            Start();
            Sync();
            Assert.Equal(new[] { "Eve|Moss|010-7777-8888", "Tom|Hale|010-5555-0000" }, YahooContacts());
        }

        [Fact]
        public void Sync_AfterTokenExpired_RefreshesWithTheSessionHandleAndCarriesOn()
        {
            // every call with the login's access token now answers 401 token_expired
            Sync(true);

            // Ann arriving on the phone shows the refresh with the session handle worked after the
            // 401.
            Assert.Equal(new[] { "Ann|Lee|010-1111-2222" }, Rows("SELECT FIRST_NAME, LAST_NAME, TEL_NUM_0 FROM PHONEBOOK"));

            // Ann deleted on the phone; the token expires before the delete reaches Yahoo and Yahoo refuses the
            // refresh (the session handle has run out): the sync fails, and the next one deletes her
            Execute("DELETE FROM PHONEBOOK WHERE FIRST_NAME = 'Ann'");
            Assert.ThrowsAny<Exception>(() => Sync(false, () => _server.ExpireTokens(), "expired-handle"));
            // The failed delete must leave Ann on Yahoo, and the next run must send it again.
            Assert.Equal(new[] { "Ann|Lee|010-1111-2222" }, YahooContacts());
            Sync();
            Assert.Empty(YahooContacts());
        }

        /// <summary>
        /// Exposes the inherited getSignature so a test can sign with a chosen consumer secret.
        /// </summary>
        private class SigningProvider : YahooProvider
        {
            public string Sign(string consumerSecret, string method, string url, IDictionary<string, string> oauth, string tokenSecret)
            {
                // Set on Consumer before signing, so the signature uses this secret rather than
                // the provider's own.
                Consumer.Secret = consumerSecret;
                return getSignature(method, url, oauth, tokenSecret);
            }
        }

        [Fact]
        public void OAuthSignature_OfTheSpecsKnownRequest_AndOfTheHeaderItSends()
        {
            // OAuth 1.0 (RFC 5849 / oauth.net core 1.0, appendix A.5): photos.example.net
            SortedDictionary<string, string> oauth = new SortedDictionary<string, string>
            {
                { "oauth_consumer_key", "dpx95u4j0o4d8s18" }, { "oauth_token", "nnpp935s01sl7vtp" },
                { "oauth_signature_method", "HMAC-SHA1" }, { "oauth_timestamp", "1191242096" },
                { "oauth_nonce", "kllo9940pd9333jh" }, { "oauth_version", "1.0" },
            };
            SigningProvider provider = new SigningProvider();
            // Known request with its expected HMAC-SHA1 signature; the dictionary is sorted, so
            // parameter order comes from the keys.
            Assert.Equal("tR3+Ty81lMeYAr/Fid0kMTYa/WM=", provider.Sign("kd94hf93k423kf44", "GET",
                "http://photos.example.net/photos?file=vacation.jpg&size=original", oauth, "pfsferu6ol9j7j98"));

            // the header carries every oauth parameter, percent-encoded, and the signature over them
            provider.SetAuthInfo("nnpp935s01sl7vtp", "pfsferu6ol9j7j98", "handle", "GUID");
            // The same query with its parameters in the other order; the signature must still
            // match one rebuilt from the sent parameters.
            string url = "http://photos.example.net/photos?size=original&file=vacation.jpg";
            string header = provider.getAuthorizationHeader("GET", url);
            // Each oauth_ pair of the header is read and unescaped, leaving the parameters exactly
            // as they were signed.
            Dictionary<string, string> sent = System.Text.RegularExpressions.Regex.Matches(header, "(oauth_[a-z_]+)=\"([^\"]*)\"")
                .Cast<System.Text.RegularExpressions.Match>().ToDictionary(m => m.Groups[1].Value, m => Uri.UnescapeDataString(m.Groups[2].Value));
            string signature = sent["oauth_signature"];
            // The signature is removed because it is not one of the parameters it signs.
            sent.Remove("oauth_signature");
            Assert.StartsWith("OAuth realm=\"yahooapis.com\",", header);
            Assert.Equal("nnpp935s01sl7vtp", sent["oauth_token"]);
            Assert.Equal(signature, provider.Sign("kd94hf93k423kf44", "GET", url, sent, "pfsferu6ol9j7j98"));
        }

        [Fact]
        public void YahooXml_SelectsNamespacedNodes_ByRelativePath_PositionAndAttribute()
        {
            // The root has a default namespace, yet the paths below carry no prefix; YahooXml has
            // to match them anyway.
            Evvinor.Plugin.SyncProviderLib.Yahoo.Xml.YahooXml xml = new Evvinor.Plugin.SyncProviderLib.Yahoo.Xml.YahooXml(
                "<contactsync xmlns=\"http://social.yahooapis.com/v1/schema.rng\">" +
                "<contacts ref=\"u1\"><op>add</op><id>1</id></contacts><contacts ref=\"u2\"><op>remove</op><id>2</id></contacts></contactsync>");

            Assert.Equal(2, xml.GetSelectNodes("contacts").Count);
            Assert.Equal(new[] { "1", "2" }, xml.GetSelectNodes("contacts/id").Cast<System.Xml.XmlNode>().Select(n => n.InnerText));
            // Positions count from 1, so contacts[2] is the remove entry and its last child is id
            // 2.
            Assert.Equal("2", xml.GetSelectNodes("contacts[2]")[0].LastChild.InnerText);
            Assert.Equal("remove", xml.GetSelectSingleNode("contacts[@ref='u2']/op").InnerText);
            // The predicate compares a child's text, picking the add entry.
            Assert.Equal("1", xml.GetSelectSingleNode("contacts[op='add']/id").InnerText);
        }

        [Fact]
        public void Login_WrongPassword_AnswersWrongIdPassword_AndGivesNoAuthInfos()
        {
            WebSyncProvider_Helper helper = new WebSyncProvider_Helper("YAHOO");

            // Login returns the second login's code, which follows the refused browser sign-in.
            Assert.Equal((int)WebSyncProvider.eLoginResult.WRONG_IDPWD, Login(helper, "wrong"));
            // A refused login leaves no tokens for a sync to use.
            Assert.Null(helper.GetAuthInfos());
        }
    }
}
