// Stand-in for the Windows Address Book COM object (NKTWABLib), written for this project: one contact,
// an element <contact id=".." modified=".."> of the address book file whose child elements are its
// properties (see NKTWAB.cs).
using System;
using System.Xml;

namespace NKTWABLib
{
    /// <summary>
    /// A contact of the address book. Properties are read from and written to its element; Save stores it.
    /// </summary>
    public class Contact
    {
        private readonly NKTWAB _wab;
        private readonly XmlElement _folder;
        private readonly XmlElement _element;

        internal Contact(NKTWAB wab, XmlElement folder, XmlElement element)
        {
            _wab = wab;
            _folder = folder;
            _element = element;
        }

        /// <summary>The contact's id; "" until its first Save.</summary>
        public string EntryID
        {
            get { return _element.GetAttribute("id"); }
        }

        /// <summary>The time of the last Save (UTC).</summary>
        public DateTime LastModificationTime
        {
            get
            {
                string modified = _element.GetAttribute("modified");
                return modified.Length == 0 ? DateTime.MinValue : XmlConvert.ToDateTime(modified, XmlDateTimeSerializationMode.Utc);
            }
        }

        /// <summary>The first of the e-mail addresses.</summary>
        public string DefaultEmailAddress
        {
            get { return Email1Address.Length > 0 ? Email1Address : Email2Address.Length > 0 ? Email2Address : Email3Address; }
        }

        public string FirstName { get { return Get("FirstName"); } set { Set("FirstName", value); } }
        public string LastName { get { return Get("LastName"); } set { Set("LastName", value); } }
        public string MiddleName { get { return Get("MiddleName"); } set { Set("MiddleName", value); } }
        public string DisplayName { get { return Get("DisplayName"); } set { Set("DisplayName", value); } }
        public string Title { get { return Get("Title"); } set { Set("Title", value); } }
        public string Comment { get { return Get("Comment"); } set { Set("Comment", value); } }
        public string CompanyName { get { return Get("CompanyName"); } set { Set("CompanyName", value); } }
        public string BusinessDepartment { get { return Get("BusinessDepartment"); } set { Set("BusinessDepartment", value); } }
        public string JobTitle { get { return Get("JobTitle"); } set { Set("JobTitle", value); } }
        public string HomeTelephoneNumber { get { return Get("HomeTelephoneNumber"); } set { Set("HomeTelephoneNumber", value); } }
        public string HomeFaxNumber { get { return Get("HomeFaxNumber"); } set { Set("HomeFaxNumber", value); } }
        public string MobileTelephoneNumber { get { return Get("MobileTelephoneNumber"); } set { Set("MobileTelephoneNumber", value); } }
        public string BusinessTelephoneNumber { get { return Get("BusinessTelephoneNumber"); } set { Set("BusinessTelephoneNumber", value); } }
        public string BusinessFaxNumber { get { return Get("BusinessFaxNumber"); } set { Set("BusinessFaxNumber", value); } }
        public string PagerTelephoneNumber { get { return Get("PagerTelephoneNumber"); } set { Set("PagerTelephoneNumber", value); } }
        public string HomeAddressStreet { get { return Get("HomeAddressStreet"); } set { Set("HomeAddressStreet", value); } }
        public string HomeAddressCity { get { return Get("HomeAddressCity"); } set { Set("HomeAddressCity", value); } }
        public string HomeAddressState { get { return Get("HomeAddressState"); } set { Set("HomeAddressState", value); } }
        public string HomeAddressPostalCode { get { return Get("HomeAddressPostalCode"); } set { Set("HomeAddressPostalCode", value); } }
        public string HomeAddressCountry { get { return Get("HomeAddressCountry"); } set { Set("HomeAddressCountry", value); } }
        public string BusinessAddressStreet { get { return Get("BusinessAddressStreet"); } set { Set("BusinessAddressStreet", value); } }
        public string BusinessAddressCity { get { return Get("BusinessAddressCity"); } set { Set("BusinessAddressCity", value); } }
        public string BusinessAddressState { get { return Get("BusinessAddressState"); } set { Set("BusinessAddressState", value); } }
        public string BusinessAddressPostalCode { get { return Get("BusinessAddressPostalCode"); } set { Set("BusinessAddressPostalCode", value); } }
        public string BusinessAddressCountry { get { return Get("BusinessAddressCountry"); } set { Set("BusinessAddressCountry", value); } }
        public string PersonalHomePage { get { return Get("PersonalHomePage"); } set { Set("PersonalHomePage", value); } }
        public string BusinessHomePage { get { return Get("BusinessHomePage"); } set { Set("BusinessHomePage", value); } }
        public string Email1Address { get { return Get("Email1Address"); } set { Set("Email1Address", value); } }
        public string Email2Address { get { return Get("Email2Address"); } set { Set("Email2Address", value); } }
        public string Email3Address { get { return Get("Email3Address"); } set { Set("Email3Address", value); } }

        /// <summary>Stores the contact in its folder (giving it an EntryID the first time) and stamps the time.</summary>
        public void Save()
        {
            if (EntryID.Length == 0)
            {
                _element.SetAttribute("id", NKTWAB.NewEntryId());
            }
            if (_element.ParentNode == null)
            {
                _folder.AppendChild(_element);
            }
            DateTime now = DateTime.UtcNow;
            _element.SetAttribute("modified", XmlConvert.ToString(now > LastModificationTime ? now : LastModificationTime.AddTicks(1), XmlDateTimeSerializationMode.Utc));
            _wab.Save();
        }

        /// <summary>Removes the contact from the address book.</summary>
        public void Delete()
        {
            if (_element.ParentNode != null)
            {
                _element.ParentNode.RemoveChild(_element);
                _wab.Save();
            }
        }

        private string Get(string name)
        {
            XmlElement property = _element[name];
            return property == null ? "" : property.InnerText;
        }

        private void Set(string name, string value)
        {
            XmlElement property = _element[name];
            if (string.IsNullOrEmpty(value))
            {
                if (property != null)
                {
                    _element.RemoveChild(property);
                }
                return;
            }
            if (property == null)
            {
                property = (XmlElement)_element.AppendChild(_element.OwnerDocument.CreateElement(name));
            }
            property.InnerText = value;
        }
    }
}
