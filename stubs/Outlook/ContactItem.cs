// Stand-in for Microsoft Outlook's interop (Microsoft.Office.Interop.Outlook), written for this project.
// Contacts with their user properties and picture attachment, kept as <contact> elements in
// OutlookStore's XML file (EVVINOR_OUTLOOK_STORE or outlook-store.xml).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public class ContactItem : OutlookItemBase
    {
        private static readonly string[] AddressParts = { "Street", "City", "State", "PostalCode", "Country", "PostOfficeBox" };

        internal ContactItem()
        {
        }

        internal override string Kind
        {
            get { return "contact"; }
        }

        public string FirstName { get { return Get(); } set { Set(value); } }
        public string LastName { get { return Get(); } set { Set(value); } }
        public string MiddleName { get { return Get(); } set { Set(value); } }
        public string Suffix { get { return Get(); } set { Set(value); } }
        public string Title { get { return Get(); } set { Set(value); } }
        public string NickName { get { return Get(); } set { Set(value); } }
        public string FullName { get { return Get(); } set { Set(value); } }
        public string Subject { get { return Get(); } set { Set(value); } }

        public string MobileTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string HomeTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string Home2TelephoneNumber { get { return Get(); } set { Set(value); } }
        public string BusinessTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string Business2TelephoneNumber { get { return Get(); } set { Set(value); } }
        public string HomeFaxNumber { get { return Get(); } set { Set(value); } }
        public string BusinessFaxNumber { get { return Get(); } set { Set(value); } }
        public string OtherFaxNumber { get { return Get(); } set { Set(value); } }
        public string CarTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string ISDNNumber { get { return Get(); } set { Set(value); } }
        public string CompanyMainTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string RadioTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string PagerNumber { get { return Get(); } set { Set(value); } }
        public string CallbackTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string TelexNumber { get { return Get(); } set { Set(value); } }
        public string TTYTDDTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string OtherTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string AssistantTelephoneNumber { get { return Get(); } set { Set(value); } }

        public string PersonalHomePage { get { return Get(); } set { Set(value); } }
        public string BusinessHomePage { get { return Get(); } set { Set(value); } }
        public string IMAddress { get { return Get(); } set { Set(value); } }
        public string Email1Address { get { return Get(); } set { Set(value); } }
        public string Email1AddressType { get { return Get(); } set { Set(value); } }
        public string Email1DisplayName { get { return Get(); } set { Set(value); } }
        public string Email2Address { get { return Get(); } set { Set(value); } }
        public string Email2AddressType { get { return Get(); } set { Set(value); } }
        public string Email2DisplayName { get { return Get(); } set { Set(value); } }
        public string Email3Address { get { return Get(); } set { Set(value); } }
        public string Email3AddressType { get { return Get(); } set { Set(value); } }
        public string Email3DisplayName { get { return Get(); } set { Set(value); } }

        /// <summary>The parts joined by line breaks, or null. Setting "" clears every part.</summary>
        public string BusinessAddress { get { return Address("Business"); } set { SetAddress("Business", value); } }
        public string BusinessAddressStreet { get { return Get(); } set { Set(value); } }
        public string BusinessAddressCity { get { return Get(); } set { Set(value); } }
        public string BusinessAddressState { get { return Get(); } set { Set(value); } }
        public string BusinessAddressPostalCode { get { return Get(); } set { Set(value); } }
        public string BusinessAddressCountry { get { return Get(); } set { Set(value); } }
        public string BusinessAddressPostOfficeBox { get { return Get(); } set { Set(value); } }
        public string HomeAddress { get { return Address("Home"); } set { SetAddress("Home", value); } }
        public string HomeAddressStreet { get { return Get(); } set { Set(value); } }
        public string HomeAddressCity { get { return Get(); } set { Set(value); } }
        public string HomeAddressState { get { return Get(); } set { Set(value); } }
        public string HomeAddressPostalCode { get { return Get(); } set { Set(value); } }
        public string HomeAddressCountry { get { return Get(); } set { Set(value); } }
        public string HomeAddressPostOfficeBox { get { return Get(); } set { Set(value); } }
        public string OtherAddress { get { return Address("Other"); } set { SetAddress("Other", value); } }
        public string OtherAddressStreet { get { return Get(); } set { Set(value); } }
        public string OtherAddressCity { get { return Get(); } set { Set(value); } }
        public string OtherAddressState { get { return Get(); } set { Set(value); } }
        public string OtherAddressPostalCode { get { return Get(); } set { Set(value); } }
        public string OtherAddressCountry { get { return Get(); } set { Set(value); } }
        public string OtherAddressPostOfficeBox { get { return Get(); } set { Set(value); } }

        public string ManagerName { get { return Get(); } set { Set(value); } }
        public string CompanyName { get { return Get(); } set { Set(value); } }
        public string JobTitle { get { return Get(); } set { Set(value); } }
        public string Department { get { return Get(); } set { Set(value); } }
        public string OfficeLocation { get { return Get(); } set { Set(value); } }
        public string CustomerID { get { return Get(); } set { Set(value); } }
        public string Account { get { return Get(); } set { Set(value); } }
        public string Children { get { return Get(); } set { Set(value); } }
        public string Spouse { get { return Get(); } set { Set(value); } }
        public string AssistantName { get { return Get(); } set { Set(value); } }
        public string GovernmentIDNumber { get { return Get(); } set { Set(value); } }
        public string Hobby { get { return Get(); } set { Set(value); } }

        /// <summary>4501-01-01 when unset.</summary>
        public DateTime Anniversary { get { return GetDate(); } set { SetDate(value); } }
        public DateTime Birthday { get { return GetDate(); } set { SetDate(value); } }

        public UserProperties UserProperties
        {
            get { return UserProps; }
        }

        public Attachments Attachments
        {
            get { return Attachs; }
        }

        /// <summary>Keeps the file's bytes as the attachment "ContactPicture.jpg".</summary>
        public void AddPicture(string Path)
        {
            byte[] data = File.ReadAllBytes(Path);
            RemovePicture();
            Attachs.List.Add(new Attachment { FileName = Attachment.PictureName, Data = data });
        }

        public void RemovePicture()
        {
            Attachs.List.RemoveAll(a => a.FileName == Attachment.PictureName);
        }

        private string Address(string kind)
        {
            string[] parts = AddressParts.Select(p => Get(kind + "Address" + p)).Where(p => p != null).ToArray();
            return parts.Length == 0 ? null : string.Join("\r\n", parts);
        }

        private void SetAddress(string kind, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                foreach (string p in AddressParts)
                {
                    Set(null, kind + "Address" + p);
                }
            }
            else if (Address(kind) != value)
            {
                // Outlook splits a full address into street, city, state and the other parts; this
                // stub stores the whole text as the street and leaves the other parts as they
                // were.
                Set(value, kind + "AddressStreet");
            }
        }
    }

    public class UserProperties : IEnumerable
    {
        internal readonly List<UserProperty> List = new List<UserProperty>();

        internal UserProperties()
        {
        }

        public int Count
        {
            get { return List.Count; }
        }

        /// <summary>1-based position, or name.</summary>
        public UserProperty this[object Index]
        {
            get
            {
                if (Index is int)
                {
                    return List[(int)Index - 1];
                }
                UserProperty p = Find(Convert.ToString(Index), true);
                if (p == null)
                {
                    throw new ArgumentException("No user property " + Index);
                }
                return p;
            }
        }

        /// <summary>
        /// The Custom argument is ignored in this stub, while Outlook uses it to choose which
        /// properties are searched; here every property is matched by name, ignoring case.
        /// </summary>
        public UserProperty Find(string Name, object Custom)
        {
            return List.FirstOrDefault(p => string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// AddToFolderFields and DisplayFormat are ignored in this stub; in Outlook they add the
        /// property to the folder's fields and set how it is displayed.
        /// </summary>
        public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields, object DisplayFormat)
        {
            UserProperty p = Find(Name, true);
            if (p == null)
            {
                p = new UserProperty(this, Name, Type);
                List.Add(p);
            }
            return p;
        }

        public IEnumerator GetEnumerator()
        {
            return List.ToList().GetEnumerator();
        }
    }

    public class UserProperty
    {
        private readonly UserProperties _owner;
        private readonly OlUserPropertyType _type;

        internal UserProperty(UserProperties owner, string name, OlUserPropertyType type)
        {
            _owner = owner;
            _type = type;
            Name = name;
        }

        public string Name { get; private set; }

        public object Value { get; set; }

        public void Delete()
        {
            _owner.List.Remove(this);
        }

        internal XElement ToXml()
        {
            return new XElement("userProperty", new XAttribute("name", Name), new XAttribute("type", _type), Convert.ToString(Value, CultureInfo.InvariantCulture));
        }

        internal static UserProperty FromXml(UserProperties owner, XElement e)
        {
            var type = (OlUserPropertyType)Enum.Parse(typeof(OlUserPropertyType), (string)e.Attribute("type") ?? "olText", true);
            var p = new UserProperty(owner, (string)e.Attribute("name"), type);
            p.Value = type == OlUserPropertyType.olNumber ? (object)double.Parse(e.Value, CultureInfo.InvariantCulture) : e.Value;
            return p;
        }
    }

    /// <summary>
    /// Unlike Outlook's Attachments, this stub has no Add, Remove or indexer, so only AddPicture
    /// and RemovePicture change the list.
    /// </summary>
    public class Attachments : IEnumerable
    {
        internal readonly List<Attachment> List = new List<Attachment>();

        internal Attachments()
        {
        }

        public int Count
        {
            get { return List.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return List.ToList().GetEnumerator();
        }
    }

    /// <summary>Its bytes are kept in the store as base64, or as the path of a file.</summary>
    public class Attachment
    {
        internal const string PictureName = "ContactPicture.jpg";
        internal byte[] Data;
        internal string SourcePath;

        internal Attachment()
        {
        }

        public string FileName { get; internal set; }

        public void SaveAsFile(string Path)
        {
            File.WriteAllBytes(Path, Data ?? File.ReadAllBytes(SourcePath));
        }

        internal XElement ToXml()
        {
            var e = new XElement("attachment", new XAttribute("fileName", FileName));
            if (Data != null)
            {
                e.Value = Convert.ToBase64String(Data);
            }
            else
            {
                e.SetAttributeValue("path", SourcePath);
            }
            return e;
        }

        internal static Attachment FromXml(XElement e)
        {
            string text = e.Value.Trim();
            return new Attachment
            {
                FileName = (string)e.Attribute("fileName"),
                SourcePath = (string)e.Attribute("path"),
                Data = text.Length > 0 ? Convert.FromBase64String(text) : null,
            };
        }
    }
}
