using System;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// One telephone number of a contact.
    /// </summary>
    [Serializable]
    public class TelNumbers
    {
        /// <summary>
        /// Number kinds. Each provider has its own spellings; spellings of one meaning share one value,
        /// except spellings that are separate cases of one switch (those keep their own value).
        /// Outlook's names are the base; the mapping follows the providers' conversions
        /// (e.g. Outlook writes CompanyMain as HADNSPHONE, Telex as HADNSTEL, Callback as QUICK;
        /// the phone writes Radio as TEL_TYPE_HANDSET).
        /// </summary>
        public enum TEL_TYPE
        {
            OTHER = 0,
            Other = OTHER,
            TYPE_OTHER = OTHER,
            TEL_TYPE_OTHER = OTHER,

            MOBILE = 1,
            HomeMobile = MOBILE,
            TYPE_PHONE = MOBILE,

            CELL = 2,
            Mobile = CELL,
            MOBILE_PHONE = CELL, // the address book's only mobile number is the phone's cell number
            TYPE_CELL = CELL,
            TEL_TYPE_CELL = CELL,

            HOME = 3,
            Home1 = HOME,
            HOME_PHONE = HOME,
            TYPE_HOME = HOME,
            TEL_TYPE_HOME = HOME,

            HOME_1 = 4,
            HomeVoice1 = HOME_1,
            PERS_PHONE = HOME_1,

            HOME_2 = 5,
            HomeVoice2 = HOME_2,
            TEL_TYPE_HOME2 = HOME_2,

            OFFICE = 6,
            WORK = OFFICE,
            WorkVoice1 = OFFICE,
            WORK_PHONE = OFFICE,
            TYPE_OFFICE = OFFICE,
            TEL_TYPE_WORK = OFFICE,

            OFFICE_2 = 7,
            WorkVoice2 = OFFICE_2,
            TEL_TYPE_WORK2 = OFFICE_2,

            OFFICE_FAX = 8,
            WorkFAX = OFFICE_FAX,
            WORK_FAX = OFFICE_FAX,
            FAX_WORK = OFFICE_FAX,
            TYPE_WORK_FAX = OFFICE_FAX,
            TEL_TYPE_FAX_WORK = OFFICE_FAX,

            HOME_FAX = 9,
            HomeFAX = HOME_FAX,
            FAX_HOME = HOME_FAX,
            TYPE_HOME_FAX = HOME_FAX,
            TEL_TYPE_FAX_HOME = HOME_FAX,

            OTHER_FAX = 10,
            OtherFAX = OTHER_FAX,
            FAX = OTHER_FAX,
            TYPE_FAX = OTHER_FAX,

            CAR = 11,
            CarPhone = CAR,
            CAR_PHONE = CAR,
            TYPE_CAR = CAR,
            TEL_TYPE_CAR = CAR,

            ISDN = 12,
            TYPE_ISDN = ISDN,
            TEL_TYPE_ISDN = ISDN,

            RADIO = 13,
            Radio = RADIO,
            TEL_TYPE_HANDSET = RADIO,

            PAGER = 14,
            Pager = PAGER,
            TYPE_PAGER = PAGER,

            LEVELPLUSUP = 15,

            QUICK = 16,
            Callback = QUICK,

            HADNSTEL = 17,
            Telex = HADNSTEL,

            TTY_TTD = 18,
            TTY_TDD = TTY_TTD,

            HADNSPHONE = 19,
            CompanyMain = HADNSPHONE,
            COMPANY_MAIN = HADNSPHONE,

            // Kinds that only some providers know
            Main = 20,
            TYPE_MAIN = Main,
            Assistant = 21,
            galaxy = 22,
            VoIP = 23,
            WorkMobile = 24,
            WORK_MOBILE = WorkMobile,
            WorkPager = 25,
            WORK_PAGER = WorkPager,
            HOME_MOBILE = 26,
            IPHONE = 27,
            TELEPHONE = 28,
            Custom = 29,
            TYPE_CUSTOM = Custom,
        }

        public TEL_TYPE Type;
        public string TypeString = string.Empty;
        public string Value = string.Empty;

        /// <summary>
        /// Speed-dial number; -1 means none.
        /// </summary>
        public int TelShortCut = -1;
    }
}
