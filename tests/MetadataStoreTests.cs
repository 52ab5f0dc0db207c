/*
 * Checks MetadataStore alone, with no phone or Outlook: a save and load round trip over contact,
 * group, schedule and memo metadata, and the duplicate searches used on a first sync. Each test
 * builds items with the Item helper and stores them through SetItemInfo. It then queries them by
 * item id, by SUID or by content. Every test writes its files under a private temp folder that the
 * constructor makes and Dispose deletes.
 */
using System;
using System.IO;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Plugin.SyncProviderLib;
using Microsoft.Synchronization;
using Xunit;

namespace SyncProviderLib.Tests
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own folder and no store file is
    /// shared between tests.
    /// </summary>
    public class MetadataStoreTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "mdtest-" + Guid.NewGuid().ToString("N"));

        public MetadataStoreTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Builds metadata of any kind with a fresh random item id, so two calls never share an id.
        /// The creation and change version are both set to the given tick, and the SUID is the key
        /// the string lookups search.
        /// </summary>
        private static T Item<T>(string suid, ulong tick) where T : ItemMetadata, new()
        {
            T item = new T();
            item.ItemId = new SyncId(new SyncGlobalId(0, Guid.NewGuid()));
            item.CreationVersion = new SyncVersion(0, tick);
            item.ChangeVersion = new SyncVersion(0, tick);
            item.Suid = suid;
            item.LastWriteTimeUtc = new DateTime(2026, 1, 2, 3, 4, 5);
            return item;
        }

        [Fact]
        public void SaveAndLoad_KeepsEveryKindAndDropsTombstones()
        {
            string path = Path.Combine(_dir, "meta.dat");
            MetadataStore store = new MetadataStore();
            store.Create(path);

            ItemContactMetadata contact = Item<ItemContactMetadata>("1", 1);
            contact.Uri = "Kim Minsu";
            contact.MobileNumberUri = "010-1234-5678";
            contact.ItemOldData = new PhonebookItem();
            ItemGroupMetadata group = Item<ItemGroupMetadata>("2", 2);
            group.Uri = "Family";
            group.ItemOldData = new PhoneBookGroupItem();
            ItemScheduleMetadata schedule = Item<ItemScheduleMetadata>("3", 3);
            schedule.Subject = "Dentist";
            schedule.StartTime = new DateTime(2026, 3, 1, 9, 0, 0);
            schedule.ItemOldData = new CalendarItem { Subject = "Dentist", CalendarType = CalendarEnumType.APPOINTMENT };
            ItemMemoMetadata memo = Item<ItemMemoMetadata>("4", 4);
            memo.Body = "buy milk";
            memo.ItemOldData = new MemoItem { Content = "buy milk" };
            ItemMemoMetadata deleted = Item<ItemMemoMetadata>("5", 5);
            deleted.IsTombstone = true;
            foreach (ItemMetadata item in new ItemMetadata[] { contact, group, schedule, memo, deleted })
            {
                store.SetItemInfo(item);
            }

            ItemMetadata found;
            // Before saving, the tombstone is still reachable by its item id but not by its SUID:
            // the SUID lookup passes over deleted items.
            Assert.True(store.TryGetItem(deleted.ItemId, out found));
            Assert.False(store.TryGetItem("5", out found));

            store.Save();
            MetadataStore loaded = new MetadataStore();
            Assert.True(loaded.Load(path));

            // Five items were stored; only the four live ones are written, so the tombstone is
            // gone after the load.
            Assert.Equal(4, loaded.NumEntries);
            Assert.False(loaded.TryGetItem(deleted.ItemId, out found));
            Assert.True(loaded.TryGetItem(contact.ItemId, out found));
            ItemContactMetadata loadedContact = (ItemContactMetadata)found;
            Assert.Equal("Kim Minsu", loadedContact.Uri);
            Assert.Equal(new SyncVersion(0, 1), loadedContact.ChangeVersion);
            // The loaded contact has no ItemOldData and comes back marked as mapped, while the
            // schedule and memo below keep the ItemOldData fields the test checks.
            Assert.Null(loadedContact.ItemOldData);
            Assert.True(loadedContact.MappedItem);
            // Groups and schedules are found through their own SUID lookups, TryGetItemGroup and
            // TryGetItemCalendar.
            Assert.True(loaded.TryGetItemGroup("2", out found));
            Assert.Equal("Family", ((ItemGroupMetadata)found).Uri);
            Assert.True(loaded.TryGetItemCalendar("3", out found));
            Assert.Equal("Dentist", ((ItemScheduleMetadata)found).ItemOldData.Subject);
            Assert.True(loaded.TryGetItem("4", out found));
            Assert.Equal("buy milk", ((ItemMemoMetadata)found).ItemOldData.Content);
        }

        [Fact]
        public void DuplicateContact_MatchesOnlyTheKeysTheSettingSelects()
        {
            MetadataStore store = new MetadataStore();
            store.Create(Path.Combine(_dir, "dup.dat"));
            ItemContactMetadata contact = Item<ItemContactMetadata>("7", 1);
            contact.Uri = "Kim Minsu";
            contact.MobileNumberUri = "010-1234-5678";
            contact.EmailAddressUri = "minsu@example.com";
            store.SetItemInfo(contact);

            ItemMetadata found;
            // With Email off, the name and number match although the query drops the space and the
            // dashes and brings a different address, so the comparison ignores those separators.
            SettingInfo nameAndTel = new SettingInfo { Name = true, Tel = true, Email = false };
            Assert.True(store.TryGetDuplicateItem("KimMinsu", "01012345678", "other@example.com", out found, nameAndTel));
            Assert.Equal(contact.ItemId, found.ItemId);

            SettingInfo all = new SettingInfo { Name = true, Tel = true, Email = true };
            // With all three keys on, one differing key, the address here or the name on the next
            // line, is enough to find nothing.
            Assert.False(store.TryGetDuplicateItem("Kim Minsu", "010-1234-5678", "other@example.com", out found, all));
            Assert.False(store.TryGetDuplicateItem("Lee Minsu", "010-1234-5678", "minsu@example.com", out found, all));

            // an item already matched in this sync is not offered again
            contact.MappedItem = true;
            store.SetItemInfo(contact);
            Assert.False(store.TryGetDuplicateItem("Kim Minsu", "010-1234-5678", "minsu@example.com", out found, all));
        }

        [Fact]
        public void DuplicateScheduleAndMemo_IgnoreSpacesAndCutToTheMaxLength()
        {
            MetadataStore store = new MetadataStore();
            store.Create(Path.Combine(_dir, "dupcal.dat"));
            ItemScheduleMetadata schedule = Item<ItemScheduleMetadata>("8", 1);
            schedule.Subject = "Team meeting";
            schedule.StartTime = new DateTime(2026, 3, 1, 9, 0, 0);
            schedule.EndTime = new DateTime(2026, 3, 1, 10, 0, 0);
            schedule.ItemOldData = new CalendarItem { CalendarType = CalendarEnumType.APPOINTMENT };
            store.SetItemInfo(schedule);
            ItemMemoMetadata memo = Item<ItemMemoMetadata>("9", 2);
            memo.Body = "call the bank tomorrow";
            store.SetItemInfo(memo);

            ItemMetadata found;
            // The first of the two numbers is the subject length limit: with 12, only the first 12
            // characters of the query subject count, and those equal the stored subject, so the
            // suffix is ignored. The hours differ from the stored item and it still matches.
            Assert.True(store.TryGetDuplicateItem("Team meeting (moved)", new DateTime(2026, 3, 1, 14, 0, 0), new DateTime(2026, 3, 1, 15, 0, 0),
                false, CalendarEnumType.APPOINTMENT, 12, 100, out found));
            Assert.False(store.TryGetDuplicateItem("Team meeting", new DateTime(2026, 3, 2, 9, 0, 0), new DateTime(2026, 3, 2, 10, 0, 0),
                false, CalendarEnumType.APPOINTMENT, 100, 100, out found));
            Assert.False(store.TryGetDuplicateItem("Team meeting", new DateTime(2026, 3, 1, 9, 0, 0), new DateTime(2026, 3, 1, 10, 0, 0),
                false, CalendarEnumType.TODO, 100, 100, out found));

            // With a limit of 11, the stored body and the query both start with callthebank once
            // spaces are dropped, so they match; with 100 the differing endings keep the next
            // query apart.
            Assert.True(store.TryGetDuplicateItem("callthe bank", 11, out found));
            Assert.False(store.TryGetDuplicateItem("call the bank today", 100, out found));
        }
    }
}
