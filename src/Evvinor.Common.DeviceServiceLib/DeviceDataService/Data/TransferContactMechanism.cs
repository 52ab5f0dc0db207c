/*
 * Carries one contact change. The constructor puts the contact into the base ItemData and stores
 * three text keys beside it. The typed properties read and write the base slots, so either view
 * sees the same object.
 */
using System;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// A contact change with its duplicate-matching keys. Contact and OldContact are typed views of ItemData and OldItemData.
    /// </summary>
    [Serializable]
    public class TransferContactMechanism : TransferMechanism
    {
        public TransferContactMechanism(PhonebookItem contact, string uri, string mobileNumberUri, string emailAddressUri)
        {
            ItemData = contact;
            Uri = uri;
            MobileNumberUri = mobileNumberUri;
            EmailAddressUri = emailAddressUri;
        }

        public PhonebookItem Contact
        {
            // The as cast gives null, not an exception, when ItemData holds something other than a
            // PhonebookItem, so callers must check for null.
            get { return ItemData as PhonebookItem; }
            set { ItemData = value; }
        }

        public PhonebookItem OldContact
        {
            get { return OldItemData as PhonebookItem; }
            set { OldItemData = value; }
        }

        public string Uri { get; set; }
        public string MobileNumberUri { get; set; }
        public string EmailAddressUri { get; set; }
    }
}
