/*
 * Scans the items of one Outlook folder by enumerating them through the interop object model. The
 * Items collection is set through the constructor or SetFolderItem and shared by every scan.
 * GetAllEntryID and GetAllCategoryName walk all items, collecting IDs or de-duplicated category
 * names. GetChangedRecordset builds an in-memory ADODB recordset with either contact columns or
 * ScheduleColumns and adds one row per item modified after a given time. RedemptionParsing later
 * reads those contact rows by column name and takes its phone and e-mail lookup order from the
 * arrays here.
 */
using System;
using System.Collections.Generic;
using OL = Microsoft.Office.Interop.Outlook;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// The fast scan of a folder that Redemption's MAPI tables give: every EntryID, the items changed
    /// since a time as an ADODB recordset (one row per item, columns named like the Outlook properties),
    /// and the category names in use. It reads the folder's Items.
    /// </summary>
    public class RedemptionControl
    {
        /// <summary>
        /// The order matters twice. It is the order of these recordset columns, matched by position
        /// against the values array in GetChangedRecordset. It is also the order in which
        /// RedemptionParsing picks the key phone number, with Mobile first.
        /// </summary>
        internal static readonly string[] ContactPhoneColumns =
        {
            "MobileTelephoneNumber", "HomeTelephoneNumber", "Home2TelephoneNumber", "BusinessTelephoneNumber",
            "Business2TelephoneNumber", "HomeFaxNumber", "BusinessFaxNumber", "CarTelephoneNumber", "ISDNNumber",
            "CompanyMainTelephoneNumber", "RadioTelephoneNumber", "OtherTelephoneNumber",
        };

        internal static readonly string[] ContactEmailColumns = { "Email1Address", "Email2Address", "Email3Address" };

        /// <summary>
        /// AddScheduleRow passes its eight values in this same order.
        /// </summary>
        private static readonly string[] ScheduleColumns = { "EntryID", "Subject", "Start", "End", "LastModificationTime", "IsRecurring", "PatternEndDate", "AllDayEvent" };

        private OL.Items _items;

        public RedemptionControl(OL.Items items)
        {
            SetFolderItem(items);
        }

        /// <summary>
        /// This can be called again to point the same instance at another folder. Null is rejected,
        /// so the scans never enumerate a null collection.
        /// </summary>
        public void SetFolderItem(OL.Items items)
        {
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }
            _items = items;
        }

        /// <summary>A List&lt;string&gt; of the EntryID of every item in the folder.</summary>
        public object GetAllEntryID()
        {
            var list = new List<string>();
            // Items enumerates plain objects, so EntryIdOf checks each interop type. Items of
            // other types give null and are skipped.
            foreach (object item in _items)
            {
                string id = EntryIdOf(item);
                if (id != null)
                {
                    list.Add(id);
                }
            }
            return list;
        }

        /// <summary>One row for each contact (or appointment and task) whose LastModificationTime is after <paramref name="since"/>.</summary>
        public ADODB.Recordset GetChangedRecordset(DateTime since, Redemption_Type type)
        {
            var rs = new ADODB.Recordset();
            // Five fixed fields, then twelve phones and three e-mails, 20 in all. The contact
            // values array below must keep this length and order, because AddNew pairs names and
            // values by position.
            var names = new List<string> { "EntryID", "FirstName", "LastName", "Categories", "LastModificationTime" };
            names.AddRange(ContactPhoneColumns);
            names.AddRange(ContactEmailColumns);
            // a new recordset is closed and has no fields: append the columns, then open it for adding rows
            foreach (string name in type == Redemption_Type.Contact ? names.ToArray() : ScheduleColumns)
            {
                ADODB.DataTypeEnum columnType = ColumnType(name);
                // Text columns get a size of 255 characters, while dates and booleans take 0
                // because they have a fixed length. Every column is nullable, so a null such as
                // the PatternEndDate of a non-recurring item can be stored.
                rs.Fields.Append(name, columnType, columnType == ADODB.DataTypeEnum.adVarWChar ? 255 : 0, ADODB.FieldAttributeEnum.adFldIsNullable);
            }
            // Opening with no source or connection makes an in-memory recordset. The static cursor
            // and optimistic lock allow AddNew and give a RecordCount.
            rs.Open(Type.Missing, Type.Missing, ADODB.CursorTypeEnum.adOpenStatic, ADODB.LockTypeEnum.adLockOptimistic);
            foreach (object item in _items)
            {
                var contact = item as OL.ContactItem;
                var appointment = item as OL.AppointmentItem;
                var task = item as OL.TaskItem;
                // The test is strictly later, so an item modified exactly at since is left out.
                // Contact takes only contacts, and Schedule takes appointments and tasks. Any
                // other type value gives the schedule columns and no rows.
                if (type == Redemption_Type.Contact && contact != null && contact.LastModificationTime > since)
                {
                    object[] values =
                    {
                        contact.EntryID, contact.FirstName, contact.LastName, contact.Categories, contact.LastModificationTime,
                        contact.MobileTelephoneNumber, contact.HomeTelephoneNumber, contact.Home2TelephoneNumber, contact.BusinessTelephoneNumber,
                        contact.Business2TelephoneNumber, contact.HomeFaxNumber, contact.BusinessFaxNumber, contact.CarTelephoneNumber, contact.ISDNNumber,
                        contact.CompanyMainTelephoneNumber, contact.RadioTelephoneNumber, contact.OtherTelephoneNumber,
                        contact.Email1Address, contact.Email2Address, contact.Email3Address,
                    };
                    rs.AddNew(names.ToArray(), values);
                }
                else if (type == Redemption_Type.Schedule && appointment != null && appointment.LastModificationTime > since)
                {
                    AddScheduleRow(rs, appointment.EntryID, appointment.Subject, appointment.Start, appointment.End, appointment.LastModificationTime,
                        appointment.IsRecurring ? appointment.GetRecurrencePattern() : null, appointment.AllDayEvent);
                }
                else if (type == Redemption_Type.Schedule && task != null && task.LastModificationTime > since)
                {
                    // Tasks map StartDate and DueDate to Start and End, and never count as
                    // all-day.
                    AddScheduleRow(rs, task.EntryID, task.Subject, task.StartDate, task.DueDate, task.LastModificationTime,
                        task.IsRecurring ? task.GetRecurrencePattern() : null, false);
                }
            }
            // Rewinds so the reader starts at the first row. This is skipped on an empty
            // recordset, which has no row to move to.
            if (rs.RecordCount > 0)
            {
                rs.MoveFirst();
            }
            return rs;
        }

        /// <summary>A List&lt;String&gt; of the distinct category names that the folder's items use.</summary>
        public object GetAllCategoryName()
        {
            var names = new List<string>();
            // Names that differ only in case count once, and the first spelling met is kept. For
            // example, "Work; work, Home" gives Work and Home.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object item in _items)
            {
                foreach (string name in RedemptionParsing.SplitCategories(CategoriesOf(item)))
                {
                    if (seen.Add(name))
                    {
                        names.Add(name);
                    }
                }
            }
            return names;
        }

        private static void AddScheduleRow(ADODB.Recordset rs, string entryId, string subject, DateTime start, DateTime end, DateTime modified,
            OL.RecurrencePattern pattern, bool allDay)
        {
            // IsRecurring comes from whether a pattern was passed, and PatternEndDate is null when
            // there is none.
            object[] values = { entryId, subject, start, end, modified, pattern != null, pattern == null ? null : (object)pattern.PatternEndDate, allDay };
            rs.AddNew(ScheduleColumns, values);
        }

        private static ADODB.DataTypeEnum ColumnType(string name)
        {
            if (name == "Start" || name == "End" || name == "LastModificationTime" || name == "PatternEndDate") return ADODB.DataTypeEnum.adDate;
            if (name == "IsRecurring" || name == "AllDayEvent") return ADODB.DataTypeEnum.adBoolean;
            return ADODB.DataTypeEnum.adVarWChar;
        }

        /// <summary>
        /// Only contacts, appointments, tasks and notes are recognised here and in CategoriesOf.
        /// Anything else gives null, which GetAllEntryID skips and SplitCategories treats as having
        /// no categories.
        /// </summary>
        private static string EntryIdOf(object item)
        {
            if (item is OL.ContactItem) return ((OL.ContactItem)item).EntryID;
            if (item is OL.AppointmentItem) return ((OL.AppointmentItem)item).EntryID;
            if (item is OL.TaskItem) return ((OL.TaskItem)item).EntryID;
            if (item is OL.NoteItem) return ((OL.NoteItem)item).EntryID;
            return null;
        }

        private static string CategoriesOf(object item)
        {
            if (item is OL.ContactItem) return ((OL.ContactItem)item).Categories;
            if (item is OL.AppointmentItem) return ((OL.AppointmentItem)item).Categories;
            if (item is OL.TaskItem) return ((OL.TaskItem)item).Categories;
            if (item is OL.NoteItem) return ((OL.NoteItem)item).Categories;
            return null;
        }
    }
}
