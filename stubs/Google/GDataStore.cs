// Stand-in for the Google Contacts service behind the Google Data API .NET client, written for this project.
// Each account is ONE XML file in GDataStore.Folder (the environment variable EVVINOR_GOOGLE_STORE, else
// "google-store" in the current directory), named after the account (lower case) plus ".xml":
//
//   <account password="secret">                           (file mina@example.com.xml)
//     <group id="6" systemGroup="Contacts" title="System Group: My Contacts" content="System Group: My Contacts" updated="..." />
//     <group id="hiking" title="Hiking" updated="2024-05-01T10:00:00.000Z" />
//     <contact id="c1" updated="2024-05-01T10:00:00.000Z">
//       <name givenName="Mina" familyName="Kim" fullName="Mina Kim" />
//       <nickname>...</nickname> <maidenName>...</maidenName> <birthday>1990-05-01</birthday>
//       <content type="text">memo</content>
//       <phoneNumber rel="http://schemas.google.com/g/2005#mobile" value="010-1234-5678" />
//       <email rel="http://schemas.google.com/g/2005#home" address="mina@example.com" />
//       <postalAddress .../> <im .../> <organization .../> <relation .../> <website .../> <hobby .../>
//       <event relation="anniversary" startTime="2010-06-01" allDay="true" /> <userDefinedField key=".." value=".." />
//       <groupMembership href="hiking" />                  (a group's id)
//       <photo etag="...">base64 JPEG</photo>
//     </contact>
//   </account>
//
// The attributes of an element are the properties of its GData type (first letter small). Missing ids and
// times and the four system groups are filled in (and the file rewritten) when the file is read; every change
// stamps the entry's "updated" and writes the file. Sign-in checks the password in the file: a wrong one, or
// no file, answers HTTP 403 like ClientLogin. Photos are served over HTTP by a listener on 127.0.0.1 (a free
// port) to callers that send "Authorization: GoogleLogin auth=<token>" with a token this store handed out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Google.Contacts;
using Google.GData.Contacts;
using Google.GData.Extensions;

namespace Google.GData.Client
{
    /// <summary>
    /// Answers the Google client types from local per-account XML files instead of the remote
    /// Google Contacts service. Each entry operation locks the shared Sync object and opens the
    /// account through Open, which rechecks the password on every call and saves ids and times that
    /// Load filled in. It then finds, rewrites or removes the matching element, saves the file, and
    /// turns elements back into Contact or Group objects with service-shaped URIs. Only photo reads
    /// go over HTTP: a background HttpListener on loopback serves them to callers that hold a token
    /// from SignIn.
    /// </summary>
    public static class GDataStore
    {
        public const string Variable = "EVVINOR_GOOGLE_STORE";
        /// <summary>
        /// Ids and self links are built on the service's feed prefix, so they look like the real
        /// ones. Every lookup here, however, uses only their last path segment, matched against the
        /// id attributes in the account file.
        /// </summary>
        private const string Feeds = "http://www.google.com/m8/feeds/";
        private const string TimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

        private static readonly string[][] SystemGroups =
        {
            new[] { "6", "Contacts", "System Group: My Contacts" },
            new[] { "d", "Friends", "System Group: Friends" },
            new[] { "e", "Family", "System Group: Family" },
            new[] { "f", "Coworkers", "System Group: Coworkers" },
        };

        private static readonly string[] ListNames =
        {
            "phoneNumber", "email", "postalAddress", "im", "organization", "relation", "website", "event", "hobby",
            "userDefinedField", "groupMembership"
        };

        private static readonly object Sync = new object();
        private static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        private static string _folder;
        private static HttpListener _listener;
        private static string _photoBase;

        /// <summary>The folder of the account files.</summary>
        public static string Folder
        {
            get
            {
                return _folder ?? Environment.GetEnvironmentVariable(Variable)
                    ?? Path.Combine(Environment.CurrentDirectory, "google-store");
            }
            set { _folder = value; }
        }

        /// <summary>The file of the account as it is typed at sign-in.</summary>
        public static string PathOf(string account)
        {
            return Path.Combine(Folder, account.ToLowerInvariant() + ".xml");
        }

        #region account file

        private class Account
        {
            public string Key;
            public XDocument Doc;
            public bool Changed;

            public string Escaped { get { return Key.Replace("@", "%40"); } }
            public IEnumerable<XElement> Groups { get { return Doc.Root.Elements("group"); } }
            public IEnumerable<XElement> Contacts { get { return Doc.Root.Elements("contact"); } }

            public XElement Find(string kind, string id)
            {
                return Doc.Root.Elements(kind).FirstOrDefault(e => (string)e.Attribute("id") == id);
            }
        }

        private static Account Load(string key)
        {
            Account account = new Account();
            account.Key = key.ToLowerInvariant();
            account.Doc = XDocument.Load(PathOf(key));

            XElement first = account.Doc.Root.Elements().FirstOrDefault();
            foreach (string[] system in SystemGroups)
            {
                if (!account.Groups.Any(g => (string)g.Attribute("systemGroup") == system[1]))
                {
                    XElement group = new XElement("group", new XAttribute("id", system[0]),
                        new XAttribute("systemGroup", system[1]), new XAttribute("title", system[2]),
                        new XAttribute("content", system[2]));
                    if (first != null)
                    {
                        first.AddBeforeSelf(group);
                    }
                    else
                    {
                        account.Doc.Root.Add(group);
                    }
                }
            }
            foreach (XElement entry in account.Groups.Concat(account.Contacts))
            {
                if (entry.Attribute("id") == null)
                {
                    entry.SetAttributeValue("id", NewId());
                    account.Changed = true;
                }
                if (entry.Attribute("updated") == null)
                {
                    Stamp(account, entry);
                }
            }
            return account;
        }

        /// <summary>Reads the account's file when the settings' password is the one in it; else HTTP 403.</summary>
        private static Account Open(RequestSettings settings)
        {
            if (settings.User == null || !File.Exists(PathOf(settings.User)))
            {
                throw Forbidden();
            }
            Account account = Load(settings.User);
            if ((string)account.Doc.Root.Attribute("password") != settings.Password)
            {
                throw Forbidden();
            }
            if (account.Changed)
            {
                Save(account);
            }
            return account;
        }

        private static void Save(Account account)
        {
            Directory.CreateDirectory(Folder);
            account.Doc.Save(PathOf(account.Key));
            account.Changed = false;
        }

        private static WebException Forbidden()
        {
            return new WebException("The remote server returned an error: (403) Forbidden.", null,
                WebExceptionStatus.ProtocolError, null);
        }

        private static GDataRequestException NotFound(string uri)
        {
            return new GDataRequestException("Execution of request failed: " + uri,
                new WebException("The remote server returned an error: (404) Not Found.", null,
                    WebExceptionStatus.ProtocolError, null));
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        private static void Stamp(Account account, XElement entry)
        {
            DateTime now = DateTime.UtcNow;
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMillisecond));
            entry.SetAttributeValue("updated", now.ToString(TimeFormat, CultureInfo.InvariantCulture));
            account.Changed = true;
        }

        private static DateTime ParseTime(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        private static string LastSegment(string uri)
        {
            return uri.TrimEnd('/').Substring(uri.TrimEnd('/').LastIndexOf('/') + 1);
        }

        #endregion

        #region uris

        internal static string ContactsFeed(string user)
        {
            return Feeds + "contacts/" + user.Replace("@", "%40") + "/full";
        }

        private static string GroupsFeed(string user)
        {
            return Feeds + "groups/" + user.Replace("@", "%40") + "/full";
        }

        private static string GroupId(Account account, string id)
        {
            return Feeds + "groups/" + account.Escaped + "/base/" + id;
        }

        internal static AtomFeed ContactsAtomFeed(RequestSettings settings)
        {
            lock (Sync)
            {
                return FeedOf(ContactsFeed(Open(settings).Key));
            }
        }

        private static AtomFeed FeedOf(string feed)
        {
            AtomFeed atomFeed = new AtomFeed();
            atomFeed.Feed = feed;
            atomFeed.Batch = feed + "/batch";
            return atomFeed;
        }

        #endregion

        #region entries <-> file

        private static Contact ToContact(Account account, XElement element)
        {
            Contact contact = new Contact();
            ContactEntry entry = contact.ContactEntry;
            string id = (string)element.Attribute("id");
            entry.Id = Feeds + "contacts/" + account.Escaped + "/base/" + id;
            entry.SelfUri = ContactsFeed(account.Key) + "/" + id;
            entry.Updated = ParseTime((string)element.Attribute("updated"));
            foreach (XElement child in element.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "name":
                        entry.Name = (Name)Read(child, typeof(Name));
                        break;
                    case "nickname":
                        entry.Nickname = child.Value;
                        break;
                    case "maidenName":
                        entry.MaidenName = child.Value;
                        break;
                    case "birthday":
                        entry.Birthday = child.Value;
                        break;
                    case "content":
                        entry.Content.Type = (string)child.Attribute("type") ?? "text";
                        entry.Content.Content = child.Value;
                        break;
                    case "photo":
                        contact.PhotoEtag = (string)child.Attribute("etag");
                        break;
                    default:
                        IList list = ListOf(entry, child.Name.LocalName);
                        if (list != null)
                        {
                            object item = Read(child, list.GetType().GetGenericArguments()[0]);
                            FillFormattedAddress(item as StructuredPostalAddress);
                            list.Add(item);
                        }
                        break;
                }
            }
            foreach (GroupMembership membership in entry.GroupMembership)
            {
                if (membership.HRef != null && membership.HRef.IndexOf('/') < 0)
                {
                    membership.HRef = GroupId(account, membership.HRef);
                }
            }
            contact.PhotoUri = new Uri(PhotoBase + "m8/feeds/photos/media/" + account.Escaped + "/" + id);
            return contact;
        }

        private static void WriteContact(XElement element, ContactEntry entry)
        {
            XElement photo = element.Element("photo");
            element.RemoveNodes();
            if (entry.Name != null)
            {
                element.Add(Write("name", entry.Name));
            }
            AddText(element, "nickname", entry.Nickname);
            AddText(element, "maidenName", entry.MaidenName);
            AddText(element, "birthday", entry.Birthday);
            if (entry.Content != null && !string.IsNullOrEmpty(entry.Content.Content))
            {
                element.Add(new XElement("content", new XAttribute("type", entry.Content.Type ?? "text"), entry.Content.Content));
            }
            foreach (string name in ListNames)
            {
                foreach (object item in ListOf(entry, name))
                {
                    FillFormattedAddress(item as StructuredPostalAddress);
                    XElement child = Write(name, item);
                    GroupMembership membership = item as GroupMembership;
                    if (membership != null && membership.HRef != null)
                    {
                        child.SetAttributeValue("href", LastSegment(membership.HRef));
                    }
                    element.Add(child);
                }
            }
            if (photo != null)
            {
                element.Add(photo);
            }
        }

        /// <summary>The service makes the formatted address from the parts when it is not given, and always returns it.</summary>
        private static void FillFormattedAddress(StructuredPostalAddress address)
        {
            if (address != null && string.IsNullOrEmpty(address.FormattedAddress))
            {
                string place = string.Join(" ", new[] { address.City, address.Region, address.Postcode }.Where(p => !string.IsNullOrEmpty(p)));
                address.FormattedAddress = string.Join("\n",
                    new[] { address.Street, address.Pobox, address.Neighborhood, place, address.Country }.Where(p => !string.IsNullOrEmpty(p)));
            }
        }

        private static Group ToGroup(Account account, XElement element)
        {
            Group group = new Group();
            GroupEntry entry = group.GroupEntry;
            string id = (string)element.Attribute("id");
            entry.Id = GroupId(account, id);
            entry.SelfUri = GroupsFeed(account.Key) + "/" + id;
            entry.Updated = ParseTime((string)element.Attribute("updated"));
            entry.SystemGroup = (string)element.Attribute("systemGroup");
            entry.Title = (string)element.Attribute("title") ?? "";
            entry.Content.Type = "text";
            entry.Content.Content = (string)element.Attribute("content") ?? entry.Title;
            return group;
        }

        private static IList ListOf(ContactEntry entry, string name)
        {
            switch (name)
            {
                case "phoneNumber": return entry.Phonenumbers;
                case "email": return entry.Emails;
                case "postalAddress": return entry.PostalAddresses;
                case "im": return entry.IMs;
                case "organization": return entry.Organizations;
                case "relation": return entry.Relations;
                case "website": return entry.Websites;
                case "event": return entry.Events;
                case "hobby": return entry.Hobbies;
                case "userDefinedField": return entry.UserDefinedFields;
                case "groupMembership": return entry.GroupMembership;
            }
            return null;
        }

        private static void AddText(XElement element, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                element.Add(new XElement(name, value));
            }
        }

        /// <summary>An element whose attributes are the item's string properties (an event's When as startTime/allDay).</summary>
        private static XElement Write(string tag, object item)
        {
            XElement element = new XElement(tag);
            foreach (PropertyInfo property in item.GetType().GetProperties())
            {
                object value = property.GetValue(item, null);
                When when = value as When;
                if (when != null)
                {
                    element.SetAttributeValue("startTime", when.StartTime.ToString(when.AllDay ? "yyyy-MM-dd" : "s", CultureInfo.InvariantCulture));
                    element.SetAttributeValue("allDay", when.AllDay ? "true" : "false");
                }
                else if (value is string)
                {
                    string name = property.Name;
                    int upper = name.Length > 1 && char.IsUpper(name[1]) ? 2 : 1;
                    element.SetAttributeValue(name.Substring(0, upper).ToLowerInvariant() + name.Substring(upper), value);
                }
            }
            return element;
        }

        private static object Read(XElement element, Type type)
        {
            object item = Activator.CreateInstance(type);
            foreach (XAttribute attribute in element.Attributes())
            {
                string name = attribute.Name.LocalName;
                if (name == "startTime" || name == "allDay")
                {
                    PropertyInfo whenProperty = type.GetProperty("When");
                    When when = (When)whenProperty.GetValue(item, null) ?? new When();
                    if (name == "startTime")
                    {
                        when.StartTime = DateTime.Parse(attribute.Value, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        when.AllDay = attribute.Value == "true";
                    }
                    whenProperty.SetValue(item, when, null);
                    continue;
                }
                PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property != null && property.PropertyType == typeof(string))
                {
                    property.SetValue(item, attribute.Value, null);
                }
            }
            return item;
        }

        #endregion

        #region operations

        internal static string SignIn(RequestSettings settings)
        {
            lock (Sync)
            {
                Account account = Open(settings);
                // The token is two random GUIDs. Only the photo listener checks it; every other
                // operation checks the account password again instead.
                string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                Tokens[token] = account.Key;
                return token;
            }
        }

        internal static Feed<Contact> Contacts(RequestSettings settings, string groupId)
        {
            lock (Sync)
            {
                Account account = Open(settings);
                string group = groupId == null ? null : LastSegment(groupId);
                List<Contact> contacts = new List<Contact>();
                foreach (XElement element in account.Contacts)
                {
                    if (group == null || element.Elements("groupMembership").Any(m =>
                        (string)m.Attribute("href") != null && LastSegment((string)m.Attribute("href")) == group
                        && (string)m.Attribute("deleted") != "true"))
                    {
                        contacts.Add(ToContact(account, element));
                    }
                }
                return new Feed<Contact>(FeedOf(ContactsFeed(account.Key)), contacts);
            }
        }

        internal static Feed<Group> Groups(RequestSettings settings)
        {
            lock (Sync)
            {
                Account account = Open(settings);
                List<Group> groups = account.Groups.Select(e => ToGroup(account, e)).ToList();
                return new Feed<Group>(FeedOf(GroupsFeed(account.Key)), groups);
            }
        }

        internal static Entry Retrieve(RequestSettings settings, Uri uri)
        {
            lock (Sync)
            {
                Account account = Open(settings);
                bool isGroup = uri.AbsolutePath.Contains("/feeds/groups/");
                XElement element = account.Find(isGroup ? "group" : "contact", LastSegment(uri.AbsolutePath));
                if (element == null)
                {
                    throw NotFound(uri.AbsoluteUri);
                }
                return isGroup ? (Entry)ToGroup(account, element) : ToContact(account, element);
            }
        }

        internal static Entry Insert(RequestSettings settings, Entry entry)
        {
            lock (Sync)
            {
                Account account = Open(settings);
                bool isGroup = entry is Group;
                XElement element = new XElement(isGroup ? "group" : "contact", new XAttribute("id", NewId()));
                XElement last = (isGroup ? account.Groups : account.Contacts).LastOrDefault();
                if (last != null)
                {
                    last.AddAfterSelf(element);
                }
                else
                {
                    account.Doc.Root.Add(element);
                }
                return Store(account, element, entry);
            }
        }

        internal static Entry Update(RequestSettings settings, Entry entry)
        {
            lock (Sync)
            {
                Account account = Open(settings);
                bool isGroup = entry is Group;
                XElement element = account.Find(isGroup ? "group" : "contact", LastSegment(entry.Self ?? entry.Id ?? ""));
                if (element == null)
                {
                    throw NotFound(entry.Self);
                }
                return Store(account, element, entry);
            }
        }

        private static Entry Store(Account account, XElement element, Entry entry)
        {
            Stamp(account, element);
            Group group = entry as Group;
            if (group != null)
            {
                element.SetAttributeValue("title", group.Title);
                element.SetAttributeValue("content", group.Content);
                Save(account);
                return ToGroup(account, element);
            }
            WriteContact(element, ((Contact)entry).ContactEntry);
            Save(account);
            return ToContact(account, element);
        }

        internal static void Delete(RequestSettings settings, Entry entry)
        {
            lock (Sync)
            {
                Account account = Open(settings);
                bool isGroup = entry is Group;
                string id = LastSegment(entry.Self ?? entry.Id ?? "");
                XElement element = account.Find(isGroup ? "group" : "contact", id);
                if (element == null)
                {
                    throw NotFound(entry.Self);
                }
                element.Remove();
                if (isGroup)
                {
                    // the service takes the deleted group out of its members
                    foreach (XElement contact in account.Contacts)
                    {
                        List<XElement> memberships = contact.Elements("groupMembership")
                            .Where(m => LastSegment((string)m.Attribute("href") ?? "") == id).ToList();
                        if (memberships.Count > 0)
                        {
                            memberships.ForEach(m => m.Remove());
                            Stamp(account, contact);
                        }
                    }
                }
                Save(account);
            }
        }

        internal static void SetPhoto(RequestSettings settings, Contact contact, byte[] jpeg)
        {
            lock (Sync)
            {
                Account account = Open(settings);
                XElement element = account.Find("contact", LastSegment(contact.Self));
                if (element == null)
                {
                    throw NotFound(contact.Self);
                }
                XElement photo = element.Element("photo");
                if (photo == null)
                {
                    photo = new XElement("photo");
                    element.Add(photo);
                }
                photo.SetAttributeValue("etag", NewId());
                photo.Value = Convert.ToBase64String(jpeg);
                Stamp(account, element);
                Save(account);
            }
        }

        internal static void DeletePhoto(RequestSettings settings, Uri photoUri, string etag)
        {
            lock (Sync)
            {
                Account account = Open(settings);
                XElement element = account.Find("contact", LastSegment(photoUri.AbsolutePath));
                if (element == null || element.Element("photo") == null)
                {
                    throw NotFound(photoUri.AbsoluteUri);
                }
                element.Element("photo").Remove();
                Stamp(account, element);
                Save(account);
            }
        }

        #endregion

        #region photo listener

        /// <summary>The loopback address the photos are served at; the listener starts with the first use.</summary>
        private static string PhotoBase
        {
            get
            {
                if (_photoBase == null)
                {
                    TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                    _listener = new HttpListener();
                    _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                    _listener.Start();
                    Thread thread = new Thread(ServePhotos);
                    thread.IsBackground = true;
                    thread.Start();
                    _photoBase = "http://127.0.0.1:" + port + "/";
                }
                return _photoBase;
            }
        }

        private static void ServePhotos()
        {
            while (true)
            {
                HttpListenerContext context = _listener.GetContext();
                try
                {
                    ServePhoto(context);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        /// <summary>GET /m8/feeds/photos/media/{account}/{contact id} with "Authorization: GoogleLogin auth=token".</summary>
        private static void ServePhoto(HttpListenerContext context)
        {
            const string scheme = "GoogleLogin auth=";
            string authorization = context.Request.Headers["Authorization"] ?? "";
            string[] parts = context.Request.Url.AbsolutePath.Split('/');
            string key;
            byte[] photo = null;
            lock (Sync)
            {
                if (!authorization.StartsWith(scheme) || !Tokens.TryGetValue(authorization.Substring(scheme.Length), out key))
                {
                    context.Response.StatusCode = 401;
                    return;
                }
                Account account = Load(key);
                XElement contact = Uri.UnescapeDataString(parts[parts.Length - 2]) == account.Key
                    ? account.Find("contact", parts[parts.Length - 1]) : null;
                if (contact != null && contact.Element("photo") != null)
                {
                    photo = Convert.FromBase64String(contact.Element("photo").Value);
                }
            }
            if (photo == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.ContentType = "image/jpeg";
            context.Response.ContentLength64 = photo.Length;
            context.Response.OutputStream.Write(photo, 0, photo.Length);
        }

        #endregion
    }
}
