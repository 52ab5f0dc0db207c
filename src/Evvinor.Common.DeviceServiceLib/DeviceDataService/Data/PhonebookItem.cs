/*
 * Holds one contact: strings that start as "", dates, and typed lists, each list created empty.
 * DisplayName returns an explicit name when one is set and otherwise builds one from FirstName and
 * LastName. The RemoveExcess methods first drop null or empty entries and then cut each list to a
 * fixed count. They keep the earliest entries, so list order decides which entries survive.
 * Because the class is written with BinaryFormatter, renaming or retyping a field changes how
 * stored data reads back.
 */
using System;
using System.Collections.Generic;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// One contact as every provider hands it on. Written with BinaryFormatter (metadata ItemOldData).
    /// </summary>
    [Serializable]
    public class PhonebookItem
    {
        /// <summary>
        /// This is the cap used by RemoveExcessTelNumbers. For example, 16 non-empty numbers become
        /// the first 14.
        /// </summary>
        private const int MaxTelNumbers = 14;
        /// <summary>
        /// This is the cap shared by e-mails, URLs, messengers, addresses and companies.
        /// </summary>
        private const int MaxEntries = 10;
        /// <summary>
        /// DisplayName returns this text when no name can be built. It is never stored in
        /// _displayName.
        /// </summary>
        private const string NoName = "<이름 없음>";

        public int RecordID;

        public string FirstName = string.Empty;
        public string LastName = string.Empty;
        public string MiddleName = string.Empty;
        public string SuffixName = string.Empty;
        public string TitleName = string.Empty;
        public string NickName = string.Empty;
        public string ReadingFirstName = string.Empty;
        public string ReadingLastName = string.Empty;
        public string ReadingMiddleName = string.Empty;
        public string FilterName = string.Empty;

        public string JobTitle = string.Empty;
        public string Department = string.Empty;
        public string CompanyName = string.Empty;
        public string OfficeLocation = string.Empty;
        public string Manager = string.Empty;
        public string AssistantName = string.Empty;
        public string AsisstantNumber = string.Empty;

        public string Spouse = string.Empty;
        public string Children = string.Empty;
        public string CustomerID = string.Empty;
        public string GovermentID = string.Empty;
        public string Account = string.Empty;
        public string Hobby = string.Empty;
        public string BloodType = string.Empty;
        public string Memo = string.Empty;

        public string Photo_Type = string.Empty;
        public string ThumbNailPath = string.Empty;

        public string SyncAccountName = string.Empty;
        public string TwophoneMode = string.Empty;

        public DateTime Birthday;
        public short BirthdayType;
        public DateTime Anniversary;
        public short AnniversaryType;
        public DateTime LastModificationTime;

        public List<TelNumbers> TelNum = new List<TelNumbers>();
        public List<NormalData> Email = new List<NormalData>();
        public List<NormalData> Url = new List<NormalData>();
        public List<NormalData> Messenger = new List<NormalData>();
        public List<NormalData> MemoList = new List<NormalData>();
        public List<NormalData> RelationList = new List<NormalData>();
        public List<Addresses> Address = new List<Addresses>();
        public List<Organization> CompanyList = new List<Organization>();
        public List<EventDay> Anniversarys = new List<EventDay>();
        public List<EventDay> EventList = new List<EventDay>();
        public List<PhoneBookGroupItem> Groups = new List<PhoneBookGroupItem>();

        /// <summary>
        /// A null or empty value makes DisplayName build the name again, so setting "" clears an
        /// explicit name.
        /// </summary>
        private string _displayName = string.Empty;

        /// <summary>
        /// The name shown for the contact: the one set, else the name parts
        /// (family name first when the name is Hangul), else "&lt;이름 없음&gt;" (no name).
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(_displayName))
                {
                    return _displayName;
                }

                string first = FirstName ?? string.Empty;
                string last = LastName ?? string.Empty;
                string name;
                // One Hangul character in either part is enough. The result is then the last name
                // followed by the first name, with no blank between them.
                if (IsHangul(first) || IsHangul(last))
                {
                    name = last + first;
                }
                else
                {
                    // Trim drops the blank when one part is empty: first "Ann" with last "" gives
                    // "Ann". Parts made only of blanks give "", and then the placeholder is
                    // returned.
                    name = (first + " " + last).Trim();
                }
                return name.Length > 0 ? name : NoName;
            }
            set
            {
                _displayName = value;
            }
        }

        public void RemoveExcessTelNumbers()
        {
            // Null or empty numbers are removed before the cap so they do not take up slots.
            // Afterwards no null entry remains for later code to dereference.
            TelNum.RemoveAll(t => t == null || string.IsNullOrEmpty(t.Value));
            Trim(TelNum, MaxTelNumbers);
        }

        public void RemoveExcessUrls()
        {
            RemoveExcess(Url);
        }

        public void RemoveExcessMessengers()
        {
            RemoveExcess(Messenger);
        }

        public void RemoveExcessEmails()
        {
            RemoveExcess(Email);
        }

        public void RemoveExcessAddresses()
        {
            // An address counts as empty when its ToString is "", which means all seven parts are
            // null or empty.
            Address.RemoveAll(a => a == null || a.ToString().Length == 0);
            Trim(Address, MaxEntries);
        }

        public void RemoveExcessCompanies()
        {
            // A company is kept when any one of name, department or position has text.
            CompanyList.RemoveAll(o => o == null
                || (string.IsNullOrEmpty(o.Name) && string.IsNullOrEmpty(o.Department) && string.IsNullOrEmpty(o.Position)));
            Trim(CompanyList, MaxEntries);
        }

        public override string ToString()
        {
            // A contact without a name therefore prints as the placeholder.
            return DisplayName;
        }

        private static void RemoveExcess(List<NormalData> list)
        {
            list.RemoveAll(d => d == null || string.IsNullOrEmpty(d.Value));
            Trim(list, MaxEntries);
        }

        /// <summary>
        /// Keeps the first max entries in list order. A list at or below max is left unchanged.
        /// </summary>
        private static void Trim<T>(List<T> list, int max)
        {
            if (list.Count > max)
            {
                list.RemoveRange(max, list.Count - max);
            }
        }

        /// <summary>
        /// Checks the Unicode Hangul syllables, Hangul Jamo and Hangul compatibility Jamo blocks.
        /// It returns true on the first match and false for "".
        /// </summary>
        private static bool IsHangul(string text)
        {
            foreach (char c in text)
            {
                if ((c >= '\uAC00' && c <= '\uD7A3') || (c >= '\u1100' && c <= '\u11FF') || (c >= '\u3130' && c <= '\u318F'))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
