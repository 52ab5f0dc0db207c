// Stand-in for the Google Data API .NET client's contacts request layer (Google.Contacts), written for this
// project: Contact, Group and ContactsRequest, which reads and writes the account's file through GDataStore.
// Every call signs in with the settings' account and password; entries handed out are copies.
using System;
using System.Collections.Generic;
using System.IO;
using Google.GData.Client;
using Google.GData.Contacts;
using Google.GData.Extensions;

namespace Google.Contacts
{
    public class Contact : Entry
    {
        public Contact()
        {
            AtomEntry = new ContactEntry();
        }

        public ContactEntry ContactEntry { get { return AtomEntry as ContactEntry; } }

        /// <summary>The contact's name; made empty when it has none.</summary>
        public Name Name
        {
            get
            {
                if (ContactEntry.Name == null)
                {
                    ContactEntry.Name = new Name();
                }
                return ContactEntry.Name;
            }
        }

        /// <summary>Where the contact's photo is served (the store's loopback listener).</summary>
        public Uri PhotoUri { get; internal set; }
        /// <summary>Non-empty only when the contact has a photo.</summary>
        public string PhotoEtag { get; internal set; }
    }

    public class Group : Entry
    {
        public Group()
        {
            AtomEntry = new GroupEntry();
        }

        public GroupEntry GroupEntry { get { return AtomEntry as GroupEntry; } }
        public string SystemGroup { get { return GroupEntry == null ? null : GroupEntry.SystemGroup; } }
    }

    public class ContactsRequest
    {
        private readonly RequestSettings _settings;
        private readonly ContactsService _service;

        public ContactsRequest(RequestSettings settings)
        {
            _settings = settings;
            _service = new ContactsService(settings);
        }

        public ContactsService Service { get { return _service; } }

        public Feed<Contact> GetContacts()
        {
            return GDataStore.Contacts(_settings, null);
        }

        public Feed<Group> GetGroups()
        {
            return GDataStore.Groups(_settings);
        }

        public Feed<T> Get<T>(FeedQuery query) where T : Entry
        {
            ContactsQuery contactsQuery = query as ContactsQuery;
            return (Feed<T>)(object)GDataStore.Contacts(_settings, contactsQuery == null ? null : contactsQuery.Group);
        }

        /// <summary>The entry at the URI; throws GDataRequestException (404) when there is none.</summary>
        public T Retrieve<T>(Uri uri) where T : Entry
        {
            return GDataStore.Retrieve(_settings, uri) as T;
        }

        public T Insert<T>(Uri feedUri, T entry) where T : Entry
        {
            return GDataStore.Insert(_settings, entry) as T;
        }

        public T Update<T>(T entry) where T : Entry
        {
            return GDataStore.Update(_settings, entry) as T;
        }

        public void Delete<T>(T entry) where T : Entry
        {
            GDataStore.Delete(_settings, entry);
        }

        /// <summary>Runs each entry's BatchData.Type (Default: insert) and returns the entries with their status.</summary>
        public Feed<T> Batch<T>(List<T> entries, Uri batchUri, GDataBatchOperationType defaultType) where T : Entry
        {
            List<T> results = new List<T>();
            foreach (T entry in entries)
            {
                GDataBatchOperationType type = entry.BatchData == null ? defaultType : entry.BatchData.Type;
                if (type == GDataBatchOperationType.Default)
                {
                    type = defaultType == GDataBatchOperationType.Default ? GDataBatchOperationType.insert : defaultType;
                }
                T result = entry;
                GDataBatchStatus status = new GDataBatchStatus();
                status.Errors = new GDataBatchErrorCollection();
                try
                {
                    if (type == GDataBatchOperationType.delete)
                    {
                        GDataStore.Delete(_settings, entry);
                    }
                    else if (type == GDataBatchOperationType.update)
                    {
                        result = GDataStore.Update(_settings, entry) as T;
                    }
                    else
                    {
                        result = GDataStore.Insert(_settings, entry) as T;
                    }
                    status.Code = type == GDataBatchOperationType.insert ? 201 : 200;
                    status.Reason = "Success";
                }
                catch (GDataRequestException e)
                {
                    status.Code = 404;
                    status.Reason = e.Message;
                    GDataBatchError error = new GDataBatchError();
                    error.Reason = e.Message;
                    status.Errors.Add(error);
                }
                GDataBatchEntryData data = new GDataBatchEntryData();
                data.Id = entry.BatchData == null ? null : entry.BatchData.Id;
                data.Type = type;
                data.Status = status;
                result.BatchData = data;
                results.Add(result);
            }
            return new Feed<T>(GDataStore.ContactsAtomFeed(_settings), results);
        }

        /// <summary>Stores the JPEG as the contact's photo (a new PhotoEtag).</summary>
        public void SetPhoto(Contact contact, Stream photo)
        {
            MemoryStream bytes = new MemoryStream();
            photo.CopyTo(bytes);
            GDataStore.SetPhoto(_settings, contact, bytes.ToArray());
        }
    }
}
