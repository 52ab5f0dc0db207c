/*
 * Turns one PHONEBOOK row, fed to SetFields one column at a time, into a PhonebookItem. SetFields
 * upper-cases the column name and tries to split off a trailing _number. A split name goes to
 * SetNumberedField, which uses Slot to find or create the list entry at that index and sets one
 * field of it; any other name goes to a switch over the scalar properties. Type columns are read
 * by ParseEnum with a default for each list, dates by ParseDate and short codes by ParseShort, so
 * a value those helpers cannot parse becomes a default rather than an exception. Each call touches
 * only the field its column names, so columns may come in any order, and for a repeated column the
 * last call wins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService
{
    /// <summary>
    /// Reads the columns of a PHONEBOOK row (mirror database or MemDB record) into a PhonebookItem; the
    /// counterpart of PhonebookDBHandler. Numbered columns (TEL_NUM_0, EMAIL_ADDR_1, ADDR_STREET_0, ...) fill
    /// the entry of that index in the item's list. Type columns hold an enum name or number.
    /// </summary>
    public static class PhonebookParseHelper
    {
        /// <summary>The label of a custom type string: "xxx" of "Custom(xxx)"; any other string as it is ("" for null).</summary>
        public static string GetCustomTypeName(string typeString)
        {
            // Null and "" both give "", so callers can use the result without a null check.
            if (string.IsNullOrEmpty(typeString))
            {
                return string.Empty;
            }
            // The prefix is matched ignoring case, so "custom(Home)" counts too; the string must
            // have both the prefix and the closing parenthesis.
            if (typeString.StartsWith("Custom(", StringComparison.OrdinalIgnoreCase) && typeString.EndsWith(")"))
            {
                // Drops the 7 characters of "Custom(" and the final ")": "Custom(Work)" has length
                // 12, so Substring(7, 4) gives "Work", and "Custom()" gives "".
                return typeString.Substring(7, typeString.Length - 8);
            }
            return typeString;
        }

        /// <summary>Sets the item's property for one column; columns it does not know are ignored.</summary>
        public static void SetFields(PhonebookItem item, string column, string value)
        {
            // A null value is skipped and leaves the property untouched, while an empty string is
            // stored like any other value.
            if (item == null || string.IsNullOrEmpty(column) || value == null)
            {
                return;
            }

            // Upper-casing with the invariant culture makes column matching case-insensitive for
            // both the numbered prefixes and the plain names.
            string name = column.ToUpperInvariant();
            int index;
            // Numbered names are tried first; when SetNumberedField does not know the prefix and
            // returns false, the full name falls through to the switch, where it matches no case
            // and is ignored.
            string prefix = SplitIndex(name, out index);
            if (prefix != null && SetNumberedField(item, prefix, index, value))
            {
                return;
            }

            switch (name)
            {
                case "ID":
                    int id;
                    // A non-numeric ID leaves RecordID as it was instead of resetting it.
                    if (int.TryParse(value, out id))
                    {
                        item.RecordID = id;
                    }
                    break;
                case "FIRST_NAME": item.FirstName = value; break;
                case "LAST_NAME": item.LastName = value; break;
                case "MIDDLE_NAME": item.MiddleName = value; break;
                case "TITLE": item.TitleName = value; break;
                case "SUFFIX": item.SuffixName = value; break;
                case "NICKNAME": item.NickName = value; break;
                case "DISPLAY_NAME":
                    // kept only when it is not the name made of the name parts, so that it follows them when they change
                    item.DisplayName = string.Empty;
                    if (item.DisplayName != value)
                    {
                        item.DisplayName = value;
                    }
                    break;
                case "JOBTITLE": item.JobTitle = value; break;
                // A date that cannot be read becomes DateTime.MinValue, and a type code that
                // cannot be read becomes 0 on the next lines.
                case "BIRTHDAY": item.Birthday = ParseDate(value); break;
                case "BIRTHDAY_TYPE": item.BirthdayType = ParseShort(value); break;
                case "ANNIVERSARY_TYPE": item.AnniversaryType = ParseShort(value); break;
                // Both columns feed the same property; when a row carries both, the one set last
                // wins.
                case "LAST_REVISION":
                case "LAST_MODIFIED":
                    item.LastModificationTime = ParseDate(value);
                    break;
                case "SYNCACCOUNT": item.SyncAccountName = value; break;
                case "TWOPHONE_MODE": item.TwophoneMode = value; break;
                case "PHOTO_TYPE": item.Photo_Type = value; break;
                case "THUMBNAIL_PATH": item.ThumbNailPath = value; break;
            }
        }

        /// <summary>
        /// Returns true for every numbered prefix it knows, even when it drops the index, so
        /// SetFields stops there; false sends the name on to the plain-name switch.
        /// </summary>
        private static bool SetNumberedField(PhonebookItem item, string prefix, int index, string value)
        {
            switch (prefix)
            {
                case "TEL_TYPE_":
                    // Type columns fall back to a default for each list (OTHER for phone numbers,
                    // NONE for email, URL and address) when the text is neither an enum name nor a
                    // number.
                    Slot(item.TelNum, index).Type = ParseEnum(value, TelNumbers.TEL_TYPE.OTHER);
                    return true;
                case "TEL_NUM_":
                    Slot(item.TelNum, index).Value = value;
                    return true;
                case "EMAIL_TYPE_":
                    Slot(item.Email, index).Type = ParseEnum(value, CommonTypeElement.TYPE.NONE);
                    return true;
                case "EMAIL_ADDR_":
                    Slot(item.Email, index).Value = value;
                    return true;
                case "URL_TYPE_":
                    Slot(item.Url, index).Type = ParseEnum(value, CommonTypeElement.TYPE.NONE);
                    return true;
                case "URL_ADDR_":
                    Slot(item.Url, index).Value = value;
                    return true;
                case "ADDR_TYPE_":
                    Slot(item.Address, index).Type = ParseEnum(value, CommonTypeElement.TYPE.NONE);
                    return true;
                case "ADDR_DOMESTIC_":
                    Slot(item.Address, index).DomesticType = ParseEnum(value, Addresses.DOMESTIC_TYPE.DOMESTIC);
                    return true;
                case "ADDR_POBOX_":
                    Slot(item.Address, index).AddrPobox = value;
                    return true;
                case "ADDR_STREET_":
                    Slot(item.Address, index).AddrStreet = value;
                    return true;
                case "ADDR_LOCALITY_":
                    Slot(item.Address, index).AddrLocality = value;
                    return true;
                case "ADDR_REGION_":
                    Slot(item.Address, index).AddrRegion = value;
                    return true;
                case "ADDR_POSTALCODE_":
                    Slot(item.Address, index).AddrPostalCode = value;
                    return true;
                case "ADDR_COUNTRY_":
                    Slot(item.Address, index).AddrCountry = value;
                    return true;
                case "COMPANY_NAME_":
                    // Only index 0 is kept for company, department, position, notes and
                    // anniversary, filling both the flat property and the first list entry; higher
                    // indexes are consumed but dropped.
                    if (index == 0)
                    {
                        item.CompanyName = value;
                        Slot(item.CompanyList, index).Name = value;
                    }
                    return true;
                case "DEPARTMENT_":
                    if (index == 0)
                    {
                        item.Department = value;
                        Slot(item.CompanyList, index).Department = value;
                    }
                    return true;
                case "COMPANY_POS_":
                    // the phone's position field; JOBTITLE holds the same text
                    if (index == 0)
                    {
                        item.JobTitle = value;
                        Slot(item.CompanyList, index).Position = value;
                    }
                    return true;
                case "NOTES_":
                    if (index == 0)
                    {
                        item.Memo = value;
                        Slot(item.MemoList, index).Value = value;
                    }
                    return true;
                case "ANNIVERSARY_DATE_":
                    if (index == 0)
                    {
                        item.Anniversary = ParseDate(value);
                    }
                    return true;
                default:
                    return false; // e.g. COMPANY_TYPE_0: nothing to keep
            }
        }

        /// <summary>"TEL_NUM_3" gives "TEL_NUM_" and 3; null when the name does not end in _number.</summary>
        private static string SplitIndex(string name, out int index)
        {
            // index is -1 whenever null is returned, so it is never used as a list position.
            index = -1;
            int underscore = name.LastIndexOf('_');
            // Rejects a name with no underscore (LastIndexOf gives -1), one with a leading
            // underscore such as "_3", and one with a trailing underscore such as "TEL_NUM_",
            // which has no digits after it.
            if (underscore <= 0 || underscore == name.Length - 1)
            {
                return null;
            }

            // NumberStyles.None allows digits only, so "NAME" in "FIRST_NAME" fails and that
            // column stays a plain name; a sign, a space or a value too big for int fails the same
            // way.
            if (!int.TryParse(name.Substring(underscore + 1), NumberStyles.None, CultureInfo.InvariantCulture, out index))
            {
                index = -1;
                return null;
            }

            // The prefix keeps its trailing underscore to match the case labels in
            // SetNumberedField.
            return name.Substring(0, underscore + 1);
        }

        /// <summary>The list's entry at index, adding empty entries up to it.</summary>
        private static T Slot<T>(List<T> list, int index) where T : new()
        {
            // Grows the list with new entries up to the index: with Count 1 and index 2, two
            // entries are added and Count becomes 3, so index n always leaves at least n + 1
            // entries.
            while (list.Count <= index)
            {
                list.Add(new T());
            }

            // An existing null entry is replaced as well, so the caller always gets an object to
            // set a field on.
            if (list[index] == null)
            {
                list[index] = new T();
            }

            return list[index];
        }

        private static T ParseEnum<T>(string value, T fallback) where T : struct
        {
            T result;
            // Trims the text and ignores case; Enum.TryParse also accepts a numeric string, so "2"
            // gives the value 2.
            return Enum.TryParse(value.Trim(), true, out result) ? result : fallback;
        }

        private static short ParseShort(string value)
        {
            short result;
            // Integer style allows a sign and surrounding spaces; any other text, and any value
            // outside -32768 to 32767, gives 0.
            return short.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : (short)0;
        }

        private static DateTime ParseDate(string value)
        {
            DateTime result;
            // The invariant culture is tried first so a fixed format reads the same on any
            // machine; the current culture is the second chance.
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)
                || DateTime.TryParse(value, out result))
            {
                return result;
            }

            // MinValue marks a date that neither culture could read.
            return DateTime.MinValue;
        }
    }
}
