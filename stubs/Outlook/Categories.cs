// Stand-in for Microsoft Outlook's interop (Microsoft.Office.Interop.Outlook), written for this project.
// The master category list, kept as <categories><category id name color/></categories> in OutlookStore's
// XML file (EVVINOR_OUTLOOK_STORE or outlook-store.xml); every change is written at once.
using System;
using System.Collections;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public class Categories : IEnumerable
    {
        internal Categories()
        {
        }

        public int Count
        {
            get { lock (OutlookStore.Sync) return OutlookStore.CategoriesElement.Elements("category").Count(); }
        }

        /// <summary>By CategoryID, name or 1-based position; null when there is no such category.</summary>
        public Category this[object Index]
        {
            get
            {
                lock (OutlookStore.Sync)
                {
                    XElement e = Find(Index);
                    return e == null ? null : new Category(e);
                }
            }
        }

        /// <summary>A new category; one with the same name (any case) is returned as it is.</summary>
        public Category Add(string Name, object Color, object ShortcutKey)
        {
            lock (OutlookStore.Sync)
            {
                XElement e = Find(Name);
                if (e == null)
                {
                    e = new XElement("category", new XAttribute("id", "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}"), new XAttribute("name", Name));
                    if (Color is OlCategoryColor)
                    {
                        e.SetAttributeValue("color", Color);
                    }
                    OutlookStore.CategoriesElement.Add(e);
                    OutlookStore.Save();
                }
                return new Category(e);
            }
        }

        public void Remove(object Index)
        {
            lock (OutlookStore.Sync)
            {
                XElement e = Find(Index);
                if (e != null)
                {
                    e.Remove();
                    OutlookStore.Save();
                }
            }
        }

        public IEnumerator GetEnumerator()
        {
            lock (OutlookStore.Sync)
            {
                return OutlookStore.CategoriesElement.Elements("category").Select(e => new Category(e)).ToList().GetEnumerator();
            }
        }

        private static XElement Find(object index)
        {
            var all = OutlookStore.CategoriesElement.Elements("category").ToList();
            if (index is int)
            {
                int i = (int)index;
                return i >= 1 && i <= all.Count ? all[i - 1] : null;
            }
            string key = Convert.ToString(index);
            return all.FirstOrDefault(e => (string)e.Attribute("id") == key)
                ?? all.FirstOrDefault(e => string.Equals((string)e.Attribute("name"), key, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class Category
    {
        private readonly XElement _e;

        internal Category(XElement e)
        {
            _e = e;
        }

        public string CategoryID
        {
            get { return (string)_e.Attribute("id"); }
        }

        /// <summary>Renaming writes the store; items keep the names they have.</summary>
        public string Name
        {
            get { return (string)_e.Attribute("name"); }
            set
            {
                lock (OutlookStore.Sync)
                {
                    _e.SetAttributeValue("name", value);
                    if (_e.Parent != null)
                    {
                        OutlookStore.Save();
                    }
                }
            }
        }
    }
}
