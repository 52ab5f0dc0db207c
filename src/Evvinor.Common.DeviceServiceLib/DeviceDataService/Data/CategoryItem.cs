using System;
using System.Text;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// Maps Outlook category names to the phone's schedule category (ScheduleEnumType, kept as a number in
    /// CalendarItem.Type) and back. A category's name is the enum name after "SCHEDULE_" ("Business",
    /// "Holiday", ...), compared without regard to case, blanks and punctuation. SCHEDULE_SCHEDULE is the
    /// phone's plain category: it stands for an Outlook item without a category.
    /// </summary>
    public static class CategoryItem
    {
        private const string Prefix = "SCHEDULE_";

        /// <summary>
        /// The phone category of the first Outlook category (in "A, B" or "A; B") that names one;
        /// SCHEDULE_SCHEDULE when none does.
        /// </summary>
        public static ScheduleEnumType GetCategoryIndex(string outlookCategories)
        {
            if (string.IsNullOrEmpty(outlookCategories))
            {
                return ScheduleEnumType.SCHEDULE_SCHEDULE;
            }

            foreach (string category in outlookCategories.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string key = Normalize(category);
                if (key.Length == 0)
                {
                    continue;
                }

                if (key == "BUSINESSTRIP")
                {
                    return ScheduleEnumType.SCHEDULE_BUSSINESSTRIP; // the enum spells it BUSSINESSTRIP
                }

                foreach (ScheduleEnumType type in Enum.GetValues(typeof(ScheduleEnumType)))
                {
                    if (NameOf(type) == key)
                    {
                        return type;
                    }
                }
            }

            return ScheduleEnumType.SCHEDULE_SCHEDULE;
        }

        /// <summary>The Outlook category of a phone category: "Business" for SCHEDULE_BUSINESS; "" for SCHEDULE_SCHEDULE.</summary>
        public static string GetCategoryString(ScheduleEnumType type)
        {
            if (type == ScheduleEnumType.SCHEDULE_SCHEDULE || !Enum.IsDefined(typeof(ScheduleEnumType), type))
            {
                return string.Empty;
            }

            string name = NameOf(type);
            return name.Substring(0, 1) + name.Substring(1).ToLowerInvariant();
        }

        /// <summary>"SCHEDULE_BUSINESS" gives "BUSINESS".</summary>
        private static string NameOf(ScheduleEnumType type)
        {
            string name = type.ToString();
            return name.StartsWith(Prefix, StringComparison.Ordinal) ? name.Substring(Prefix.Length) : name;
        }

        /// <summary>Upper-case letters and digits only: "Business Trip" gives "BUSINESSTRIP".</summary>
        private static string Normalize(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(char.ToUpperInvariant(c));
                }
            }

            return sb.ToString();
        }
    }
}
