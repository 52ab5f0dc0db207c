/*
 * Defines the shared base of the typed contact entries: a TYPE value plus free text in TypeString.
 * Enum aliases give several provider spellings of one meaning the same number, so any two
 * spellings compare equal. Because aliases share a value, ToString on such a value may print any
 * of its names, so code should compare values, not printed names.
 */
using System;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// Base of the typed entries of a contact (e-mail, URL, messenger, memo, relation, address, company, event day).
    /// The providers spell the types differently; spellings of one meaning share one value.
    /// </summary>
    [Serializable]
    public class CommonTypeElement
    {
        /// <summary>
        /// Numbers are grouped: 0 to 11 for general kinds, 20s for messengers and 40s for
        /// relations. Stored or serialized values depend on these numbers staying fixed.
        /// </summary>
        public enum TYPE
        {
            NONE = 0,

            /// <summary>
            /// A new spelling of an existing meaning must be an alias of the base value, not a new
            /// number, or the two spellings stop matching.
            /// </summary>
            HOME = 1,
            Home = HOME,
            TYPE_HOME = HOME,
            COMMONTYPEELEMENT_TYPE_HOME = HOME,

            WORK = 2,
            Work = WORK,
            BUSINESS = WORK,
            TYPE_WORK = WORK,
            COMMONTYPEELEMENT_TYPE_WORK = WORK,

            OTHER = 3,
            Other = OTHER,
            TYPE_OTHER = OTHER,
            COMMONTYPEELEMENT_TYPE_OTHER = OTHER,

            CUSTOM = 4,
            Custom = CUSTOM,
            TYPE_CUSTOM = CUSTOM,

            HOME1 = 5,
            WORK1 = 6,
            HomeEmpty = 7,
            WorkEmpty = 8,
            Mobile = 9,
            BLOG = 10,
            PROFILE = 11,

            // Messengers
            GtalkName = 20,
            Googletalk = GtalkName,
            AIM = 21,
            YMSG = 22,
            Yahoo = YMSG,
            SKYPE = 23,
            Skype = SKYPE,
            QQ = 24,
            Aliwangwang = QQ,
            MSN = 25,
            MsnIm = MSN,
            ICQ = 26,
            Icq = ICQ,
            JABBER = 27,
            Jabber = JABBER,

            // Relations
            SPOUSE = 40,
            CHILD = 41,
            MOTHER = 42,
            FATHER = 43,
            PARENT = 44,
            BROTHER = 45,
            SISTER = 46,
            FRIEND = 47,
            MANAGER = 48,
            ASSISTANT = 49,
            PARTNER = 50,
            DOMESTICPARTNER = 51,
            REFFEREDBY = 52,
            RELATIVE = 53,
        }

        public TYPE Type;
        public string TypeString = string.Empty;
    }
}
