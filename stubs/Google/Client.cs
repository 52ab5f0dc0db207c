// Stand-in for the Google Data API .NET client (Google.GData.Client), written for this project: the request
// settings with the account and password, feeds, entries, queries and the batch data that the Google contact
// provider uses. The data behind them is the local account file of GDataStore (see GDataStore.cs).
using System;
using System.Collections.Generic;
using System.Net;

namespace Google.GData.Client
{
    /// <summary>The application name and the account (ClientLogin) every request signs in with.</summary>
    public class RequestSettings
    {
        internal readonly string Application;
        internal readonly string User;
        internal readonly string Password;

        public RequestSettings(string applicationName, string user, string password)
        {
            Application = applicationName;
            User = user;
            Password = password;
            PageSize = 25;
            Timeout = 100000;
        }

        /// <summary>Entries per page; the local store answers in one page.</summary>
        public int PageSize { get; set; }
        public bool AutoPaging { get; set; }
        /// <summary>Request timeout in ms.</summary>
        public int Timeout { get; set; }
    }

    /// <summary>The service of a request: sign-in and raw deletes (the contact photo).</summary>
    public class Service
    {
        internal readonly RequestSettings Settings;

        internal Service(RequestSettings settings)
        {
            Settings = settings;
        }

        /// <summary>
        /// ClientLogin: checks the account and password against the account file and hands out a token. A wrong
        /// password or an unknown account answers like the real service: HTTP 403 (BadAuthentication).
        /// </summary>
        public string QueryClientLoginToken()
        {
            return GDataStore.SignIn(Settings);
        }

        /// <summary>Deletes the media at the URI (a contact photo), given its etag.</summary>
        public void Delete(Uri uri, string etag)
        {
            GDataStore.DeletePhoto(Settings, uri, etag);
        }
    }

    /// <summary>The request that failed; the inner WebException holds the HTTP status.</summary>
    public class GDataRequestException : Exception
    {
        public GDataRequestException(string message, WebException inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>The links of a feed.</summary>
    public class AtomFeed
    {
        /// <summary>Absolute URI of the feed.</summary>
        public string Feed { get; internal set; }
        /// <summary>Absolute URI of the feed's batch endpoint.</summary>
        public string Batch { get; internal set; }
    }

    public class Feed<T> where T : Entry
    {
        private readonly List<T> _entries;

        internal Feed(AtomFeed atomFeed, List<T> entries)
        {
            AtomFeed = atomFeed;
            _entries = entries;
        }

        public AtomFeed AtomFeed { get; private set; }
        public int TotalResults { get { return _entries.Count; } }
        public IEnumerable<T> Entries { get { return _entries; } }
    }

    public class AtomContent
    {
        public string Type { get; set; }
        public string Content { get; set; }
    }

    /// <summary>The Atom entry under a Contact or Group.</summary>
    public class AtomEntry
    {
        public AtomEntry()
        {
            Content = new AtomContent();
        }

        public string Id { get; set; }
        public string Title { get; set; }
        public AtomContent Content { get; set; }
        public DateTime Updated { get; set; }
        /// <summary>The entry's edit (self) link.</summary>
        public string SelfUri { get; set; }
        public GDataBatchEntryData BatchData { get; set; }
    }

    /// <summary>Base of Contact and Group: the typed view of an Atom entry.</summary>
    public abstract class Entry
    {
        public AtomEntry AtomEntry { get; set; }

        public string Id { get { return AtomEntry.Id; } }
        public string Self { get { return AtomEntry.SelfUri; } }
        public DateTime Updated { get { return AtomEntry.Updated; } }

        public string Title
        {
            get { return AtomEntry.Title; }
            set { AtomEntry.Title = value; }
        }

        public string Content
        {
            get { return AtomEntry.Content == null ? null : AtomEntry.Content.Content; }
            set
            {
                if (AtomEntry.Content == null)
                {
                    AtomEntry.Content = new AtomContent();
                }
                AtomEntry.Content.Content = value;
            }
        }

        public GDataBatchEntryData BatchData
        {
            get { return AtomEntry.BatchData; }
            set { AtomEntry.BatchData = value; }
        }
    }

    public class FeedQuery
    {
        public FeedQuery(string baseUri)
        {
            Uri = new Uri(baseUri);
        }

        public Uri Uri { get; set; }
    }

    /// <summary>A list of extension elements of an entry (phone numbers, e-mails, ...).</summary>
    public class ExtensionCollection<T> : List<T> where T : class
    {
    }

    public enum GDataBatchOperationType
    {
        insert,
        update,
        delete,
        query,
        Default
    }

    public class GDataBatchEntryData
    {
        public string Id { get; set; }
        public GDataBatchOperationType Type { get; set; }
        public GDataBatchStatus Status { get; set; }
    }

    public class GDataBatchStatus
    {
        public int Code { get; set; }
        public string Reason { get; set; }
        public GDataBatchErrorCollection Errors { get; set; }
    }

    public class GDataBatchErrorCollection : List<GDataBatchError>
    {
    }

    public class GDataBatchError
    {
        public string Reason { get; set; }
    }
}
