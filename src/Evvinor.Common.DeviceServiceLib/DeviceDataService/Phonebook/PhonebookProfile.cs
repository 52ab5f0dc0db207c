using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Interface.Device;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Phonebook
{
    /// <summary>
    /// The phonebook part of the phone model's profile, as the contact providers see it.
    /// </summary>
    public class PhonebookProfile
    {
        private IDeviceProfile _phonebookProfile;
        private IDeviceProfile _deviceProfile;
        private IDeviceInfo _device;
        private SIMType _simType;

        public PhonebookProfile(IDeviceProfile phonebookProfile, object simProfile, SIMType simType, IDeviceProfile deviceProfile, IDeviceInfo device)
        {
            _phonebookProfile = phonebookProfile;
            _deviceProfile = deviceProfile;
            _device = device;
            _simType = simType;
        }

        /// <summary>
        /// The phone's name layout: "DOMESTIC" puts the last name first (Korean models).
        /// </summary>
        public string GuiTemplate
        {
            get
            {
                string template = _phonebookProfile == null ? null : _phonebookProfile.GetPropertyValue("Phonebook/GuiTemplate");
                return template ?? string.Empty;
            }
        }

        /// <summary>Bytes the phone keeps of the first name ("Phonebook/FirstNameMaxByte"); 0 when the profile does not say.</summary>
        public int FirstNameMaxByte { get { return IntProperty("Phonebook/FirstNameMaxByte"); } }

        /// <summary>Bytes the phone keeps of the last name ("Phonebook/LastNameMaxByte"); 0 when the phone has no such field.</summary>
        public int LastNameMaxByte { get { return IntProperty("Phonebook/LastNameMaxByte"); } }

        /// <summary>Bytes the phone keeps of the name suffix ("Phonebook/SuffixNameMaxByte"); 0 when the phone has no such field.</summary>
        public int SuffixNameMaxByte { get { return IntProperty("Phonebook/SuffixNameMaxByte"); } }

        /// <summary>Bytes the phone keeps of the name title ("Phonebook/TitleNameMaxByte"); 0 when the phone has no such field.</summary>
        public int TitleNameMaxByte { get { return IntProperty("Phonebook/TitleNameMaxByte"); } }

        /// <summary>Whether an address may keep its line breaks ("Phonebook/AddressExtendedAcceptReturn" = "true").</summary>
        public bool AddressExtendedAcceptReturn { get { return Property("Phonebook/AddressExtendedAcceptReturn") == "true"; } }

        /// <summary>Whether the phone keeps a contact photo ("Phonebook/SupportPhoto" = "true").</summary>
        public bool IsPhotoSupported { get { return Property("Phonebook/SupportPhoto") == "true"; } }

        private string Property(string path)
        {
            string value = _phonebookProfile == null ? null : _phonebookProfile.GetPropertyValue(path);
            return value == null ? string.Empty : value.Trim().ToLowerInvariant();
        }

        private int IntProperty(string path)
        {
            int value;
            return int.TryParse(Property(path), out value) ? value : 0;
        }

        /// <summary>
        /// The item cut to what the phone holds: each text the profile limits (company, department, job title,
        /// notes, address parts) is shortened to its maxLength. Fields the profile does not limit stay as they are.
        /// </summary>
        public PhonebookItem ConvertValidTargetItem(PhonebookItem item)
        {
            if (item == null)
            {
                return null;
            }

            int company = MaxLength(PROFILECATEGORY_PHONEBOOK.PHONEBOOK_JOB_COMPANY_MAXLIMIT);
            int department = MaxLength(PROFILECATEGORY_PHONEBOOK.PHONEBOOK_JOB_DEPARTMENT_MAXLIMIT);
            int title = MaxLength(PROFILECATEGORY_PHONEBOOK.PHONEBOOK_JOB_TITLE_MAXLIMIT);

            item.CompanyName = Cut(item.CompanyName, company);
            item.Department = Cut(item.Department, department);
            item.JobTitle = Cut(item.JobTitle, title);
            item.Memo = Cut(item.Memo, MaxLength(PROFILECATEGORY_PHONEBOOK.PHONEBOOK_MEMO_MAXLIMIT));

            foreach (Organization org in item.CompanyList)
            {
                org.Name = Cut(org.Name, company);
                org.Department = Cut(org.Department, department);
                org.Position = Cut(org.Position, title);
            }

            foreach (Addresses address in item.Address)
            {
                address.AddrExt = Cut(address.AddrExt, MaxLength(PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_EXTENDED_MAXLIMIT));
                address.AddrStreet = Cut(address.AddrStreet, MaxLength(PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_STREET_MAXLIMIT));
                address.AddrLocality = Cut(address.AddrLocality, MaxLength(PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_LOCALITY_MAXLIMIT));
                address.AddrRegion = Cut(address.AddrRegion, MaxLength(PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_REGION_MAXLIMIT));
                address.AddrPostalCode = Cut(address.AddrPostalCode, MaxLength(PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_POSTALCODE_MAXLIMIT));
                address.AddrCountry = Cut(address.AddrCountry, MaxLength(PROFILECATEGORY_PHONEBOOK.PHONEBOOK_ADDRESS_COUNTRY_MAXLIMIT));
            }

            return item;
        }

        private int MaxLength(PROFILECATEGORY_PHONEBOOK category)
        {
            DataFieldInfo info = _phonebookProfile == null ? null : _phonebookProfile.GetFieldInfo((int)category);
            return info == null ? 0 : info.maxLength;
        }

        private static string Cut(string text, int maxLength)
        {
            return maxLength > 0 && text != null && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }
}
