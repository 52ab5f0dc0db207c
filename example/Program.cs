using System;
using System.IO;
using System.Linq;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceManagement;
using Evvinor.Plugin.SyncProviderLib;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Synchronization;

namespace SyncExample
{
    /// <summary>
    /// What the suite's main application does for one job: it builds the phone connection, creates the
    /// PC-side and phone-side providers, syncs both ways, sends the queued actions to the phone, disposes
    /// the providers and prints what each side now holds.
    /// </summary>
    internal static partial class Program
    {
        /// <summary>
        /// Returns 0 when a job ran and 2 for a usage error or an unknown job. For crypt and login
        /// it returns whatever their runners return.
        /// </summary>
        private static int Main(string[] args)
        {
            // Every form needs at least two arguments, so even crypt and login are refused with
            // fewer.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: SyncExample <memo|calendar|task|contact|contact-groups|music|photo|video|podcast|ebook|ringtone|wincontacts|wab> <workdir> [--memdb] [--memdbex] [--range yyyy-MM-dd yyyy-MM-dd] [--backup] [--folder <wab folder>]");
                Console.WriteLine("       SyncExample <google|yahoo> <workdir> <account> <password> [--memdb]");
                Console.WriteLine("       SyncExample login <GOOGLE|YAHOO> <account> <password>");
                Console.WriteLine("       SyncExample crypt <text>");
                return 2;
            }

            // These two are handled before the work folder is made, so they create no files and
            // load no store.
            if (args[0] == "crypt")
            {
                return RunCrypt(args);
            }
            if (args[0] == "login")
            {
                return RunLogin(args);
            }

            string job = args[0];
            // Made absolute so every path built from it stays valid whatever the current directory
            // is.
            string workdir = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(workdir);
            // These are set before any provider is built, so every job below works only inside the
            // work folder.
            PimsEnvironment._appDataPath = Path.Combine(workdir, "phone");
            OutlookStore.Path = Path.Combine(workdir, "outlook-store.xml");
            // The store is loaded once here, even for jobs that never touch it.
            OutlookStore.Load();

            switch (job)
            {
                case "memo":
                case "calendar":
                case "task":
                    return RunPim(job, workdir, args);
                case "contact":
                case "contact-groups":
                    return RunContact(job, workdir, args);
                case "music":
                case "photo":
                case "video":
                case "podcast":
                case "ebook":
                case "ringtone":
                    return RunMedia(job, workdir, args);
                case "wincontacts":
                case "wab":
                    return RunWindows(job, workdir, args);
                case "google":
                    return RunGoogle(workdir, args);
                case "yahoo":
                    return RunYahoo(workdir, args);
            }

            Console.WriteLine("unknown job: " + job);
            return 2;
        }

        /// <summary>The phone as the host sees it after it connected; the model's options come from the command line.</summary>
        private static PhoneConnection ConnectPhone(string[] args)
        {
            PhoneModel model = new PhoneModel();
            // The flags may stand anywhere in the arguments; each is looked up only by its text.
            if (Array.IndexOf(args, "--memdb") >= 0)
            {
                model.UseMemDB = true;
            }
            if (Array.IndexOf(args, "--memdbex") >= 0)
            {
                model.UseMemDBEx = true;
            }
            return new PhoneConnection(1, model);
        }

        /// <summary>The files a provider keeps its sync state in, and its replica id.</summary>
        private class ReplicaFiles
        {
            public readonly string Folder;
            public readonly Guid ReplicaId;

            public ReplicaFiles(string workdir, string name)
            {
                Folder = Path.Combine(workdir, "sync", name);
                Directory.CreateDirectory(Folder);
                // The id is kept in the folder, so a rerun reuses it. GeneralProvider refuses
                // stored knowledge whose replica id differs.
                if (!SyncHelper.TryGetReplicaId(Folder, out ReplicaId))
                {
                    ReplicaId = Guid.NewGuid();
                    SyncHelper.SetReplicaId(Folder, ReplicaId);
                }
            }

            public string Knowledge { get { return Path.Combine(Folder, "knowledge.dat"); } }
            public string Metadata { get { return Path.Combine(Folder, "metadata.dat"); } }
            public string TickCount { get { return Path.Combine(Folder, "tickcount.dat"); } }
        }

        /// <summary>
        /// Counts the changes the source would send, as the suite shows them before a sync starts. With
        /// IsSyncStart still false this is where each provider scans its own store.
        /// </summary>
        private static int CountChanges(GeneralProvider source, GeneralProvider destination)
        {
            uint batchSize;
            SyncKnowledge knowledge;
            object retriever;
            destination.GetSyncBatchParameters(out batchSize, out knowledge);
            // uint.MaxValue lets every change fit in one batch, so a single call gives the full
            // count.
            ChangeBatch batch = source.GetChangeBatch(uint.MaxValue, knowledge, out retriever);
            // GetChangeBatch answers null when the session was cancelled or failed, and that is
            // counted here as no changes.
            return batch == null ? 0 : batch.Count();
        }

        /// <summary>
        /// Both providers scan their stores, then the phone is synced to the PC, the PC side to the phone
        /// and the phone's queued actions are sent; both providers are disposed (the phone provider then
        /// reads back the ids the phone gave).
        /// </summary>
        private static void SyncBothWays(GeneralProvider pc, PhoneProvider phone)
        {
            SyncController controller = new SyncController();
            try
            {
                // Counting runs while IsSyncStart is still false, which is what makes each
                // provider scan its store. It must come before the flag is set.
                Console.WriteLine("changes: PC {0}, phone {1}", CountChanges(pc, phone), CountChanges(phone, pc));
                // From here on only the provider that received the first pass rescans, and it does
                // so before it sends its own changes.
                pc.IsSyncStart = phone.IsSyncStart = true;

                // The phone's changes reach the PC before the PC's changes go the other way.
                controller.Synchronize(phone, pc, 100, "example");
                Console.WriteLine("phone -> PC: added {0}, updated {1}, deleted {2}, error {3}",
                    pc.AddedCount, pc.UpdatedCount, pc.DeletedCount, pc.ErrorReason);

                controller.Synchronize(pc, phone, 100, "example");
                // The queued actions are sent here only for phones that cannot take actions
                // directly. The end-of-session action follows in both cases.
                if (!phone.SupportDirectSendAction)
                {
                    phone.SendAction2Phone();
                }
                phone.SendLastEndSessionAction();
                Console.WriteLine("PC -> phone: added {0}, updated {1}, deleted {2}, error {3}",
                    phone.AddedCount, phone.UpdatedCount, phone.DeletedCount, phone.ErrorReason);
            }
            finally
            {
                ((IDisposable)pc).Dispose();
                // Both providers are disposed in the finally, so they are released even when a
                // sync throws.
                phone.Dispose();
            }
        }
    }
}
