using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceManagement;
using Evvinor.Plugin.SyncProviderLib;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Synchronization;
using Mono.Data.Sqlite;

namespace SyncProviderLib.Tests
{
    /// <summary>
    /// What the sync tests share: a temp folder holding the stand-in phone (and the Outlook store, if asked),
    /// the sync-state files, the host's sync flow and SQL on the phone's mirror database.
    /// </summary>
    public abstract class PhoneSyncTest : IDisposable
    {
        /// <summary>A 1x1 PNG: a contact's picture.</summary>
        protected static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

        /// <summary>
        /// Unique per instance; Dispose deletes it with everything written under it.
        /// </summary>
        protected readonly string _dir;
        protected readonly PhoneConnection _phone = new PhoneConnection(1, new PhoneModel());
        private readonly bool _outlook;

        /// <summary>Makes the folder "prefix-GUID" and points the phone there; with outlook, the Outlook store too.</summary>
        protected PhoneSyncTest(string prefix, bool outlook = false)
        {
            // The "N" format gives 32 hex digits without hyphens, so parallel or repeated runs
            // never share a folder.
            _dir = Path.Combine(Path.GetTempPath(), prefix + "-" + Guid.NewGuid().ToString("N"));
            _outlook = outlook;
            Directory.CreateDirectory(_dir);
            // A static path: it must be set before any agent or provider builds the phone's
            // database path from it.
            PimsEnvironment._appDataPath = Path.Combine(_dir, "phone");
            if (outlook)
            {
                // Set before Load, so the store is read from this test's file and not from another
                // test's.
                OutlookStore.Path = Path.Combine(_dir, "outlook-store.xml");
                OutlookStore.Load();
            }
        }

        /// <summary>
        /// Resets the shared Outlook clock, then removes the phone data, the sync state and the
        /// Outlook store.
        /// </summary>
        public virtual void Dispose()
        {
            if (_outlook)
            {
                // A test that throws between moving the clock and putting it back would otherwise
                // leave later tests saving with a shifted time.
                OutlookStore.Clock = () => DateTime.Now;
            }
            Directory.Delete(_dir, true);
        }

        /// <summary>Makes the phone's tables: each agent initialised, then disposed.</summary>
        protected void InitPhone(params DeviceDataProvider[] agents)
        {
            foreach (DeviceDataProvider agent in agents)
            {
                // The agent is disposed even when Init throws; each one only has to create its
                // tables.
                using (agent)
                {
                    agent.Init(_phone);
                }
            }
        }

        /// <summary>A provider's four sync-state paths under sync/name: folder, knowledge, metadata, tick count.</summary>
        protected string[] Files(string name)
        {
            string folder = Path.Combine(_dir, "sync", name);
            Directory.CreateDirectory(folder);
            // The order is what the provider constructors take: [0] folder, [1] knowledge, [2]
            // metadata, [3] tick count.
            return new[] { folder, Path.Combine(folder, "k"), Path.Combine(folder, "m"), Path.Combine(folder, "t") };
        }

        /// <summary>
        /// One sync as the host runs it: both sides scan (counting their changes), phone to PC, PC to phone,
        /// the queued actions sent, both disposed. Returns the changes the phone counted.
        /// </summary>
        protected int Sync(GeneralProvider pc, PhoneProvider phone)
        {
            int phoneChanges = 0;
            // The first pair scans the PC against the phone's knowledge, the second the phone
            // against the PC's.
            foreach (GeneralProvider[] pair in new[] { new GeneralProvider[] { pc, phone }, new GeneralProvider[] { phone, pc } })
            {
                uint batchSize;
                SyncKnowledge knowledge;
                object retriever;
                // pair[1] is the destination: its knowledge decides what pair[0] reports, all in
                // one batch of up to uint.MaxValue.
                pair[1].GetSyncBatchParameters(out batchSize, out knowledge);
                ChangeBatch batch = pair[0].GetChangeBatch(uint.MaxValue, knowledge, out retriever);
                // Overwritten on each pass, so after the loop it holds the count of the second
                // pass, where the phone is the source; a null batch counts as zero.
                phoneChanges = batch == null ? 0 : batch.Count();
            }
            // Raised only after both scans, so the counting passes run without it.
            pc.IsSyncStart = phone.IsSyncStart = true;

            SyncController controller = new SyncController();
            controller.Synchronize(phone, pc, 100, "test");
            controller.Synchronize(pc, phone, 100, "test");
            // Actions queued for the phone during both directions go out only now, followed by the
            // end-of-session action.
            phone.SendAction2Phone();
            phone.SendLastEndSessionAction();
            ((IDisposable)pc).Dispose();
            phone.Dispose();
            // Zero means the phone held nothing the PC's knowledge lacked.
            return phoneChanges;
        }

        /// <summary>The phone's mirror database, open.</summary>
        protected SqliteConnection Open()
        {
            // The caller owns the connection and has to dispose it.
            SqliteConnection db = new SqliteConnection("Data Source=" + DeviceDataProvider.GetDatabasePath(_phone));
            db.Open();
            return db;
        }

        /// <summary>The query's rows on the phone as "col|col" (dates as "yyyy-MM-dd HH:mm"), sorted.</summary>
        protected List<string> Rows(string sql)
        {
            List<string> rows = new List<string>();
            using (SqliteConnection db = Open())
            using (SqliteDataReader reader = new SqliteCommand(sql, db).ExecuteReader())
            {
                while (reader.Read())
                {
                    // Dates are cut to the minute; DBNull goes through Convert.ToString as "", so
                    // a null column shows as an empty field, as in "Standup|0|".
                    rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i) is DateTime
                        ? ((DateTime)reader.GetValue(i)).ToString("yyyy-MM-dd HH:mm") : Convert.ToString(reader.GetValue(i)))));
                }
            }
            // Sorted so asserts do not depend on the order the database returns rows in.
            rows.Sort();
            return rows;
        }

        /// <summary>Runs a statement on the phone's mirror database.</summary>
        protected void Execute(string sql)
        {
            using (SqliteConnection db = Open())
            {
                new SqliteCommand(sql, db).ExecuteNonQuery();
            }
        }
    }
}
