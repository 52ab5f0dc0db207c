/*
 * Unit tests pin down SyncHelper's conversion rules and SyncController's retry loop. The
 * SyncHelper rules cover phone-number cleanup, alarm and recurrence mapping between phone calendar
 * items and Outlook, date-range inclusion, and field-level merge and diff of contact dictionaries.
 * Each test builds its inputs inline and checks them with Xunit asserts. Only the recurrence test
 * needs a running Outlook through COM interop, and only the controller test touches the file
 * system, in a throwaway temp folder. The controller test injects skipped items from the
 * state-change callback, so the number of passes depends solely on those injected counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.DeviceManagement;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Plugin.SyncProviderLib;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Synchronization;
using Xunit;

namespace SyncProviderLib.Tests
{
    public class SyncHelperTests
    {
        [Fact]
        public void NormalizePhoneNumber_KeepsDialableCharactersOnlyWhenAsked()
        {
            // With the flag set, spaces, parentheses and hyphens are dropped while the plus sign,
            // digits, star and hash survive. With it cleared only the spaces go and the hyphens
            // stay, and null comes back as an empty string rather than null.
            Assert.Equal("+8210123*#", SyncHelper.NormalizePhoneNumber("+82 (10) 12-3*#", true));
            Assert.Equal("010-1234-5678", SyncHelper.NormalizePhoneNumber(" 010-1234 -5678", false));
            Assert.Equal(string.Empty, SyncHelper.NormalizePhoneNumber(null, true));
            // SetHypenNumber groups digits by prefix: an 11-digit mobile number splits 3-4-4,
            // while a 10-digit number starting with 02 splits 2-4-4.
            Assert.Equal("010-1234-5678", SyncHelper.SetHypenNumber("01012345678"));
            Assert.Equal("02-1234-5678", SyncHelper.SetHypenNumber("0212345678"));
        }

        [Fact]
        public void Alarm_RoundTripsBetweenPhoneAndOutlook()
        {
            DateTime start = new DateTime(2026, 5, 4, 10, 0, 0);
            CalendarItem reminder = new CalendarItem { CalendarType = CalendarEnumType.APPOINTMENT, StartTime = start };
            // 2880 minutes is exactly two days, so the reminder is stored with the unit "Day" and
            // AlarmMinutes holds the count in that unit (2), not minutes; converting back gives
            // 2880 again.
            SyncHelper.ConvertOutlookAlarm2PhoneAlarm(start, 2 * 24 * 60, reminder, EnumProfileAlarmTimeType.REMINDER);
            Assert.Equal("Day", reminder.AlarmType);
            Assert.Equal(2, reminder.AlarmMinutes);
            Assert.Equal(2 * 24 * 60, SyncHelper.ConvertPhoneAlarm2OutlookAlarm(reminder, EnumProfileAlarmTimeType.REMINDER));

            CalendarItem target = new CalendarItem { CalendarType = CalendarEnumType.APPOINTMENT, StartTime = start };
            // In ALARM mode the offset becomes an absolute moment: 15 minutes before the 10:00
            // start gives an AlarmTargetDate of 09:45, and the reverse conversion recovers 15 from
            // it and StartTime.
            SyncHelper.ConvertOutlookAlarm2PhoneAlarm(start, 15, target, EnumProfileAlarmTimeType.ALARM);
            Assert.Equal(start.AddMinutes(-15), target.AlarmTargetDate);
            Assert.Equal(15, SyncHelper.ConvertPhoneAlarm2OutlookAlarm(target, EnumProfileAlarmTimeType.ALARM));

            CalendarItem sos = new CalendarItem { CalendarType = CalendarEnumType.APPOINTMENT, StartTime = start };
            // 1470 minutes is one day and 30 minutes, and AlarmBeforeTargetValue keeps only the
            // whole day (1). The round trip still returns all 1470, so the item carries the exact
            // offset in more than that one field.
            SyncHelper.ConvertOutlookAlarm2PhoneAlarm(start, 24 * 60 + 30, sos, EnumProfileAlarmTimeType.SOS);
            Assert.Equal("BeforeTarget", sos.AlarmType);
            Assert.Equal(1, sos.AlarmBeforeTargetValue);
            Assert.Equal(24 * 60 + 30, SyncHelper.ConvertPhoneAlarm2OutlookAlarm(sos, EnumProfileAlarmTimeType.SOS));

            CalendarItem none = new CalendarItem { CalendarType = CalendarEnumType.APPOINTMENT, AlarmType = "0" };
            // AlarmType "0" means no alarm, and the reverse conversion reports it with
            // int.MinValue instead of a minute count, so callers must check for that value.
            Assert.Equal(int.MinValue, SyncHelper.ConvertPhoneAlarm2OutlookAlarm(none, EnumProfileAlarmTimeType.ALARM));
        }

        [Fact]
        public void Recurrence_RoundTripsThroughAnOutlookAppointment()
        {
            // The appointment is only added to the default calendar's Items and never saved; it is
            // the scratch target for all three conversions below.
            AppointmentItem appt = (AppointmentItem)new Application().GetNamespace("MAPI")
                .GetDefaultFolder(OlDefaultFolders.olFolderCalendar).Items.Add(OlItemType.olAppointmentItem);
            appt.Start = new DateTime(2026, 5, 4, 10, 0, 0);
            appt.End = new DateTime(2026, 5, 4, 11, 0, 0);

            // RecurrenceType "2" is weekly, and the flag bits 0x0002 and 0x0008 line up with
            // Outlook's olMonday and olWednesday values; expire type "0" ends the series on
            // RecurrenceExpireDate.
            CalendarItem weekly = new CalendarItem
            {
                StartTime = appt.Start, EndTime = appt.End,
                RecurrenceType = "2", RecurrenceEvery = 2, RecurrenceFlag = 0x0002 | 0x0008,
                RecurrenceExpireType = "0", RecurrenceExpireDate = new DateTime(2026, 8, 31),
            };
            SyncHelper.ConvertRecurrencePhone2Outlook(weekly, appt);
            RecurrencePattern pattern = appt.GetRecurrencePattern();
            Assert.Equal(OlRecurrenceType.olRecursWeekly, pattern.RecurrenceType);
            Assert.Equal(OlDaysOfWeek.olMonday | OlDaysOfWeek.olWednesday, pattern.DayOfWeekMask);

            CalendarItem back = new CalendarItem();
            // Converting the read-back pattern must reproduce every phone field, so the weekly
            // mapping is checked in both directions.
            SyncHelper.ConvertRecurrenceOutlook2Phone(true, pattern, back);
            Assert.Equal("2", back.RecurrenceType);
            Assert.Equal(2, back.RecurrenceEvery);
            Assert.Equal(0x0002 | 0x0008, back.RecurrenceFlag);
            Assert.Equal("0", back.RecurrenceExpireType);
            // Only the date part is compared, since the end date read back from Outlook need not
            // keep the time that was set.
            Assert.Equal(new DateTime(2026, 8, 31), back.RecurrenceExpireDate.Date);

            // Type "5" is yearly and expire type "2" means no end, so this checks that an
            // open-ended series keeps its two-year interval.
            CalendarItem yearly = new CalendarItem
            {
                StartTime = appt.Start, EndTime = appt.End,
                RecurrenceType = "5", RecurrenceEvery = 2, RecurrenceExpireType = "2",
            };
            SyncHelper.ConvertRecurrencePhone2Outlook(yearly, appt);
            SyncHelper.ConvertRecurrenceOutlook2Phone(true, appt.GetRecurrencePattern(), back);
            Assert.Equal("5", back.RecurrenceType);
            Assert.Equal(2, back.RecurrenceEvery);
            Assert.Equal("2", back.RecurrenceExpireType);

            // The appointment already recurs, so type "0" must remove the earlier yearly pattern
            // rather than leave it in place.
            SyncHelper.ConvertRecurrencePhone2Outlook(new CalendarItem { RecurrenceType = "0" }, appt);
            Assert.False(appt.IsRecurring);
        }

        [Fact]
        public void IsScheduleIncludeRange_CoversStartEndAndSpanningItems()
        {
            DateTime from = new DateTime(2026, 6, 1), to = new DateTime(2026, 6, 30);
            Func<DateTime, DateTime, bool> inRange = (s, e) => SyncHelper.IsScheduleIncludeRange(from, to, s, e);
            // Inclusion means overlap, not containment: an item inside the range, one that starts
            // before and ends inside, and one covering the whole range all count, while one
            // entirely after the range does not.
            Assert.True(inRange(new DateTime(2026, 6, 10), new DateTime(2026, 6, 11)));
            Assert.True(inRange(new DateTime(2026, 5, 30), new DateTime(2026, 6, 2)));
            Assert.True(inRange(new DateTime(2026, 5, 1), new DateTime(2026, 7, 1)));
            Assert.False(inRange(new DateTime(2026, 7, 2), new DateTime(2026, 7, 3)));

            // A recurring item is judged by its whole series. A daily series that started a year
            // earlier with expire type "2" never ends, so it reaches the range; once it ends by
            // date before the range, it does not.
            CalendarItem endless = new CalendarItem
            {
                StartTime = new DateTime(2025, 1, 1), EndTime = new DateTime(2025, 1, 1, 1, 0, 0),
                RecurrenceType = "1", RecurrenceEvery = 1, RecurrenceExpireType = "2",
            };
            Assert.True(SyncHelper.IsScheduleIncludeRange(from, to, endless));
            endless.RecurrenceExpireType = "0";
            endless.RecurrenceExpireDate = new DateTime(2025, 12, 31);
            Assert.False(SyncHelper.IsScheduleIncludeRange(from, to, endless));
            // The series runs daily from seven days before the range start. With 10 occurrences
            // the last falls on day 9, two days into the range; with 3 it stops on day 2, five
            // days short.
            CalendarItem counted = new CalendarItem
            {
                StartTime = new DateTime(2026, 5, 25, 9, 0, 0), EndTime = new DateTime(2026, 5, 25, 10, 0, 0),
                RecurrenceType = "1", RecurrenceEvery = 1, RecurrenceExpireType = "1", RecurrenceExpireValue = 10,
            };
            Assert.True(SyncHelper.IsScheduleIncludeRange(from, to, counted));
            counted.RecurrenceExpireValue = 3;
            Assert.False(SyncHelper.IsScheduleIncludeRange(from, to, counted));
        }

        [Fact]
        public void DataDiffAndMerge_FillEmptyFieldsAndRefuseAConflict()
        {
            Dictionary<string, string> phone = new Dictionary<string, string> { { "Name", "Kim" }, { "Tel", "010" }, { "Email", "" } };
            Dictionary<string, string> pc = new Dictionary<string, string> { { "Name", "Kim" }, { "Tel", "" }, { "Email", "k@x.com" } };

            // The merge yields only fields the source has and the target lacks. Tel is filled, the
            // equal Name is skipped, and the empty source Email does not overwrite the target's
            // value.
            Dictionary<string, string> fill = SyncHelper.GetMergeItemSource2Target(phone, pc);
            Assert.Equal(new Dictionary<string, string> { { "Tel", "010" } }, fill);

            pc["Name"] = "Lee";
            // Different non-empty names on both sides make the merge return null instead of a
            // partial dictionary, so callers treat null as a conflict.
            Assert.Null(SyncHelper.GetMergeItemSource2Target(phone, pc));

            // Each differing key comes back with the second argument's value; all three fields
            // differ here, including Email, where the second side is empty.
            Dictionary<string, string> diff = SyncHelper.GetDataDiff(pc, phone);
            Assert.Equal(new Dictionary<string, string> { { "Name", "Kim" }, { "Tel", "010" }, { "Email", "" } }, diff);
            // Spaces inside values are ignored and an empty string equals null, so this record
            // shows no difference at all.
            Assert.Empty(SyncHelper.GetDataDiff(phone, new Dictionary<string, string> { { "Name", "K im" }, { "Tel", "010" }, { "Email", null } }));
        }

        /// <summary>A memo provider with an empty store: what SyncController does rests on its skipped list alone.</summary>
        private class EmptyProvider : GeneralProvider
        {
            /// <summary>
            /// The three store files are named after the provider id, so two providers sharing one
            /// folder keep separate files.
            /// </summary>
            public EmptyProvider(string folder, Guid id)
                : base(SYNC_DATASTORE.SYNC_DATASTORE_MEMO, id, folder, Path.Combine(folder, id + ".k"),
                    Path.Combine(folder, id + ".m"), Path.Combine(folder, id + ".t"), new PhoneConnection(1, new PhoneModel()))
            {
            }

            /// <summary>
            /// Reporting no duplicate for any item keeps first-sync matching out of play, so only
            /// the injected skips decide the outcome.
            /// </summary>
            public override FirstSyncDuplicateState CheckDuplicate(ref ItemMetadata item, object sourceItem, out object targetItem)
            {
                targetItem = null;
                return FirstSyncDuplicateState.NoDuplicate;
            }
        }

        [Fact]
        public void SyncController_RepeatsWhileFewerItemsAreSkipped()
        {
            // A fresh folder per run keeps store files from one run out of the next.
            string folder = Path.Combine(Path.GetTempPath(), "synctest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // each pass skips skips[pass] items; returns the passes made and what is left skipped
                Func<int[], Tuple<int, int>> sync = skips =>
                {
                    // New providers with new ids give every scenario empty stores and empty
                    // skipped lists.
                    EmptyProvider pc = new EmptyProvider(folder, Guid.NewGuid()), phone = new EmptyProvider(folder, Guid.NewGuid());
                    int passes = 0;
                    new SyncController().Synchronize(pc, phone, 100, "test", null, (sender, e) =>
                    {
                        // Each Uploading state marks one pass, and the skips are added there so
                        // the controller sees them when deciding whether to go again.
                        if (e.NewState == SyncOrchestratorState.Uploading)
                        {
                            // A controller that never stops repeating fails here after ten passes
                            // instead of hanging the test.
                            Assert.True(passes < 10, "the sync repeats without end");
                            // The index is clamped so the last entry repeats for every later pass;
                            // for example, {1} skips one item on each pass.
                            for (int i = 0; i < skips[Math.Min(passes, skips.Length - 1)]; i++)
                            {
                                phone.SkippedItems.Add(i.ToString());
                            }
                            passes++;
                        }
                    });
                    return Tuple.Create(passes, pc.SkippedItems.Count + phone.SkippedItems.Count);
                };

                // A pass with no skips ends the sync, and each strictly smaller skip count earns
                // another pass: 1 then 0 takes two passes, and 2, 1, 0 takes three.
                Assert.Equal(Tuple.Create(1, 0), sync(new[] { 0 }));
                Assert.Equal(Tuple.Create(2, 0), sync(new[] { 1, 0 }));
                Assert.Equal(Tuple.Create(3, 0), sync(new[] { 2, 1, 0 }));
                // a conflict that can never be resolved: the same item is skipped on every pass
                Assert.Equal(Tuple.Create(2, 1), sync(new[] { 1 }));
                // The drop from 2 to 1 earns a third pass, which skips 1 again, so the loop ends
                // at three passes with one item left.
                Assert.Equal(Tuple.Create(3, 1), sync(new[] { 2, 1 }));
            }
            finally
            {
                // Removes the folder and all provider files even when an assertion fails.
                Directory.Delete(folder, true);
            }
        }
    }
}
