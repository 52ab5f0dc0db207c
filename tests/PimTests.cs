/*
 * Runs the memo, calendar, task and contact jobs end to end between Outlook, reached through its
 * interop object model, and the phone's mirror database or MemDB tables. Each test seeds both
 * sides with Add or Execute, calls Sync one or more times and compares Outlook folders with the
 * phone's rows. Sync builds fresh providers on every call, but over the same sync-state files per
 * job, so knowledge and metadata carry over and later calls see only changes. Outlook edits are
 * saved with OutlookStore.Clock moved ahead so they read as newer than the previous sync, and the
 * clock is put back right after.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Plugin.SyncProviderLib;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace SyncProviderLib.Tests
{
    /// <summary>
    /// Jobs memo, calendar and task: Outlook and the stand-in phone, synced through SyncController as the host does.
    /// </summary>
    public class PimTests : PhoneSyncTest
    {
        /// <summary>
        /// Memo, calendar and task tables exist for every test; the phonebook table is made only by
        /// the test that needs it.
        /// </summary>
        public PimTests()
            : base("pimtest", true)
        {
            InitPhone(DeviceDataProvider.CreateMemoInstance(_phone), DeviceDataProvider.CreateCalendarInstance(_phone), DeviceDataProvider.CreateTaskInstance(_phone));
        }

        /// <summary>One sync of the job (memo, calendar, task or contact; with a date range if given) as the host runs it; returns the phone's changes.</summary>
        private int Sync(string job, string rangeStart = null, string rangeEnd = null, Action<GeneralProvider> host = null)
        {
            // The paths depend only on the job name, so a second call for the same job reopens the
            // knowledge, metadata and tick files the first one left.
            string[] pcFiles = Files("pc-" + job), phoneFiles = Files("phone-" + job);
            // Replica ids come from the job name's hash, which is the same for every call within
            // one run, so repeated syncs of a job meet the same replicas; the other fields keep
            // the PC and phone ids apart.
            Guid pcId = new Guid(job.GetHashCode(), 1, 1, new byte[8]), phoneId = new Guid(job.GetHashCode(), 2, 2, new byte[8]);
            // A range sync is on only when a start is given; rangeEnd is passed through as is.
            bool range = rangeStart != null;
            GeneralProvider pc;
            PhoneProvider phone;
            if (job == "memo")
            {
                pc = new OutlookMemoProvider(SYNC_DATASTORE.SYNC_DATASTORE_MEMO, pcId, pcFiles[0], pcFiles[1], pcFiles[2], pcFiles[3], _phone, false, false, "");
                phone = new PhoneMemoProvider(SYNC_DATASTORE.SYNC_DATASTORE_MEMO, phoneId, phoneFiles[0], phoneFiles[1], phoneFiles[2], phoneFiles[3], _phone, null, "");
            }
            else if (job == "contact")
            {
                pc = new OutlookContactProvider(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, pcId, pcFiles[0], pcFiles[1], pcFiles[2], pcFiles[3], _phone, true, false, false, "", new ArrayList());
                phone = new PhoneContactProvider(SYNC_DATASTORE.SYNC_DATASTORE_PHONEBOOK, phoneId, phoneFiles[0], phoneFiles[1], phoneFiles[2], phoneFiles[3], _phone, null, "");
                // Both contact providers share one SettingInfo with its default keys.
                pc.PbSettingInfo = phone.PbSettingInfo = new SettingInfo();
                pc._enSyncType = phone._enSyncType = SYNC_TYPE.Outlook_Contact;
            }
            else
            {
                // Any other job name, calendar among them, takes the schedule path; task selects
                // the to-do store and turns on the providers' task flag.
                bool task = job == "task";
                SYNC_DATASTORE store = task ? SYNC_DATASTORE.SYNC_DATASTORE_TODO : SYNC_DATASTORE.SYNC_DATASTORE_SCHEDULE;
                pc = new OutlookScheduleProvider(store, pcId, pcFiles[0], pcFiles[1], pcFiles[2], pcFiles[3], _phone, false, true, false, "", range, rangeStart, rangeEnd, task);
                phone = new PhoneScheduleProvider(store, phoneId, phoneFiles[0], phoneFiles[1], phoneFiles[2], phoneFiles[3], _phone, null, "", range, rangeStart, rangeEnd, task);
            }
            // Recurrence exceptions are turned on for both sides, which the calendar tests rely on
            // when they check exception rows and Outlook exceptions.
            pc.SupportRecurrenceException = phone.SupportRecurrenceException = true;
            // The hook sees the PC provider after it is built and before any scan, which is where
            // a test sets conflict handling.
            if (host != null)
            {
                host(pc);
            }
            return Sync(pc, phone);
        }

        private static MAPIFolder Folder(OlDefaultFolders folder)
        {
            // Every call opens a new Application and returns its default folder of the given kind.
            return new Application().GetNamespace("MAPI").GetDefaultFolder(folder);
        }

        private static T Add<T>(OlDefaultFolders folder, OlItemType type, Action<T> fill)
        {
            // T has no constraint, so the item's Save is found by name through reflection; the
            // item is filled before its first save.
            T item = (T)Folder(folder).Items.Add(type);
            fill(item);
            item.GetType().GetMethod("Save").Invoke(item, null);
            return item;
        }

        private static List<string> Notes()
        {
            // Bodies are sorted so the checks do not depend on Outlook's item order.
            return Folder(OlDefaultFolders.olFolderNotes).Items.Cast<NoteItem>().Select(n => n.Body).OrderBy(b => b).ToList();
        }

        /// <summary>A sync while Outlook cannot write its store must fail; afterwards Outlook holds what its store file held.</summary>
        private void SyncFailsWhileOutlookCannotSave(string job)
        {
            // The store file is replaced by a folder of the same path, so any write of the store
            // fails during the sync.
            string store = File.ReadAllText(OutlookStore.Path);
            File.Delete(OutlookStore.Path);
            Directory.CreateDirectory(OutlookStore.Path);
            Assert.ThrowsAny<System.Exception>(() => Sync(job));
            Directory.Delete(OutlookStore.Path);
            // Writing the saved text back and reloading leaves Outlook as it was before the failed
            // sync, so the next Sync must bring the phone's new item over again.
            File.WriteAllText(OutlookStore.Path, store);
            OutlookStore.Load();
        }

        [Fact]
        public void Memo_BothWays_ThenEditAndDelete()
        {
            NoteItem milk = Add<NoteItem>(OlDefaultFolders.olFolderNotes, OlItemType.olNoteItem, n => n.Body = "buy milk");
            Add<NoteItem>(OlDefaultFolders.olFolderNotes, OlItemType.olNoteItem, n => n.Body = "call the bank");
            // Phone items are written straight into the mirror table with a SUID of the test's
            // choice.
            Execute("INSERT INTO MEMOS (SUID, DETAIL, CREATE_DATE, MEMOTYPE) VALUES (101, 'phone memo', '2026-12-01 10:00:00', 0)");

            Sync("memo");
            Assert.Equal(new[] { "buy milk", "call the bank", "phone memo" }, Notes());
            Assert.Equal(new[] { "buy milk", "call the bank", "phone memo" }, Rows("SELECT DETAIL FROM MEMOS"));
            // Rows the sync added to the phone all received a SUID.
            Assert.Empty(Rows("SELECT SUID FROM MEMOS WHERE SUID IS NULL"));

            milk.Body = "buy milk and eggs";
            // The clock runs a minute ahead for this save only, so the edit is dated after the
            // first sync and is picked up as a change.
            OutlookStore.Clock = () => DateTime.Now.AddMinutes(1);
            milk.Save();
            OutlookStore.Clock = () => DateTime.Now;
            // Meanwhile the phone deletes one synced memo and edits another; after the next sync
            // both sides agree, so the delete reached Outlook and both edits crossed over.
            Execute("DELETE FROM MEMOS WHERE DETAIL = 'call the bank'");
            Execute("UPDATE MEMOS SET DETAIL = 'phone memo (edited)', CREATE_DATE = '2026-12-02 10:00:00' WHERE SUID = 101");
            Sync("memo");
            Assert.Equal(new[] { "buy milk and eggs", "phone memo (edited)" }, Notes());
            Assert.Equal(new[] { "buy milk and eggs", "phone memo (edited)" }, Rows("SELECT DETAIL FROM MEMOS"));

            Execute("INSERT INTO MEMOS (SUID, DETAIL, CREATE_DATE, MEMOTYPE) VALUES (190, 'pay the rent', '2026-12-03 10:00:00', 0)");
            // The new phone memo must survive a sync that fails on the Outlook side and arrive
            // with the retry.
            SyncFailsWhileOutlookCannotSave("memo");
            Sync("memo");
            Assert.Equal(new[] { "buy milk and eggs", "pay the rent", "phone memo (edited)" }, Notes());
            Assert.Equal(new[] { "buy milk and eggs", "pay the rent", "phone memo (edited)" }, Rows("SELECT DETAIL FROM MEMOS"));
        }

        [Fact]
        public void Memo_FirstSyncDuplicateIsNotDoubled()
        {
            Add<NoteItem>(OlDefaultFolders.olFolderNotes, OlItemType.olNoteItem, n => n.Body = "same text");
            // The same text on both sides before any sync must end as one memo on each side, not
            // two.
            Execute("INSERT INTO MEMOS (SUID, DETAIL, CREATE_DATE, MEMOTYPE) VALUES (101, 'same text', '2026-12-01 10:00:00', 0)");
            // A CREATE_DATE that cannot be read as a date must not stop the memo from syncing.
            Execute("INSERT INTO MEMOS (SUID, DETAIL, CREATE_DATE, MEMOTYPE) VALUES (160, 'bad date', 'not a date', 0)");
            Execute("INSERT INTO MEMOS (SUID, DETAIL, CREATE_DATE, MEMOTYPE) VALUES (102, 'phone memo', '2026-12-01 11:00:00', 0)");

            Sync("memo");
            Sync("memo");
            Assert.Equal(new[] { "bad date", "phone memo", "same text" }, Notes());
            Assert.Equal(new[] { "bad date", "phone memo", "same text" }, Rows("SELECT DETAIL FROM MEMOS"));

            Execute("UPDATE MEMOS SET DETAIL = 'bad date (edited)' WHERE SUID = 160");
            Sync("memo");
            Assert.Equal(new[] { "bad date (edited)", "phone memo", "same text" }, Notes());
            // With nothing changed since the previous sync, the phone counts no changes.
            Assert.Equal(0, Sync("memo"));
        }

        [Fact]
        public void Calendar_RecurrenceAndExceptions_BothWays()
        {
            AppointmentItem standup = Add<AppointmentItem>(OlDefaultFolders.olFolderCalendar, OlItemType.olAppointmentItem, a =>
            {
                a.Subject = "Standup";
                a.Start = new DateTime(2026, 12, 7, 9, 0, 0);
                a.End = new DateTime(2026, 12, 7, 9, 15, 0);
            });
            // Weekly on two weekdays for six occurrences; one occurrence is then deleted, which
            // Outlook keeps as an exception.
            RecurrencePattern pattern = standup.GetRecurrencePattern();
            pattern.RecurrenceType = OlRecurrenceType.olRecursWeekly;
            pattern.DayOfWeekMask = OlDaysOfWeek.olMonday | OlDaysOfWeek.olWednesday;
            pattern.Occurrences = 6;
            standup.Save();
            standup.GetRecurrencePattern().GetOccurrence(new DateTime(2026, 12, 9, 9, 0, 0)).Delete();
            // The phone's recurring event and its exception row share UID PH1; row 302 is its
            // exception for one later occurrence, which the test expects to arrive in Outlook as a
            // deleted occurrence.
            Execute("INSERT INTO CALENDAR_EVENT (SUID, TYPE, SUBJECT, START_DATE, END_DATE, ALARM_TYPE, RECURRENCE_TYPE, RECURRENCE_EVERY, RECURRENCE_FLAG, RECURRENCE_EXPIRE_TYPE, RECURRENCE_EXPIRE_DATE, ISALLDAY, UID) " +
                "VALUES (301, '0', 'Gym', '2026-12-08 18:00:00', '2026-12-08 19:00:00', '0', '2', 1, 4, '0', '2026-12-29 00:00:00', 'False', 'PH1')");
            Execute("INSERT INTO CALENDAR_EVENT (SUID, SUBJECT, UID, EXTYPE, EXDATE) VALUES (302, '', 'PH1', 1, '2026-12-15 18:00:00')");

            Sync("calendar");
            AppointmentItem gym = Folder(OlDefaultFolders.olFolderCalendar).Items.Cast<AppointmentItem>().Single(a => a.Subject == "Gym");
            RecurrencePattern gymPattern = gym.GetRecurrencePattern();
            Assert.Equal(OlRecurrenceType.olRecursWeekly, gymPattern.RecurrenceType);
            Assert.Equal(OlDaysOfWeek.olTuesday, gymPattern.DayOfWeekMask);
            Assert.Equal(new DateTime(2026, 12, 15), gymPattern.Exceptions.Cast<Microsoft.Office.Interop.Outlook.Exception>().Single(e => e.Deleted).OriginalDate.Date);
            // The Outlook series reaches the phone as a master row with EXTYPE 0 and an exception
            // row that has no subject, EXTYPE 1 and the deleted occurrence's time; both get SUIDs
            // above those the test inserted.
            Assert.Equal(new[] { "|1|2026-12-09 09:00", "Standup|0|" }, Rows("SELECT SUBJECT, EXTYPE, EXDATE FROM CALENDAR_EVENT WHERE SUID > 302"));
            Assert.Equal(new[] { "2|1|10" }, Rows("SELECT RECURRENCE_TYPE, RECURRENCE_EVERY, RECURRENCE_FLAG FROM CALENDAR_EVENT WHERE SUBJECT = 'Standup'"));

            // Deleting the master and its exception on the phone removes the whole series from
            // Outlook.
            Execute("DELETE FROM CALENDAR_EVENT WHERE UID = 'PH1'");
            Sync("calendar");
            Assert.Equal(new[] { "Standup" }, Folder(OlDefaultFolders.olFolderCalendar).Items.Cast<AppointmentItem>().Select(a => a.Subject));

            Execute("INSERT INTO CALENDAR_EVENT (SUID, TYPE, SUBJECT, START_DATE, END_DATE, ALARM_TYPE, RECURRENCE_TYPE, ISALLDAY) VALUES (390, '0', 'Dentist', '2026-12-15 14:00:00', '2026-12-15 15:00:00', '0', '0', 'False')");
            SyncFailsWhileOutlookCannotSave("calendar");
            Sync("calendar");
            Assert.Equal(new[] { "Dentist", "Standup" }, Folder(OlDefaultFolders.olFolderCalendar).Items.Cast<AppointmentItem>().Select(a => a.Subject).OrderBy(s => s));
            Assert.Equal(new[] { "Dentist" }, Rows("SELECT SUBJECT FROM CALENDAR_EVENT WHERE SUID = 390"));

            // the fast scan's recordset of changed appointments
            List<string> changed = new List<string>();
            // GetChangedRecordset from DateTime.MinValue returns every appointment; each row is
            // read through RedemptionScheduleParsing, and only Standup reports a recurrence.
            ADODB.Recordset rs = new RedemptionControl(Folder(OlDefaultFolders.olFolderCalendar).Items).GetChangedRecordset(DateTime.MinValue, Redemption_Type.Schedule);
            for (; !rs.EOF; rs.MoveNext())
            {
                RedemptionScheduleParsing row = new RedemptionScheduleParsing(rs.Fields);
                changed.Add(row.GetSubject + "|" + row.GetRecurrenceType);
            }
            Assert.Equal(new[] { "Dentist|False", "Standup|True" }, changed.OrderBy(s => s));
        }

        /// <summary>
        /// Items the sync wrote to the phone are not reported back as phone changes, so a second PC edit still
        /// reaches the phone: a phone memo, an Outlook contact (mirror database) and a recurring Outlook
        /// appointment with an exception (MemDB), beside a phone MemDB event without an alarm type.
        /// </summary>
        [Fact]
        public void PcEdits_AfterASyncWroteThePhone_ReachThePhone()
        {
            // This test runs the calendar through MemDB, and it is the only one that needs the
            // phonebook table.
            _phone.Model.UseMemDBEx = true;
            InitPhone(DeviceDataProvider.CreatePhonebookInstance(_phone));
            Execute("INSERT INTO MEMOS (SUID, DETAIL, CREATE_DATE, MEMOTYPE) VALUES (101, 'phone memo', '2026-12-01 10:00:00', 0)");
            ContactItem anna = Add<ContactItem>(OlDefaultFolders.olFolderContacts, OlItemType.olContactItem, c => { c.FirstName = "Anna"; c.MobileTelephoneNumber = "010-0000"; });
            AppointmentItem standup = Add<AppointmentItem>(OlDefaultFolders.olFolderCalendar, OlItemType.olAppointmentItem, a =>
            {
                a.Subject = "Standup";
                a.Start = new DateTime(2026, 12, 7, 9, 0, 0);
                a.End = new DateTime(2026, 12, 7, 9, 15, 0);
            });
            standup.GetRecurrencePattern().Occurrences = 5;
            standup.Save();
            standup.GetRecurrencePattern().GetOccurrence(new DateTime(2026, 12, 14, 9, 0, 0)).Delete();
            // Gym is inserted straight into MemDB with only four fields, leaving ALARM_TYPE unset.
            DeviceDataProvider agent = DeviceDataProvider.CreateCalendarInstance(_phone);
            using (agent)
            {
                agent.Init(_phone);
                MemDBTable events = agent.GetMemDBTable("CALENDAR_EVENT");
                events.InsertRecord(events.NewRecord(0, new[] { "SUID", "SUBJECT", "START_DATE", "END_DATE" },
                    new object[] { 301, "Gym", new DateTime(2026, 12, 8, 18, 0, 0), new DateTime(2026, 12, 8, 19, 0, 0) }));
            }
            // These first syncs put each side's items on the other; after them Outlook holds
            // exactly one note, the phone memo.
            Sync("memo");
            Sync("contact");
            Sync("calendar");
            NoteItem memo = Folder(OlDefaultFolders.olFolderNotes).Items.Cast<NoteItem>().Single();

            // Two rounds of edits: each round moves the clock ahead by its own number of minutes,
            // one then two, so the second edit is newer than the first and than the sync that
            // wrote the first to the phone.
            for (int edit = 1; edit <= 2; edit++)
            {
                memo.Body = "memo " + edit;
                anna.MobileTelephoneNumber = "010-000" + edit;
                standup.Subject = "Standup " + edit;
                OutlookStore.Clock = () => DateTime.Now.AddMinutes(edit);
                memo.Save();
                anna.Save();
                standup.Save();
                OutlookStore.Clock = () => DateTime.Now;
                // A zero count means the rows written to the phone by the previous sync are not
                // reported back as phone changes.
                Assert.Equal(0, Sync("memo"));
                Assert.Equal(0, Sync("contact"));
                Assert.Equal(0, Sync("calendar"));
            }
            Assert.Equal(new[] { "memo 2" }, Rows("SELECT DETAIL FROM MEMOS"));
            Assert.Equal(new[] { "Anna|010-0002" }, Rows("SELECT FIRST_NAME, TEL_NUM_0 FROM PHONEBOOK"));
            Assert.Equal(new[] { "Gym", "Standup 2" }, Folder(OlDefaultFolders.olFolderCalendar).Items.Cast<AppointmentItem>().Select(a => a.Subject).OrderBy(s => s));
            // A new calendar agent reads MemDB back: the series master now carries EXTYPE 3, the
            // deleted occurrence stays as the subjectless row, and Gym is unchanged.
            agent = DeviceDataProvider.CreateCalendarInstance(_phone);
            agent.Init(_phone);
            Assert.Equal(new[] { "|1", "Gym|0", "Standup 2|3" }, agent.GetMemDBTable("CALENDAR_EVENT").Records.Select(r => r.GetField("SUBJECT") + "|" + r.GetField("EXTYPE")).OrderBy(r => r));
            // Outlook still has exactly one exception on the renamed series after the round trips.
            Assert.Single(Folder(OlDefaultFolders.olFolderCalendar).Items.Cast<AppointmentItem>().Single(a => a.Subject == "Standup 2").GetRecurrencePattern().Exceptions.Cast<object>());
        }

        [Fact]
        public void Calendar_RangeSyncLeavesOutOfRangeItemsAlone()
        {
            Add<AppointmentItem>(OlDefaultFolders.olFolderCalendar, OlItemType.olAppointmentItem, a =>
            {
                a.Subject = "Dentist";
                a.Start = new DateTime(2026, 12, 15, 14, 0, 0);
                a.End = new DateTime(2026, 12, 15, 15, 0, 0);
            });
            Add<AppointmentItem>(OlDefaultFolders.olFolderCalendar, OlItemType.olAppointmentItem, a =>
            {
                a.Subject = "Lunch";
                a.Start = new DateTime(2026, 12, 11, 12, 0, 0);
                a.End = new DateTime(2026, 12, 11, 13, 0, 0);
            });
            Execute("INSERT INTO CALENDAR_EVENT (SUID, TYPE, SUBJECT, START_DATE, END_DATE, ALARM_TYPE, RECURRENCE_TYPE, ISALLDAY) VALUES (201, '0', 'Old trip', '2026-01-11 12:00:00', '2026-01-12 13:00:00', '0', '0', 'False')");

            // Only Lunch lies inside the range: Dentist is not sent to the phone, and the phone's
            // earlier Old trip neither comes to Outlook nor is deleted.
            Sync("calendar", "2026-12-10", "2026-12-12");
            Assert.Equal(new[] { "Lunch", "Old trip" }, Rows("SELECT SUBJECT FROM CALENDAR_EVENT"));
            Assert.Equal(new[] { "Dentist", "Lunch" }, Folder(OlDefaultFolders.olFolderCalendar).Items.Cast<AppointmentItem>().Select(a => a.Subject).OrderBy(x => x));
        }

        [Fact]
        public void Task_BothWays_ThenEditAndDelete()
        {
            TaskItem rent = Add<TaskItem>(OlDefaultFolders.olFolderTasks, OlItemType.olTaskItem, t =>
            {
                t.Subject = "Pay rent";
                t.StartDate = new DateTime(2026, 12, 1);
                t.DueDate = new DateTime(2026, 12, 5);
                // High importance must arrive as PRIORITY High on the phone, and the phone's
                // Normal task must come back with its END_DATE as Outlook's due date.
                t.Importance = OlImportance.olImportanceHigh;
            });
            Execute("INSERT INTO TASK (SUID, SUBJECT, START_DATE, END_DATE, PRIORITY, DONE_STATE, ALARM_TYPE, RECURRENCE_TYPE) VALUES (401, 'Buy gifts', '2026-12-10 00:00:00', '2026-12-20 00:00:00', 'Normal', '0', '0', '0')");

            Sync("task");
            Assert.Equal(new[] { "Buy gifts|2026-12-20 00:00|Normal", "Pay rent|2026-12-05 00:00|High" }, Rows("SELECT SUBJECT, END_DATE, PRIORITY FROM TASK"));
            TaskItem gifts = Folder(OlDefaultFolders.olFolderTasks).Items.Cast<TaskItem>().Single(t => t.Subject == "Buy gifts");
            Assert.Equal(new DateTime(2026, 12, 20), gifts.DueDate);

            rent.Subject = "Pay rent and bills";
            OutlookStore.Clock = () => DateTime.Now.AddMinutes(1);
            rent.Save();
            OutlookStore.Clock = () => DateTime.Now;
            // The phone deletes Buy gifts while Outlook renames Pay rent; after the sync each side
            // holds only the renamed task.
            Execute("DELETE FROM TASK WHERE SUID = 401");
            Sync("task");
            Assert.Equal(new[] { "Pay rent and bills" }, Rows("SELECT SUBJECT FROM TASK"));
            Assert.Equal(new[] { "Pay rent and bills" }, Folder(OlDefaultFolders.olFolderTasks).Items.Cast<TaskItem>().Select(t => t.Subject));

            Execute("INSERT INTO TASK (SUID, SUBJECT, START_DATE, END_DATE, PRIORITY, DONE_STATE, ALARM_TYPE, RECURRENCE_TYPE) VALUES (490, 'Book flights', '2026-12-02 00:00:00', '2026-12-04 00:00:00', 'Normal', '0', '0', '0')");
            // As with memos, a phone task added before a failed sync arrives with the retry.
            SyncFailsWhileOutlookCannotSave("task");
            Sync("task");
            Assert.Equal(new[] { "Book flights", "Pay rent and bills" }, Folder(OlDefaultFolders.olFolderTasks).Items.Cast<TaskItem>().Select(t => t.Subject).OrderBy(s => s));
            Assert.Equal(new[] { "Book flights", "Pay rent and bills" }, Rows("SELECT SUBJECT FROM TASK"));

            // a range sync sends a task that was edited into the range
            TaskItem trip = Add<TaskItem>(OlDefaultFolders.olFolderTasks, OlItemType.olTaskItem, t =>
            {
                t.Subject = "Plan trip";
                t.StartDate = new DateTime(2027, 1, 15);
                t.DueDate = new DateTime(2027, 1, 20);
            });
            // An unranged sync sends Plan trip while its dates are outside the later range; the
            // edit then moves it inside, and the range sync must carry the new due date.
            Sync("task");
            trip.StartDate = new DateTime(2026, 12, 8);
            trip.DueDate = new DateTime(2026, 12, 10);
            OutlookStore.Clock = () => DateTime.Now.AddMinutes(2);
            trip.Save();
            OutlookStore.Clock = () => DateTime.Now;
            Sync("task", "2026-12-01", "2026-12-12");
            Assert.Equal(new[] { "Plan trip|2026-12-10 00:00" }, Rows("SELECT SUBJECT, END_DATE FROM TASK WHERE SUBJECT = 'Plan trip'"));
        }

        /// <summary>
        /// While the host's conflict dialog waits on a first-sync duplicate, the user deletes Outlook items: the
        /// one in conflict (kept as Outlook has it) and another duplicate not reached yet. The sync goes on: the
        /// phone's copy of the other one comes to Outlook and a new Outlook item goes to the phone.
        /// </summary>
        [Fact]
        public void Outlook_ItemsDeletedDuringTheConflictDialog_DoNotStopTheSync()
        {
            // Items listed here are deleted from Outlook while the conflict event is handled: the
            // double-spaced note, which conflicts with the phone's single-spaced one, and Lunch
            // and Dinner, which overlap the phone's events at the same time; Review is left alone.
            List<object> deletedNotes = new List<object>(), deletedAppointments = new List<object>();
            deletedNotes.Add(Add<NoteItem>(OlDefaultFolders.olFolderNotes, OlItemType.olNoteItem, n => n.Body = "call  the bank"));
            Add<NoteItem>(OlDefaultFolders.olFolderNotes, OlItemType.olNoteItem, n => n.Body = "buy milk");
            Execute("INSERT INTO MEMOS (SUID, DETAIL, CREATE_DATE, MEMOTYPE) VALUES (101, 'call the bank', '2026-12-01 10:00:00', 0)");
            foreach (string subject in new[] { "Lunch", "Dinner", "Review" })
            {
                AppointmentItem appointment = Add<AppointmentItem>(OlDefaultFolders.olFolderCalendar, OlItemType.olAppointmentItem, a =>
                {
                    a.Subject = subject;
                    a.Start = new DateTime(2026, 12, 11, 12, 0, 0);
                    a.End = new DateTime(2026, 12, 11, 13, 0, 0);
                    a.Location = "Cafe";
                });
                if (subject != "Review")
                {
                    deletedAppointments.Add(appointment);
                }
            }
            Execute("INSERT INTO CALENDAR_EVENT (SUID, TYPE, SUBJECT, LOCATION, START_DATE, END_DATE, ALARM_TYPE, RECURRENCE_TYPE, ISALLDAY) VALUES (301, '0', 'Lunch', 'Office', '2026-12-11 12:00:00', '2026-12-11 13:00:00', '0', '0', 'False')");
            Execute("INSERT INTO CALENDAR_EVENT (SUID, TYPE, SUBJECT, LOCATION, START_DATE, END_DATE, ALARM_TYPE, RECURRENCE_TYPE, ISALLDAY) VALUES (302, '0', 'Dinner', 'Bistro', '2026-12-11 12:00:00', '2026-12-11 13:00:00', '0', '0', 'False')");
            // Builds a hook per job: DestinationWins is set on the PC provider, and each conflict
            // event deletes every item in that job's list.
            Func<List<object>, Action<GeneralProvider>> host = deleted => pc =>
            {
                pc.CustomConflictMethod = Microsoft.Synchronization.ConflictResolutionAction.DestinationWins;
                // The list holds plain objects, so Delete is found through reflection.
                pc.CustomConflicting += (source, target) => deleted.ForEach(item => item.GetType().GetMethod("Delete").Invoke(item, null));
            };

            Sync("memo", host: host(deletedNotes));
            Sync("calendar", host: host(deletedAppointments));
            // The conflicting note stays deleted in Outlook while the phone keeps its copy; Lunch,
            // in conflict, stays deleted, while Dinner, deleted before its turn, comes back from
            // the phone with the phone's location, and Review goes to the phone.
            Assert.Equal(new[] { "buy milk" }, Notes());
            Assert.Equal(new[] { "buy milk", "call the bank" }, Rows("SELECT DETAIL FROM MEMOS"));
            Assert.Equal(new[] { "Dinner|Bistro", "Review|Cafe" }, Folder(OlDefaultFolders.olFolderCalendar).Items.Cast<AppointmentItem>().Select(a => a.Subject + "|" + a.Location).OrderBy(a => a));
            Assert.Equal(new[] { "Dinner", "Lunch", "Review" }, Rows("SELECT SUBJECT FROM CALENDAR_EVENT"));
        }

        [Fact]
        public void Outlook_SelectedFolderThatDoesNotExist_FailsTheProvider()
        {
            // Constructing the provider with a folder path that names no existing folder throws at
            // once, before any sync.
            Assert.Throws<CustomOutlookException>(() => new OutlookScheduleProvider(SYNC_DATASTORE.SYNC_DATASTORE_SCHEDULE, Guid.NewGuid(),
                _dir, Path.Combine(_dir, "k"), Path.Combine(_dir, "m"), Path.Combine(_dir, "t"), _phone,
                false, false, true, "\\\\Personal Folders\\No such folder", false, null, null, false));
        }

        /// <summary>
        /// An item the phone does not take (memo store full, a task insert refused by the phone's database)
        /// stays on the PC and is not mapped to another phone row; a MemDB exception without UID does not
        /// stop the scan; a field the model's calendar schema lacks does not shift the other fields.
        /// </summary>
        [Fact]
        public void PhoneRefusingItems_LosesNothing()
        {
            // The memo profile's limit is set to 1 while the phone already holds one memo, so the
            // PC note cannot be added; after two syncs both notes are still in Outlook.
            _phone.Model.GetProfile("Memo").SetField((int)Evvinor.Interface.Device.PROFILECATEGORY_MEMO.MEMO_MAXLIMIT, null, "1", 0, 0, "UTF-8", "MEMO");
            Execute("INSERT INTO MEMOS (SUID, DETAIL, CREATE_DATE, MEMOTYPE) VALUES (101, 'phone memo', '2026-12-01 10:00:00', 0)");
            Add<NoteItem>(OlDefaultFolders.olFolderNotes, OlItemType.olNoteItem, n => n.Body = "pc note");
            Sync("memo");
            Sync("memo");
            Assert.Equal(new[] { "pc note", "phone memo" }, Notes());

            Execute("INSERT INTO TASK (SUID, SUBJECT, START_DATE, END_DATE, PRIORITY, DONE_STATE, ALARM_TYPE, RECURRENCE_TYPE) VALUES (401, 'Buy gifts', '2026-12-10 00:00:00', '2026-12-20 00:00:00', 'Normal', '0', '0', '0')");
            Sync("task");
            // The trigger makes every insert into TASK fail, so the phone refuses Pay rent on this
            // sync.
            Execute("CREATE TRIGGER full BEFORE INSERT ON TASK BEGIN SELECT RAISE(ABORT, 'full'); END");
            TaskItem rent = Add<TaskItem>(OlDefaultFolders.olFolderTasks, OlItemType.olTaskItem, t => { t.Subject = "Pay rent"; t.DueDate = new DateTime(2026, 12, 5); });
            Sync("task");
            Execute("DROP TRIGGER full");
            rent.Subject = "Pay rent now";
            OutlookStore.Clock = () => DateTime.Now.AddMinutes(1);
            rent.Save();
            OutlookStore.Clock = () => DateTime.Now;
            // With the trigger gone, the edited task arrives as a row of its own and Buy gifts is
            // left as it was.
            Sync("task");
            Assert.Equal(new[] { "Buy gifts", "Pay rent now" }, Rows("SELECT SUBJECT FROM TASK"));

            _phone.Model.UseMemDBEx = true;
            // The model's calendar table now lacks LOCATION, while the Outlook item below has a
            // location.
            _phone.Model.SetModelDBProperty("Schedule.schema.CALENDAR_EVENT.createTable", Evvinor.Common.DeviceServiceLib.DeviceManagement.PhoneSchema.ScheduleColumns.Replace("LOCATION VARCHAR, ", ""));
            DeviceDataProvider agent = DeviceDataProvider.CreateCalendarInstance(_phone);
            using (agent)
            {
                agent.Init(_phone);
                MemDBTable events = agent.GetMemDBTable("CALENDAR_EVENT");
                // An exception record with no UID, which the scan must step over.
                events.InsertRecord(events.NewRecord(0, new[] { "SUID", "SUBJECT", "EXTYPE", "UID" }, new object[] { 302, "", 1, null }));
            }
            Add<AppointmentItem>(OlDefaultFolders.olFolderCalendar, OlItemType.olAppointmentItem, a =>
            {
                a.Subject = "Dentist";
                a.Location = "Main street";
                a.Start = new DateTime(2026, 12, 15, 14, 0, 0);
                a.End = new DateTime(2026, 12, 15, 15, 0, 0);
            });
            // The sync runs on a worker with a 60-second limit, so a scan that never ends fails
            // the test instead of stalling it.
            Assert.True(System.Threading.Tasks.Task.Run(() => Sync("calendar")).Wait(TimeSpan.FromSeconds(60)));
            agent = DeviceDataProvider.CreateCalendarInstance(_phone);
            agent.Init(_phone);
            MemDBRecord dentist = agent.GetMemDBTable("CALENDAR_EVENT").Records.Single(r => Equals(r.GetField("SUBJECT"), "Dentist"));
            // END_DATE and ISALLDAY keep their own values, so dropping LOCATION did not shift the
            // fields after it.
            Assert.Equal(new DateTime(2026, 12, 15, 15, 0, 0), dentist.GetField("END_DATE"));
            Assert.Equal("False", dentist.GetField("ISALLDAY"));
        }
    }
}
