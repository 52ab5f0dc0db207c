// Stand-in for the phone, written for this project: one category of the phone model's device profile
// (the suite reads it from the model's profile XML: <Data type value maxLength count charset category/>).
using System;
using System.Collections.Generic;
using Evvinor.Interface.Device;

namespace Evvinor.Common.DeviceServiceLib.DeviceManagement
{
    /// <summary>
    /// One device profile category ("Phonebook", "Calendar", "Memo", "Device"): its Data entries, keyed by
    /// numeric category and an optional sub-category (e.g. "Schedule"), and its properties by path
    /// (e.g. "Calendar/SupportRecurrenceException").
    /// </summary>
    public class PhoneProfile : IDeviceProfile
    {
        private sealed class Entry
        {
            public int Category;
            public string SubCategory;
            public DataFieldInfo Info;
        }

        private readonly List<Entry> _entries = new List<Entry>();
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public PhoneProfile(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>Adds or replaces an entry. subCategory null or "" makes it an entry for every sub-category.</summary>
        public PhoneProfile SetField(int category, string subCategory, DataFieldInfo info)
        {
            string sub = subCategory ?? string.Empty;
            _entries.RemoveAll(e => e.Category == category && string.Equals(e.SubCategory, sub, StringComparison.OrdinalIgnoreCase));
            if (info != null)
            {
                _entries.Add(new Entry { Category = category, SubCategory = sub, Info = info });
            }

            return this;
        }

        /// <summary>Adds or replaces an entry for every sub-category.</summary>
        public PhoneProfile SetField(int category, DataFieldInfo info)
        {
            return SetField(category, null, info);
        }

        /// <summary>Shorthand for an entry with the given attributes.</summary>
        public PhoneProfile SetField(int category, string subCategory, string value, int maxLength, int count, string charset, string dataType)
        {
            DataFieldInfo info = new DataFieldInfo();
            info.value = value ?? string.Empty;
            info.maxLength = maxLength;
            info.count = count;
            info.charset = charset ?? string.Empty;
            info.dataType = dataType ?? string.Empty;
            return SetField(category, subCategory, info);
        }

        public void RemoveField(int category)
        {
            _entries.RemoveAll(e => e.Category == category);
        }

        public void SetPropertyValue(string path, string value)
        {
            if (value == null)
            {
                _properties.Remove(path);
            }
            else
            {
                _properties[path] = value;
            }
        }

        /// <summary>The first entry of this category (any sub-category); null when the phone does not have it.</summary>
        public DataFieldInfo GetFieldInfo(int category)
        {
            foreach (Entry entry in _entries)
            {
                if (entry.Category == category)
                {
                    return entry.Info;
                }
            }

            return null;
        }

        /// <summary>The entry of this category for the sub-category, else one for every sub-category; null when none.</summary>
        public DataFieldInfo GetFieldInfo(int category, string subCategory)
        {
            DataFieldInfo general = null;
            foreach (Entry entry in _entries)
            {
                if (entry.Category != category)
                {
                    continue;
                }

                if (string.Equals(entry.SubCategory, subCategory ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Info;
                }

                if (entry.SubCategory.Length == 0 && general == null)
                {
                    general = entry.Info;
                }
            }

            return general;
        }

        public bool CheckItem(int category)
        {
            return GetFieldInfo(category) != null;
        }

        /// <summary>The property at the path, or null.</summary>
        public string GetPropertyValue(string path)
        {
            string value;
            return path != null && _properties.TryGetValue(path, out value) ? value : null;
        }
    }
}
