/*
 * Flattens a PhonebookItem into one string field per Outlook contact property name, so two
 * contacts can be compared or merged field by field. GetDataDictionary builds that dictionary from
 * the item's own fields, its first company and messenger entry, typed phone numbers, first three
 * e-mails, three typed addresses, two web pages and two dates, using the TelKeys and AddressKeys
 * tables; a missing part becomes an empty string. The diff and merge methods pass such
 * dictionaries to SyncHelper unchanged. GetAddressesInfo works the other way, finding or creating
 * an address of one type on the item.
 */
using System;
using System.Collections.Generic;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// Field-by-field comparison of contacts for merge and first-sync duplicate checks.
    /// GetDataDictionary gives every contact the same keys in the same order (the diff and merge walk two
    /// dictionaries side by side); the keys are the Outlook property names that the providers' *FromDiffDic read.
    /// </summary>
    public static class PhonebookSyncHelper
    {
        /// <summary>
        /// Within one key the array order does not matter: Find returns the first number in TelNum,
        /// in list order, whose type is in the array and whose value is non-empty. No type appears
        /// under two keys, so one number fills at most one key.
        /// </summary>
        private static readonly KeyValuePair<string, TelNumbers.TEL_TYPE[]>[] TelKeys =
        {
            Tel("MobileTelephoneNumber", TelNumbers.TEL_TYPE.MOBILE, TelNumbers.TEL_TYPE.CELL),
            Tel("HomeTelephoneNumber", TelNumbers.TEL_TYPE.HOME, TelNumbers.TEL_TYPE.HOME_1),
            Tel("Home2TelephoneNumber", TelNumbers.TEL_TYPE.HOME_2),
            Tel("BusinessTelephoneNumber", TelNumbers.TEL_TYPE.OFFICE),
            Tel("Business2TelephoneNumber", TelNumbers.TEL_TYPE.OFFICE_2),
            Tel("HomeFaxNumber", TelNumbers.TEL_TYPE.HOME_FAX),
            Tel("BusinessFaxNumber", TelNumbers.TEL_TYPE.OFFICE_FAX),
            Tel("CarTelephoneNumber", TelNumbers.TEL_TYPE.CAR),
            Tel("ISDNNumber", TelNumbers.TEL_TYPE.ISDN),
            Tel("RadioTelephoneNumber", TelNumbers.TEL_TYPE.RADIO),
            Tel("OtherTelephoneNumber", TelNumbers.TEL_TYPE.OTHER),
        };

        /// <summary>
        /// Each prefix expands to six keys in GetDataDictionary, such as HomeAddressCity.
        /// </summary>
        private static readonly KeyValuePair<string, CommonTypeElement.TYPE>[] AddressKeys =
        {
            new KeyValuePair<string, CommonTypeElement.TYPE>("HomeAddress", CommonTypeElement.TYPE.HOME),
            new KeyValuePair<string, CommonTypeElement.TYPE>("BusinessAddress", CommonTypeElement.TYPE.WORK),
            new KeyValuePair<string, CommonTypeElement.TYPE>("OtherAddress", CommonTypeElement.TYPE.OTHER),
        };

        /// <summary>
        /// Gives the same 55 keys whatever the item holds, because a missing part still adds its
        /// key. The item's lists are read without null checks and must exist, and values copied
        /// straight from item properties may be null.
        /// </summary>
        public static Dictionary<string, string> GetDataDictionary(PhonebookItem item)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // Only the first company counts. Each of its fields replaces the item's own JobTitle,
            // Department or CompanyName only when non-empty: a company with Name X and an empty
            // Position gives CompanyName X and the item's JobTitle.
            Organization company = item.CompanyList.Count > 0 ? item.CompanyList[0] : null;

            dic.Add("FirstName", item.FirstName);
            dic.Add("LastName", item.LastName);
            dic.Add("MiddleName", item.MiddleName);
            dic.Add("Suffix", item.SuffixName);
            dic.Add("Title", item.TitleName);
            dic.Add("NickName", item.NickName);
            dic.Add("JobTitle", company != null && !string.IsNullOrEmpty(company.Position) ? company.Position : item.JobTitle);
            dic.Add("Department", company != null && !string.IsNullOrEmpty(company.Department) ? company.Department : item.Department);
            dic.Add("CompanyName", company != null && !string.IsNullOrEmpty(company.Name) ? company.Name : item.CompanyName);
            dic.Add("Memo", item.Memo);
            dic.Add("ManagerName", item.Manager);
            dic.Add("GovernmentIDNumber", item.GovermentID);
            dic.Add("CustomerID", item.CustomerID);
            dic.Add("OfficeLocation", item.OfficeLocation);
            dic.Add("Hobby", item.Hobby);
            dic.Add("Spouse", item.Spouse);
            dic.Add("Account", item.Account);
            dic.Add("AssistantName", item.AssistantName);
            dic.Add("IMAddress", item.Messenger.Count > 0 ? item.Messenger[0].Value : string.Empty);

            foreach (KeyValuePair<string, TelNumbers.TEL_TYPE[]> tel in TelKeys)
            {
                TelNumbers found = item.TelNum.Find(t => Array.IndexOf(tel.Value, t.Type) >= 0 && !string.IsNullOrEmpty(t.Value));
                dic.Add(tel.Key, found != null ? found.Value : string.Empty);
            }

            // There are exactly three e-mail keys, so a fourth address is ignored. With one
            // address, Email1Address is set and Email2Address and Email3Address are empty.
            for (int i = 0; i < 3; i++)
            {
                dic.Add("Email" + (i + 1) + "Address", item.Email.Count > i ? item.Email[i].Value : string.Empty);
            }

            foreach (KeyValuePair<string, CommonTypeElement.TYPE> adr in AddressKeys)
            {
                // Only the first address of each type is used. City comes from AddrLocality and
                // State from AddrRegion.
                Addresses a = item.Address.Find(x => x.Type == adr.Value);
                dic.Add(adr.Key + "Street", a != null ? a.AddrStreet : string.Empty);
                dic.Add(adr.Key + "City", a != null ? a.AddrLocality : string.Empty);
                dic.Add(adr.Key + "Country", a != null ? a.AddrCountry : string.Empty);
                dic.Add(adr.Key + "PostalCode", a != null ? a.AddrPostalCode : string.Empty);
                dic.Add(adr.Key + "PostOfficeBox", a != null ? a.AddrPobox : string.Empty);
                dic.Add(adr.Key + "State", a != null ? a.AddrRegion : string.Empty);
            }

            // Any URL not typed WORK counts as personal. With several of either kind, the first in
            // list order wins.
            NormalData home = item.Url.Find(u => u.Type != CommonTypeElement.TYPE.WORK);
            NormalData work = item.Url.Find(u => u.Type == CommonTypeElement.TYPE.WORK);
            dic.Add("PersonalHomePage", home != null ? home.Value : string.Empty);
            dic.Add("BusinessHomePage", work != null ? work.Value : string.Empty);

            dic.Add("Anniversary", DateString(item.Anniversary));
            dic.Add("Birthday", DateString(item.Birthday));
            return dic;
        }

        public static Dictionary<string, string> GetMergeItemSource2Target(Dictionary<string, string> dataSource, Dictionary<string, string> dataTarget)
        {
            return SyncHelper.GetMergeItemSource2Target(dataSource, dataTarget);
        }

        public static Dictionary<string, string> GetDataDiff(Dictionary<string, string> oldData, Dictionary<string, string> newData)
        {
            return SyncHelper.GetDataDiff(oldData, newData);
        }

        /// <summary>
        /// The contact's address of the given type; a new empty one is added when it has none.
        /// </summary>
        public static Addresses GetAddressesInfo(PhonebookItem item, CommonTypeElement.TYPE type)
        {
            // Adding the new address changes the item itself, so a later GetDataDictionary finds
            // an address of this type.
            Addresses address = item.Address.Find(a => a.Type == type);
            if (address == null)
            {
                address = new Addresses();
                address.Type = type;
                item.Address.Add(address);
            }
            return address;
        }

        private static KeyValuePair<string, TelNumbers.TEL_TYPE[]> Tel(string key, params TelNumbers.TEL_TYPE[] types)
        {
            return new KeyValuePair<string, TelNumbers.TEL_TYPE[]>(key, types);
        }

        private static string DateString(DateTime dt)
        {
            // DateTime.MinValue and any date in year 4501 or later count as unset and give "".
            // Other dates lose their time of day, so 5 March 2020 at 14:00 gives 2020-03-05.
            return dt == DateTime.MinValue || dt.Year >= 4501 ? string.Empty : dt.ToString("yyyy-MM-dd");
        }
    }
}
