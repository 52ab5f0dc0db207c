// Stand-in for the Google Data API .NET client's contacts schema (Google.GData.Contacts), written for this
// project: the contact and group entries with their gContact: elements, the contacts query and the service.
using System.Collections.Generic;
using Google.GData.Client;
using Google.GData.Extensions;

namespace Google.GData.Contacts
{
    public class ContactEntry : AtomEntry
    {
        public ContactEntry()
        {
            Phonenumbers = new ExtensionCollection<PhoneNumber>();
            Emails = new ExtensionCollection<EMail>();
            PostalAddresses = new ExtensionCollection<StructuredPostalAddress>();
            IMs = new ExtensionCollection<IMAddress>();
            Organizations = new ExtensionCollection<Organization>();
            Relations = new ExtensionCollection<Relation>();
            Websites = new ExtensionCollection<Website>();
            Events = new ExtensionCollection<Event>();
            Hobbies = new ExtensionCollection<Hobby>();
            UserDefinedFields = new ExtensionCollection<UserDefinedField>();
            GroupMembership = new ExtensionCollection<GroupMembership>();
        }

        public Name Name { get; set; }
        public string Nickname { get; set; }
        public string MaidenName { get; set; }
        /// <summary>"yyyy-MM-dd" (or "--MM-dd" without a year).</summary>
        public string Birthday { get; set; }

        public ExtensionCollection<PhoneNumber> Phonenumbers { get; private set; }
        public ExtensionCollection<EMail> Emails { get; private set; }
        public ExtensionCollection<StructuredPostalAddress> PostalAddresses { get; private set; }
        public ExtensionCollection<IMAddress> IMs { get; private set; }
        public ExtensionCollection<Organization> Organizations { get; private set; }
        public ExtensionCollection<Relation> Relations { get; private set; }
        public ExtensionCollection<Website> Websites { get; private set; }
        public ExtensionCollection<Event> Events { get; private set; }
        public ExtensionCollection<Hobby> Hobbies { get; private set; }
        public ExtensionCollection<UserDefinedField> UserDefinedFields { get; private set; }
        public ExtensionCollection<GroupMembership> GroupMembership { get; private set; }
    }

    public class GroupEntry : AtomEntry
    {
        /// <summary>The system group's id (Contacts, Friends, Family, Coworkers); null for a user's group.</summary>
        public string SystemGroup { get; set; }
    }

    public class GroupMembership
    {
        /// <summary>The group's Id.</summary>
        public string HRef { get; set; }
        public string Deleted { get; set; }
    }

    public class Relation
    {
        public string Rel { get; set; }
        public string Value { get; set; }
    }

    public class Website
    {
        public string Href { get; set; }
        public string Rel { get; set; }
        public string Label { get; set; }
    }

    public class Event
    {
        public string Relation { get; set; }
        public string Label { get; set; }
        public When When { get; set; }
    }

    public class Hobby
    {
        public string Value { get; set; }
    }

    public class UserDefinedField
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class ContactsQuery : FeedQuery
    {
        public ContactsQuery(string baseUri)
            : base(baseUri)
        {
        }

        /// <summary>Only the contacts that are members of the group with this Id.</summary>
        public string Group { get; set; }

        /// <summary>The contacts feed of the account; "default" is the signed-in one.</summary>
        public static string CreateContactsUri(string user)
        {
            return GDataStore.ContactsFeed(user);
        }
    }

    public class ContactsService : Service
    {
        internal ContactsService(RequestSettings settings)
            : base(settings)
        {
        }
    }
}
