/*
 * Runs the memo, calendar and task jobs. It reads an optional --range, builds an Outlook and phone
 * provider pair for the chosen store, and turns on recurrence exceptions when the device profile
 * reports support for them. It then syncs both sides and prints the matching Outlook default
 * folder through Describe. Last, it prints the phone's table either from the MemDB or from the
 * SQLite mirror; both printers put SUID first.
 */
using System;
using System.Collections.Generic;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceManagement;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Plugin.SyncProviderLib;
using Microsoft.Office.Interop.Outlook;
using Mono.Data.Sqlite;

namespace SyncExample
{
    internal static partial class Program
    {
        /// <summary>Jobs memo, calendar and task: Outlook notes, calendar or tasks with the phone's.</summary>
        private static int RunPim(string job, string workdir, string[] args)
        {
            PhoneConnection connection = ConnectPhone(args);
            int range = Array.IndexOf(args, "--range");
            // --range needs two values after it. With args of length 6 and --range at index 3,
            // 3+2<6 holds and indexes 4 and 5 are read; with length 5 the whole option is ignored
            // and start and end stay null.
            bool rangeSync = range >= 0 && range + 2 < args.Length;
            string rangeStart = rangeSync ? args[range + 1] : null;
            string rangeEnd = rangeSync ? args[range + 2] : null;
            ReplicaFiles pcFiles = new ReplicaFiles(workdir, "pc-" + job);
            ReplicaFiles phoneFiles = new ReplicaFiles(workdir, "phone-" + job);
            ActionResultHandler onPhoneAnswer = delegate (bool isEnd) { };

            GeneralProvider pc;
            PhoneProvider phone;
            // Only the exact job "memo" uses the memo providers; every other job goes to the
            // schedule providers.
            if (job == "memo")
            {
                pc = new OutlookMemoProvider(SYNC_DATASTORE.SYNC_DATASTORE_MEMO, pcFiles.ReplicaId, pcFiles.Folder,
                    pcFiles.Knowledge, pcFiles.Metadata, pcFiles.TickCount, connection, false, false, "");
                phone = new PhoneMemoProvider(SYNC_DATASTORE.SYNC_DATASTORE_MEMO, phoneFiles.ReplicaId, phoneFiles.Folder,
                    phoneFiles.Knowledge, phoneFiles.Metadata, phoneFiles.TickCount, connection, onPhoneAnswer, "");
            }
            else
            {
                // Any job other than task, calendar included, uses the schedule store.
                bool isTask = job == "task";
                SYNC_DATASTORE store = isTask ? SYNC_DATASTORE.SYNC_DATASTORE_TODO : SYNC_DATASTORE.SYNC_DATASTORE_SCHEDULE;
                pc = new OutlookScheduleProvider(store, pcFiles.ReplicaId, pcFiles.Folder, pcFiles.Knowledge,
                    pcFiles.Metadata, pcFiles.TickCount, connection, false, true, false, "", rangeSync, rangeStart, rangeEnd, isTask);
                phone = new PhoneScheduleProvider(store, phoneFiles.ReplicaId, phoneFiles.Folder, phoneFiles.Knowledge,
                    phoneFiles.Metadata, phoneFiles.TickCount, connection, onPhoneAnswer, "", rangeSync, rangeStart, rangeEnd, isTask);
            }

            // the host turns on what the phone model supports
            string exceptions = connection.Parent.GetDeviceProfile("Calendar").GetPropertyValue("Calendar/SupportRecurrenceException");
            // Only the exact string "true" enables the feature, and both providers always get the
            // same value.
            pc.SupportRecurrenceException = phone.SupportRecurrenceException = exceptions == "true";

            SyncBothWays(pc, phone);

            OlDefaultFolders folder = job == "memo" ? OlDefaultFolders.olFolderNotes
                : job == "task" ? OlDefaultFolders.olFolderTasks : OlDefaultFolders.olFolderCalendar;
            Console.WriteLine("Outlook:");
            foreach (object item in new Application().GetNamespace("MAPI").GetDefaultFolder(folder).Items)
            {
                Console.WriteLine("  " + Describe(item));
            }

            string table = job == "memo" ? "MEMOS" : job == "task" ? "TASK" : "CALENDAR_EVENT";
            string columns = job == "memo" ? "DETAIL" : "SUBJECT, START_DATE, END_DATE, RECURRENCE_TYPE, UID, EXTYPE, EXDATE";
            Console.WriteLine("Phone ({0}):", table);
            // Only calendar events are read from the MemDB, and only when UseMemDBEx is true; memo
            // and task always come from the mirror table.
            if (table == "CALENDAR_EVENT" && connection.Model.UseMemDBEx == true)
            {
                PrintMemDB(DeviceDataProvider.CreateCalendarInstance(connection), connection, table, columns);
            }
            else
            {
                PrintPhoneTable(connection, table, columns);
            }
            return 0;
        }

        private static string Describe(object item)
        {
            // Items are tested as note, then task, and anything else must be an appointment for
            // the cast below.
            NoteItem note = item as NoteItem;
            if (note != null)
            {
                return note.Body;
            }
            TaskItem task = item as TaskItem;
            if (task != null)
            {
                return string.Format("{0} | due {1:yyyy-MM-dd} | {2}{3}", task.Subject, task.DueDate, task.Status,
                    task.IsRecurring ? " | recurring" : "");
            }
            AppointmentItem appt = (AppointmentItem)item;
            string text = string.Format("{0} | {1:yyyy-MM-dd HH:mm} - {2:HH:mm}", appt.Subject, appt.Start, appt.End);
            if (appt.IsRecurring)
            {
                RecurrencePattern pattern = appt.GetRecurrencePattern();
                text += string.Format(" | {0} every {1} until {2:yyyy-MM-dd}", pattern.RecurrenceType, pattern.Interval, pattern.PatternEndDate);
                // Each exception shows its original date and either "deleted" or the start time of
                // the moved occurrence.
                foreach (Microsoft.Office.Interop.Outlook.Exception exception in pattern.Exceptions)
                {
                    text += string.Format(" | {0:yyyy-MM-dd} {1}", exception.OriginalDate,
                        exception.Deleted ? "deleted" : "moved to " + exception.AppointmentItem.Start.ToString("yyyy-MM-dd HH:mm"));
                }
            }
            return text;
        }

        /// <summary>The phone's records: the rows of its mirror table.</summary>
        private static void PrintPhoneTable(PhoneConnection connection, string table, string columns)
        {
            using (SqliteConnection db = new SqliteConnection("Data Source=" + DeviceDataProvider.GetDatabasePath(connection)))
            {
                db.Open();
                // SUID is added in front of the caller's columns, and rows are ordered by ID; the
                // table and column names are placed directly into the query text.
                SqliteCommand command = new SqliteCommand(string.Format("SELECT SUID, {0} FROM {1} ORDER BY ID", columns, table), db);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        List<string> values = new List<string>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Convert.ToString turns a database null into an empty string, so
                            // empty columns print as blank fields.
                            values.Add(Convert.ToString(reader.GetValue(i)));
                        }
                        Console.WriteLine("  " + string.Join(" | ", values));
                    }
                }
            }
        }

        /// <summary>The phone's records in its in-memory database.</summary>
        private static void PrintMemDB(DeviceDataProvider agent, PhoneConnection connection, string table, string columns)
        {
            // The agent is disposed when printing ends, so callers pass in a new instance each
            // time.
            using (agent)
            {
                // Init must run before the table is requested.
                agent.Init(connection);
                MemDBTable records = agent.GetMemDBTable(table);
                for (MemDBRecord record = records.LoadFirstRecord(); record != null; record = records.LoadNextRecord())
                {
                    List<string> values = new List<string> { Convert.ToString(record.GetField("SUID")) };
                    // The same comma-separated list used for SQL is split and trimmed here, so
                    // "ID, NAME" becomes the fields "ID" and "NAME".
                    foreach (string column in columns.Split(','))
                    {
                        values.Add(Convert.ToString(record.GetField(column.Trim())));
                    }
                    Console.WriteLine("  " + string.Join(" | ", values));
                }
            }
        }
    }
}
