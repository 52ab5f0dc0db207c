// Stand-in for Microsoft Outlook's interop (Microsoft.Office.Interop.Outlook), written for this project.
// What every item shares. An item object is a copy of its element in OutlookStore's XML file
// (EVVINOR_OUTLOOK_STORE or outlook-store.xml); Save() writes it back, Delete() moves it to Deleted Items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public abstract class OutlookItemBase
    {
        // Properties by their Outlook name, as text; a missing key is an unset property.
        internal readonly Dictionary<string, string> Props = new Dictionary<string, string>();
        internal readonly UserProperties UserProps = new UserProperties();
        internal readonly Attachments Attachs = new Attachments();
        internal RecurrencePattern Pattern;
        internal string Id;
        internal DateTime Modified = OutlookStore.EmptyDate;
        internal XElement Folder;

        internal OutlookItemBase()
        {
        }

        internal abstract string Kind { get; }

        // The start that a new recurrence pattern takes its defaults from.
        internal virtual DateTime Anchor
        {
            get { return DateTime.Today; }
        }

        public string EntryID
        {
            get { return Id; }
        }

        public object Parent
        {
            get { return Folder == null ? null : new MAPIFolder(Folder); }
        }

        public DateTime LastModificationTime
        {
            get { return Modified; }
        }

        /// <summary>Split on ',' and ';', trimmed, kept as "A, B".</summary>
        public string Categories
        {
            get { return JoinCategories(Get()); }
            set { Set(JoinCategories(value)); }
        }

        public string Body
        {
            get { return Get(); }
            set { Set(value); }
        }

        /// <summary>Gives a new item its EntryID, stamps LastModificationTime and writes the store file.</summary>
        public virtual void Save()
        {
            lock (OutlookStore.Sync)
            {
                XElement old = Id == null ? null : OutlookStore.FindItem(Id);
                if (Id != null && old == null)
                {
                    throw new InvalidOperationException("The item has been moved or deleted.");
                }
                Id = Id ?? OutlookStore.NewId();
                Modified = OutlookStore.Now();
                XElement e = ToXml();
                if (old != null)
                {
                    old.ReplaceWith(e);
                }
                else
                {
                    Folder.Add(e);
                }
                Folder = e.Parent;
                OutlookStore.Save();
            }
        }

        /// <summary>Moves the item to its store's Deleted Items; deletes it for good from there.</summary>
        public virtual void Delete()
        {
            lock (OutlookStore.Sync)
            {
                XElement e = Id == null ? null : OutlookStore.FindItem(Id);
                if (e == null)
                {
                    return;
                }
                XElement deleted = OutlookStore.DefaultFolder(e.Ancestors("store").First(), "olFolderDeletedItems");
                XElement parent = e.Parent;
                e.Remove();
                if (deleted != null && deleted != parent)
                {
                    Modified = OutlookStore.Now();
                    e.SetAttributeValue("modified", OutlookStore.Format(Modified));
                    deleted.Add(e);
                    Folder = deleted;
                }
                OutlookStore.Save();
            }
        }

        private static string JoinCategories(string value)
        {
            return value == null ? null : string.Join(", ", value.Split(',', ';').Select(p => p.Trim()).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        internal string Get([CallerMemberName] string name = null)
        {
            string v;
            return Props.TryGetValue(name, out v) ? v : null;
        }

        internal void Set(string value, [CallerMemberName] string name = null)
        {
            if (string.IsNullOrEmpty(value))
            {
                Props.Remove(name);
            }
            else
            {
                Props[name] = value;
            }
        }

        internal DateTime GetDate([CallerMemberName] string name = null)
        {
            return OutlookStore.ParseDate(Get(name));
        }

        internal void SetDate(DateTime value, [CallerMemberName] string name = null)
        {
            Set(value == OutlookStore.EmptyDate ? null : OutlookStore.Format(value), name);
        }

        internal bool GetBool([CallerMemberName] string name = null)
        {
            string v = Get(name);
            return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }

        internal void SetBool(bool value, [CallerMemberName] string name = null)
        {
            Set(value ? "true" : "false", name);
        }

        internal int GetInt(int unset, [CallerMemberName] string name = null)
        {
            string v = Get(name);
            return v == null ? unset : int.Parse(v, CultureInfo.InvariantCulture);
        }

        internal void SetInt(int value, [CallerMemberName] string name = null)
        {
            Set(value.ToString(CultureInfo.InvariantCulture), name);
        }

        internal T GetEnum<T>(T unset, [CallerMemberName] string name = null)
        {
            string v = Get(name);
            return v == null ? unset : (T)Enum.Parse(typeof(T), v, true);
        }

        internal void SetEnum<T>(T value, [CallerMemberName] string name = null)
        {
            Set(value.ToString(), name);
        }

        internal static OutlookItemBase Create(OlItemType type, XElement folder)
        {
            OutlookItemBase item;
            switch (type)
            {
                case OlItemType.olContactItem: item = new ContactItem(); break;
                case OlItemType.olAppointmentItem: item = new AppointmentItem(); break;
                case OlItemType.olTaskItem: item = new TaskItem(); break;
                case OlItemType.olNoteItem: item = new NoteItem(); break;
                // Only contacts, appointments, tasks and notes can be created in this stub; any
                // other type, such as a mail, post or journal item, throws NotSupportedException,
                // whereas Outlook can create those.
                default: throw new NotSupportedException("The Outlook stand-in has no " + type + ".");
            }
            item.Folder = folder;
            return item;
        }

        internal static OutlookItemBase FromXml(XElement e)
        {
            OutlookItemBase item = Create(OutlookStore.Kinds[e.Name.LocalName], e.Parent);
            item.Id = (string)e.Attribute("id");
            item.Modified = OutlookStore.ParseDate((string)e.Attribute("modified"));
            ReadProps(e, item.Props, false);
            foreach (XElement c in e.Elements())
            {
                switch (c.Name.LocalName)
                {
                    case "recurrence": item.Pattern = RecurrencePattern.FromXml(item, c); break;
                    case "userProperty": item.UserProps.List.Add(UserProperty.FromXml(item.UserProps, c)); break;
                    case "attachment": item.Attachs.List.Add(Attachment.FromXml(c)); break;
                }
            }
            return item;
        }

        internal XElement ToXml()
        {
            var e = new XElement(Kind, new XAttribute("id", Id), new XAttribute("modified", OutlookStore.Format(Modified)));
            WriteProps(e, Props);
            if (Pattern != null)
            {
                e.Add(Pattern.ToXml());
            }
            e.Add(UserProps.List.Select(p => p.ToXml()));
            e.Add(Attachs.List.Select(a => a.ToXml()));
            return e;
        }

        // Property elements are the ones whose name starts with a capital letter.
        internal static void ReadProps(XElement e, Dictionary<string, string> props, bool keepEmpty)
        {
            foreach (XElement c in e.Elements().Where(c => char.IsUpper(c.Name.LocalName[0]) && (keepEmpty || c.Value.Length > 0)))
            {
                props[c.Name.LocalName] = c.Value;
            }
        }

        internal static void WriteProps(XElement e, Dictionary<string, string> props)
        {
            e.Add(props.Select(p => new XElement(p.Key, p.Value)));
        }
    }
}
