// Stand-in for Yahoo's servers, written for this project: the Yahoo Social contacts API (XML, with sync
// revisions) and the OAuth 1.0a login (request token, a plain sign-in page that gives the verifier, access
// token, refresh with the session handle), served by an HttpListener on 127.0.0.1 at a free port.
// Users, contacts and categories are kept in one XML file (see the README); OAuth tokens live in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Yahoo.Social
{
    public class YahooServer : IDisposable
    {
        private static readonly XNamespace Ns = "http://social.yahooapis.com/v1/schema.rng";
        private static readonly XNamespace YahooNs = "http://www.yahooapis.com/v1/base.rng";

        /// <summary>Sub-elements of the structured field values, in the order Yahoo sends them.</summary>
        private static readonly Dictionary<string, string[]> Structured = new Dictionary<string, string[]>
        {
            { "name", new[] { "givenName", "middleName", "familyName", "prefix", "suffix", "givenNameSound", "familyNameSound" } },
            { "address", new[] { "street", "city", "stateOrProvince", "postalCode", "country", "countryCode" } },
            { "birthday", new[] { "day", "month", "year" } },
            { "anniversary", new[] { "day", "month", "year" } },
        };

        private readonly string _path;
        private readonly object _lock = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;
        private XElement _root;
        private readonly Dictionary<string, Token> _requestTokens = new Dictionary<string, Token>();
        private readonly Dictionary<string, Token> _accessTokens = new Dictionary<string, Token>();

        private class Token
        {
            public string Secret;
            public XElement User;
            public string Verifier;
            public string SessionHandle;
            public DateTime Expires;
        }

        /// <summary>
        /// Loads the file (ids and times of new or hand-edited items are filled in) and starts serving on the port
        /// the file names, else on a free one.
        /// </summary>
        public YahooServer(string path)
        {
            _path = path;
            _root = XElement.Load(path);
            foreach (XElement user in _root.Elements("user"))
            {
                Prepare(user);
            }
            // the port the file was served on before, when it is free (the contacts' uris contain it)
            Port = FreePort((int?)_root.Attribute("port") ?? 0);
            _root.SetAttributeValue("port", Port);
            Save();
            // Yahoo's own login and Social API endpoints are reached over HTTPS; this listener
            // serves plain HTTP on the loopback address, and the signature base string in Verify
            // then carries the http scheme.
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", Port));
            _listener.Start();
            _thread = new Thread(Serve);
            _thread.IsBackground = true;
            _thread.Start();
        }

        private static int FreePort(int wanted)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, wanted);
            try
            {
                probe.Start();
            }
            catch (SocketException)
            {
                probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
            }
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public int Port { get; private set; }
        /// <summary>Base of the contacts API, e.g. http://127.0.0.1:port/v1.</summary>
        public string ApiBase { get { return string.Format("http://127.0.0.1:{0}/v1", Port); } }
        /// <summary>Base of the OAuth endpoints, e.g. http://127.0.0.1:port/oauth/v2.</summary>
        public string OAuthBase { get { return string.Format("http://127.0.0.1:{0}/oauth/v2", Port); } }

        /// <summary>Makes every access token given so far expired (the next API call answers 401 token_expired).</summary>
        public void ExpireTokens()
        {
            lock (_lock)
            {
                foreach (Token token in _accessTokens.Values)
                {
                    token.Expires = DateTime.UtcNow.AddSeconds(-1);
                }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        #region file
        private int Rev(XElement user)
        {
            return (int)user.Attribute("rev");
        }

        private int NextId(XElement user, string counter)
        {
            int id = (int?)user.Attribute(counter) ?? 1;
            user.SetAttributeValue(counter, id + 1);
            return id;
        }

        /// <summary>Gives new contacts, fields and categories their ids, and stamps new or edited ones (no updated time) as changed.</summary>
        private void Prepare(XElement user)
        {
            if (user.Attribute("guid") == null)
            {
                user.SetAttributeValue("guid", user.Attribute("login").Value.ToUpperInvariant());
            }
            if (user.Attribute("rev") == null)
            {
                user.SetAttributeValue("rev", 0);
            }
            int rev = Rev(user);
            bool changed = false;
            string now = Now();
            foreach (XElement item in user.Elements("contact").Concat(user.Elements("category")))
            {
                if (item.Attribute("id") == null)
                {
                    item.SetAttributeValue("id", NextId(user, item.Name == "contact" ? "nextContact" : "nextCategory"));
                    item.SetAttributeValue("created", now);
                    item.SetAttributeValue("addedRev", rev + 1);
                }
                if (item.Attribute("updated") == null)
                {
                    item.SetAttributeValue("updated", now);
                    item.SetAttributeValue("rev", rev + 1);
                    changed = true;
                }
                foreach (XElement field in item.Elements("fields").Where(f => f.Attribute("id") == null))
                {
                    field.SetAttributeValue("id", NextId(user, "nextField"));
                }
            }
            if (changed)
            {
                user.SetAttributeValue("rev", rev + 1);
            }
        }

        private void Save()
        {
            _root.Save(_path);
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }
        #endregion file

        #region http
        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    lock (_lock)
                    {
                        Handle(context);
                    }
                }
                catch (Exception e)
                {
                    Answer(context, 500, "text/plain", e.Message);
                }
            }
        }

        private static void Answer(HttpListenerContext context, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static void AnswerXml(HttpListenerContext context, int status, XElement root)
        {
            root.SetAttributeValue(XNamespace.Xmlns + "yahoo", YahooNs.NamespaceName);
            Answer(context, status, "application/xml; charset=utf-8", "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + root.ToString(SaveOptions.DisableFormatting));
        }

        private static void Unauthorized(HttpListenerContext context, string problem)
        {
            context.Response.AddHeader("WWW-Authenticate", string.Format("OAuth oauth_problem=\"{0}\"", problem));
            Answer(context, 401, "text/plain", "oauth_problem=" + problem);
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            string path = request.Url.AbsolutePath;
            if (path.StartsWith("/oauth/v2/"))
            {
                HandleOAuth(context, path.Substring("/oauth/v2/".Length), body);
                return;
            }
            Match match = Regex.Match(path, "^/v1/user/([^/]+)/(contacts|categories|contact/(\\d+))$");
            if (!match.Success)
            {
                Answer(context, 404, "text/plain", "not found");
                return;
            }

            NameValueCollection oauth = HeaderParams(request.Headers["Authorization"]);
            Token token;
            if (oauth["oauth_token"] == null || !_accessTokens.TryGetValue(oauth["oauth_token"], out token))
            {
                Unauthorized(context, "token_rejected");
                return;
            }
            if (!Verify(request.HttpMethod, request.Url, oauth, token.Secret))
            {
                Unauthorized(context, "signature_invalid");
                return;
            }
            if (token.Expires < DateTime.UtcNow)
            {
                Unauthorized(context, "token_expired");
                return;
            }
            XElement user = token.User;
            if (match.Groups[1].Value != user.Attribute("guid").Value)
            {
                Answer(context, 403, "text/plain", "forbidden");
                return;
            }

            string what = match.Groups[2].Value;
            // Query parameters other than view and rev are never read, so the contact list is
            // never paged and is always XML; Yahoo's Social API also takes count and start to page
            // the list and format=json for a JSON answer.
            if (what == "contacts" && request.HttpMethod == "GET" && request.QueryString["view"] == "sync")
            {
                AnswerXml(context, 200, ContactSync(user, int.Parse(request.QueryString["rev"] ?? "0")));
            }
            else if (what == "contacts" && request.HttpMethod == "GET")
            {
                XElement contacts = new XElement(Ns + "contacts");
                foreach (XElement contact in user.Elements("contact"))
                {
                    contacts.Add(ContactXml(user, contact, "contact"));
                }
                AnswerXml(context, 200, contacts);
            }
            else if (what == "contacts" && request.HttpMethod == "PUT")
            {
                AnswerXml(context, 200, ApplySync(user, XElement.Parse(body)));
                Save();
            }
            else if (what == "categories" && request.HttpMethod == "GET")
            {
                XElement categories = new XElement(Ns + "categories");
                foreach (XElement category in user.Elements("category"))
                {
                    categories.Add(CategoryXml(user, category, "category"));
                }
                AnswerXml(context, 200, categories);
            }
            else if (what == "categories" && request.HttpMethod == "POST")
            {
                string name = XElement.Parse(body).Elements().First(e => e.Name.LocalName == "name").Value;
                if (user.Elements("category").Any(c => (string)c.Attribute("name") == name))
                {
                    Answer(context, 400, "text/plain", "Label already exists");
                    return;
                }
                int rev = Rev(user) + 1;
                XElement category = new XElement("category", new XAttribute("id", NextId(user, "nextCategory")), new XAttribute("name", name),
                    new XAttribute("created", Now()), new XAttribute("updated", Now()), new XAttribute("rev", rev), new XAttribute("addedRev", rev));
                user.Add(category);
                user.SetAttributeValue("rev", rev);
                Save();
                AnswerXml(context, 201, CategoryXml(user, category, "category"));
            }
            else if (match.Groups[3].Success && request.HttpMethod == "GET")
            {
                XElement contact = FindItem(user, "contact", match.Groups[3].Value);
                if (contact == null)
                {
                    Answer(context, 404, "text/plain", "Contact does not exist");
                    return;
                }
                AnswerXml(context, 200, ContactXml(user, contact, "contact"));
            }
            else
            {
                Answer(context, 405, "text/plain", "method not allowed");
            }
        }
        #endregion http

        #region oauth
        private void HandleOAuth(HttpListenerContext context, string endpoint, string body)
        {
            NameValueCollection form = ParseForm(body);
            if (endpoint == "request_auth")
            {
                NameValueCollection page = ParseForm(context.Request.Url.Query.TrimStart('?'));
                page.Add(form);
                SignIn(context, page);
                return;
            }
            if (context.Request.HttpMethod != "POST" || (endpoint != "get_request_token" && endpoint != "get_token"))
            {
                Answer(context, 404, "text/plain", "not found");
                return;
            }
            XElement consumer = _root.Elements("consumer").FirstOrDefault(c => (string)c.Attribute("key") == form["oauth_consumer_key"]);
            if (consumer == null)
            {
                Unauthorized(context, "consumer_key_unknown");
                return;
            }

            if (endpoint == "get_request_token")
            {
                if (!Verify("POST", context.Request.Url, form, consumer.Attribute("secret").Value, ""))
                {
                    Unauthorized(context, "signature_invalid");
                    return;
                }
                Token request = new Token { Secret = NewSecret() };
                string key = NewSecret();
                _requestTokens[key] = request;
                // The reply promises oauth_expires_in=3600, but a request token here stays in
                // _requestTokens until it is exchanged for an access token, however long that
                // takes, whereas Yahoo's request tokens lapse after that hour.
                Answer(context, 200, "text/plain", string.Format(
                    "oauth_token={0}&oauth_token_secret={1}&oauth_expires_in=3600&xoauth_request_auth_url={2}&oauth_callback_confirmed=true",
                    key, request.Secret, Uri.EscapeDataString(OAuthBase + "/request_auth?oauth_token=" + key)));
                return;
            }

            string tokenKey = form["oauth_token"] ?? "";
            Token access;
            if (form["oauth_session_handle"] != null)
            {
                // refresh: the access token (expired or not) and its session handle give a new access token
                if (!_accessTokens.TryGetValue(tokenKey, out access) || access.SessionHandle != form["oauth_session_handle"])
                {
                    Unauthorized(context, "token_rejected");
                    return;
                }
                if (!Verify("POST", context.Request.Url, form, consumer.Attribute("secret").Value, access.Secret))
                {
                    Unauthorized(context, "signature_invalid");
                    return;
                }
                _accessTokens.Remove(tokenKey);
                GiveAccessToken(context, access.User, access.SessionHandle);
                return;
            }
            Token requestToken;
            if (!_requestTokens.TryGetValue(tokenKey, out requestToken) || requestToken.Verifier == null || requestToken.Verifier != form["oauth_verifier"])
            {
                Unauthorized(context, "permission_denied");
                return;
            }
            if (!Verify("POST", context.Request.Url, form, consumer.Attribute("secret").Value, requestToken.Secret))
            {
                Unauthorized(context, "signature_invalid");
                return;
            }
            _requestTokens.Remove(tokenKey);
            GiveAccessToken(context, requestToken.User, NewSecret());
        }

        private void GiveAccessToken(HttpListenerContext context, XElement user, string sessionHandle)
        {
            int lifetime = (int?)_root.Attribute("tokenLifetime") ?? 3600;
            Token access = new Token { Secret = NewSecret(), User = user, SessionHandle = sessionHandle, Expires = DateTime.UtcNow.AddSeconds(lifetime) };
            string key = NewSecret();
            _accessTokens[key] = access;
            // oauth_authorization_expires_in is reported as 864000 seconds, but nothing here ever
            // expires the session handle: the refresh branch of HandleOAuth accepts it for as long
            // as the server runs, where Yahoo stops honouring it after that time.
            Answer(context, 200, "text/plain", string.Format(
                "oauth_token={0}&oauth_token_secret={1}&oauth_expires_in={2}&oauth_session_handle={3}&oauth_authorization_expires_in=864000&xoauth_yahoo_guid={4}",
                key, access.Secret, lifetime, sessionHandle, user.Attribute("guid").Value));
        }

        /// <summary>
        /// The sign-in page: without login and passwd it shows the form; with the right ones it approves the
        /// request token and shows the verifier; a wrong password answers 401.
        /// </summary>
        private void SignIn(HttpListenerContext context, NameValueCollection form)
        {
            Token request;
            if (!_requestTokens.TryGetValue(form["oauth_token"] ?? "", out request))
            {
                Answer(context, 400, "text/plain", "unknown request token");
                return;
            }
            if (form["login"] == null)
            {
                Answer(context, 200, "text/html", string.Format("<html><body><form method=\"post\"><input type=\"hidden\" name=\"oauth_token\" value=\"{0}\"/>" +
                    "Yahoo! ID <input name=\"login\"/> Password <input type=\"password\" name=\"passwd\"/> <input type=\"submit\" value=\"Sign In\"/></form></body></html>",
                    WebUtility.HtmlEncode(form["oauth_token"])));
                return;
            }
            XElement user = _root.Elements("user").FirstOrDefault(u => (string)u.Attribute("login") == form["login"] && (string)u.Attribute("password") == form["passwd"]);
            if (user == null)
            {
                Answer(context, 401, "text/plain", "Invalid ID or password.");
                return;
            }
            request.User = user;
            // After sign-in the stub shows the verifier as plain text and never redirects to an
            // oauth_callback, which the request-token step does not even store; an OAuth 1.0a
            // provider such as Yahoo redirects to the callback with oauth_token and oauth_verifier
            // unless the callback is oob.
            request.Verifier = NewSecret().Substring(0, 6);
            Answer(context, 200, "text/plain", "oauth_verifier=" + request.Verifier);
        }

        /// <summary>The name=value pairs of a form body or a query.</summary>
        private static NameValueCollection ParseForm(string text)
        {
            NameValueCollection values = new NameValueCollection();
            foreach (string pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string name = equals < 0 ? pair : pair.Substring(0, equals);
                values[WebUtility.UrlDecode(name)] = equals < 0 ? "" : WebUtility.UrlDecode(pair.Substring(equals + 1));
            }
            return values;
        }

        private static string NewSecret()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>The oauth_* values of an "OAuth k="v", ..." Authorization header.</summary>
        private static NameValueCollection HeaderParams(string header)
        {
            NameValueCollection values = new NameValueCollection();
            if (header != null && header.StartsWith("OAuth "))
            {
                foreach (Match pair in Regex.Matches(header.Substring(6), "([a-z_]+)=\"([^\"]*)\""))
                {
                    if (pair.Groups[1].Value != "realm")
                    {
                        values[pair.Groups[1].Value] = Uri.UnescapeDataString(pair.Groups[2].Value);
                    }
                }
            }
            return values;
        }

        private bool Verify(string method, Uri url, NameValueCollection oauth, string tokenSecret)
        {
            XElement consumer = _root.Elements("consumer").FirstOrDefault(c => (string)c.Attribute("key") == oauth["oauth_consumer_key"]);
            return consumer != null && Verify(method, url, oauth, consumer.Attribute("secret").Value, tokenSecret);
        }

        /// <summary>Checks oauth_signature (HMAC-SHA1 over the method, the address and every parameter of query and oauth).</summary>
        private static bool Verify(string method, Uri url, NameValueCollection oauth, string consumerSecret, string tokenSecret)
        {
            // Only an HMAC-SHA1 signature can pass here: oauth_signature_method goes into the base
            // string as one more parameter but does not choose the algorithm. oauth_timestamp and
            // oauth_nonce are never compared with the clock or with earlier requests, whereas an
            // OAuth 1.0a provider such as Yahoo refuses stale timestamps and reused nonces.
            List<string> pairs = new List<string>();
            NameValueCollection query = ParseForm(url.Query.TrimStart('?'));
            foreach (NameValueCollection values in new[] { query, oauth })
            {
                foreach (string key in values.AllKeys.Where(k => k != "oauth_signature"))
                {
                    pairs.Add(Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(values[key]));
                }
            }
            pairs.Sort(StringComparer.Ordinal);
            string baseUri = url.Scheme + "://" + url.Authority.ToLowerInvariant() + url.AbsolutePath;
            string baseString = method + "&" + Uri.EscapeDataString(baseUri) + "&" + Uri.EscapeDataString(string.Join("&", pairs));
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Uri.EscapeDataString(consumerSecret) + "&" + Uri.EscapeDataString(tokenSecret))))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString))) == oauth["oauth_signature"];
            }
        }
        #endregion oauth

        #region contacts api
        private string UserUri(XElement user)
        {
            return ApiBase + "/user/" + user.Attribute("guid").Value;
        }

        private static string CategoryKey(string name)
        {
            // the name as HttpUtility.UrlEncode writes it (lower-case hex)
            return Regex.Replace(WebUtility.UrlEncode(name), "%[0-9A-F]{2}", m => m.Value.ToLowerInvariant());
        }

        private static XElement FindItem(XElement user, string kind, string id)
        {
            return user.Elements(kind).FirstOrDefault(c => c.Attribute("id").Value == id);
        }

        private static IEnumerable<XAttribute> Stamps(string uri, XElement item)
        {
            yield return new XAttribute(YahooNs + "uri", uri);
            yield return new XAttribute(YahooNs + "created", item.Attribute("created").Value);
            yield return new XAttribute(YahooNs + "updated", item.Attribute("updated").Value);
        }

        private XElement CategoryXml(XElement user, XElement category, string elementName)
        {
            string name = category.Attribute("name").Value;
            return new XElement(Ns + elementName, Stamps(UserUri(user) + "/category/" + CategoryKey(name), category),
                new XElement(Ns + "id", category.Attribute("id").Value), new XElement(Ns + "name", name));
        }

        private XElement ContactXml(XElement user, XElement contact, string elementName)
        {
            string id = contact.Attribute("id").Value;
            string uri = UserUri(user) + "/contact/" + id;
            XElement xml = new XElement(Ns + elementName, Stamps(uri, contact), new XElement(Ns + "id", id));
            foreach (XElement field in contact.Elements("fields"))
            {
                string type = (string)field.Element("type");
                XElement value = new XElement(Ns + "value");
                string[] parts;
                if (Structured.TryGetValue(type, out parts))
                {
                    XElement stored = field.Element("value");
                    value.Add(parts.Select(p => new XElement(Ns + p, stored == null ? "" : (string)stored.Element(p) ?? "")));
                }
                else
                {
                    value.Value = (string)field.Element("value") ?? "";
                }
                XElement fieldXml = new XElement(Ns + "fields", new XElement(Ns + "id", field.Attribute("id").Value), new XElement(Ns + "type", type), value);
                foreach (string extra in new[] { "flags", "title" })
                {
                    foreach (XElement flag in field.Elements(extra))
                    {
                        fieldXml.Add(new XElement(Ns + extra, flag.Value));
                    }
                }
                xml.Add(fieldXml);
            }
            foreach (XElement member in contact.Elements("category"))
            {
                XElement category = FindItem(user, "category", member.Attribute("id").Value);
                if (category != null)
                {
                    string name = category.Attribute("name").Value;
                    xml.Add(new XElement(Ns + "categories", new XAttribute(YahooNs + "uri", uri + "/category/" + CategoryKey(name)),
                        new XElement(Ns + "id", category.Attribute("id").Value), new XElement(Ns + "name", name)));
                }
            }
            // isConnection is always false here; Yahoo sets it to true for contacts who are also
            // the user's Yahoo connections.
            xml.Add(new XElement(Ns + "isConnection", "false"));
            return xml;
        }

        /// <summary>
        /// GET contacts?view=sync&amp;rev=R: rev 0 lists every contact and category; a later rev lists the contacts
        /// added, updated and removed since then, each with its op.
        /// </summary>
        private XElement ContactSync(XElement user, int since)
        {
            XElement sync = new XElement(Ns + "contactsync", new XAttribute(YahooNs + "rev", Rev(user)));
            foreach (XElement contact in user.Elements("contact").Where(c => since == 0 || (int)c.Attribute("rev") > since))
            {
                XElement xml = ContactXml(user, contact, "contacts");
                if (since > 0)
                {
                    xml.AddFirst(new XElement(Ns + "op", (int)contact.Attribute("addedRev") > since ? "add" : "update"));
                }
                sync.Add(xml);
            }
            if (since == 0)
            {
                foreach (XElement category in user.Elements("category"))
                {
                    sync.Add(CategoryXml(user, category, "categories"));
                }
            }
            else
            {
                foreach (XElement removed in user.Elements("removed").Where(r => (int)r.Attribute("rev") > since))
                {
                    sync.Add(new XElement(Ns + "contacts", new XElement(Ns + "op", "remove"), new XElement(Ns + "id", removed.Attribute("id").Value)));
                }
            }
            return sync;
        }

        /// <summary>PUT contacts: applies each op of a contactsync body under one new revision.</summary>
        private XElement ApplySync(XElement user, XElement request)
        {
            int rev = Rev(user) + 1;
            string now = Now();
            XElement results = new XElement(Ns + "results");
            foreach (XElement op in request.Elements())
            {
                string kind = op.Name.LocalName;
                string action = Child(op, "op");
                XElement result = new XElement(Ns + kind, new XElement(Ns + "op", action));
                if (Child(op, "refid") != null)
                {
                    result.Add(new XElement(Ns + "refid", Child(op, "refid")));
                }
                string id = kind == "categories" && action == "update" ? Child(op.Elements().First(e => e.Name.LocalName == "old"), "id") : Child(op, "id");
                string error = null;
                if (kind == "contacts" && action == "add")
                {
                    XElement contact = new XElement("contact", new XAttribute("id", NextId(user, "nextContact")), new XAttribute("created", now), new XAttribute("addedRev", rev));
                    user.Add(contact);
                    id = contact.Attribute("id").Value;
                    error = ApplyContact(user, contact, op, now, rev);
                }
                else if (kind == "contacts" && action == "update")
                {
                    XElement contact = FindItem(user, "contact", id ?? "");
                    error = contact == null ? "Contact does not exist" : ApplyContact(user, contact, op, now, rev);
                }
                else if (kind == "contacts" && action == "remove")
                {
                    XElement contact = FindItem(user, "contact", id ?? "");
                    if (contact == null)
                    {
                        error = "Contact does not exist";
                    }
                    else
                    {
                        contact.Remove();
                        user.Add(new XElement("removed", new XAttribute("id", id), new XAttribute("rev", rev)));
                    }
                }
                else if (kind == "categories" && (action == "update" || action == "remove"))
                {
                    XElement category = FindItem(user, "category", id ?? "");
                    if (category == null)
                    {
                        error = "Label does not exist";
                    }
                    else if (action == "update")
                    {
                        category.SetAttributeValue("name", Child(op.Elements().First(e => e.Name.LocalName == "new"), "name"));
                        category.SetAttributeValue("updated", now);
                        category.SetAttributeValue("rev", rev);
                    }
                    else
                    {
                        category.Remove();
                        foreach (XElement member in user.Elements("contact").Elements("category").Where(m => m.Attribute("id").Value == id).ToList())
                        {
                            member.Parent.SetAttributeValue("updated", now);
                            member.Parent.SetAttributeValue("rev", rev);
                            member.Remove();
                        }
                    }
                }
                else
                {
                    error = "Unsupported operation";
                }
                result.Add(new XElement(Ns + "id", id), new XElement(Ns + "response", error ?? "success"), new XElement(Ns + "error", error == null ? 0 : 1));
                results.Add(result);
            }
            user.SetAttributeValue("rev", rev);
            return new XElement(Ns + "syncresult", new XAttribute(YahooNs + "rev", rev), new XAttribute(YahooNs + "lmt", now), results);
        }

        /// <summary>The fields and category ops of one contact add or update.</summary>
        private string ApplyContact(XElement user, XElement contact, XElement op, string now, int rev)
        {
            foreach (XElement change in op.Elements().Where(e => e.Name.LocalName == "fields" || e.Name.LocalName == "categories"))
            {
                string action = Child(change, "op");
                if (change.Name.LocalName == "fields" && action == "add")
                {
                    XElement field = new XElement("fields", new XAttribute("id", NextId(user, "nextField")), new XElement("type", Child(change, "type")));
                    XElement value = change.Elements().First(e => e.Name.LocalName == "value");
                    field.Add(new XElement("value", value.Elements().Select(e => new XElement(e.Name.LocalName, e.Value)), value.HasElements ? null : value.Value));
                    foreach (string extra in new[] { "flags", "title" })
                    {
                        if (Child(change, extra) != null)
                        {
                            field.Add(new XElement(extra, Child(change, extra)));
                        }
                    }
                    contact.Add(field);
                }
                else if (change.Name.LocalName == "fields" && action == "remove")
                {
                    XElement field = contact.Elements("fields").FirstOrDefault(f => f.Attribute("id").Value == Child(change, "id"));
                    if (field != null)
                    {
                        field.Remove();
                    }
                }
                else if (action == "addTo")
                {
                    if (FindItem(user, "category", Child(change, "id")) == null)
                    {
                        return "Label does not exist";
                    }
                    contact.Add(new XElement("category", new XAttribute("id", Child(change, "id"))));
                }
                else if (action == "removeFrom")
                {
                    contact.Elements("category").Where(c => c.Attribute("id").Value == Child(change, "id")).Remove();
                }
            }
            contact.SetAttributeValue("updated", now);
            contact.SetAttributeValue("rev", rev);
            return null;
        }

        private static string Child(XElement parent, string localName)
        {
            XElement child = parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
            return child == null ? null : child.Value;
        }
        #endregion contacts api
    }
}
