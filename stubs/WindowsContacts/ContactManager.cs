// Stand-in for Windows Contacts (Microsoft.Communications.Contacts), written for this project.
// The store is a folder (ContactManager.RootFolder: the environment variable EVVINOR_CONTACTS_FOLDER, else
// "Contacts" in the user's home folder) holding one "<name>.contact" XML file per contact, in the layout of
// the real Windows Contacts files (see Contact.cs). Every commit rewrites the file, so its last-write time
// moves on; a person may add, edit or delete the files by hand.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Communications.Contacts
{
    /// <summary>
    /// The user's Windows Contacts store.
    /// </summary>
    public class ContactManager
    {
        private static string _rootFolder;

        /// <summary>The folder the contacts are kept in; read on every call, so it may be switched at any time.</summary>
        public static string RootFolder
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("EVVINOR_CONTACTS_FOLDER");
                if (_rootFolder != null)
                {
                    return _rootFolder;
                }
                return string.IsNullOrEmpty(env)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Contacts") : env;
            }
            set { _rootFolder = value; }
        }

        /// <summary>Every contact now in the store (its sub-folders included), read from the files.</summary>
        public IList<Contact> GetContactCollection()
        {
            List<Contact> contacts = new List<Contact>();
            if (!Directory.Exists(RootFolder))
            {
                return contacts;
            }
            string[] files = Directory.GetFiles(RootFolder, "*.contact", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                contacts.Add(Contact.Load(file));
            }
            return contacts;
        }

        /// <summary>A new contact with its own ContactID; it has no file until CommitChanges.</summary>
        public Contact CreateContact()
        {
            return new Contact();
        }

        /// <summary>Deletes the file of the contact whose Id is given.</summary>
        public bool Remove(string contactId)
        {
            foreach (Contact contact in GetContactCollection())
            {
                if (contact.Id == contactId)
                {
                    File.Delete(contact.Path);
                    return true;
                }
            }
            return false;
        }
    }
}
