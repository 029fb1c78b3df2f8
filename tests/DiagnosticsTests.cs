/*
 * Checks the store's diagnostics and maintenance calls against rows written straight into a
 * temporary database with raw SQL. It also checks the plain-text readiness report, which is built
 * from accounts, stored credentials and settings. Each test seeds known counts and reads them back
 * through the store. It then runs the maintenance calls one after another on the same database, so
 * each later assertion depends on the steps before it.
 */
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ClearpostNative.Tests
{
    public sealed class DiagnosticsTests
    {
        [Fact]
        public void CountsBackupRepairAndHistoryFollowTheStoredRows()
        {
            using (TempStore temp = new TempStore())
            {
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example");
                temp.Sql("INSERT INTO folders (account_id, raw_path, name, role) VALUES ($a, 'INBOX', 'Inbox', 'inbox'), ($a, 'Sent', 'Sent', 'sent')", ("$a", alice.Id));
                temp.Sql("INSERT INTO messages (id, account_id, folder, subject, body) VALUES ('m1', $a, 'Inbox', 'Invoice', 'zebra crossing'), ('m2', $a, 'Inbox', 'Hello', 'hi')", ("$a", alice.Id));
                // Four outbox rows spread over the statuses so each counter gets its own value:
                // one pending, two error, one needs-review and none sending.
                temp.Sql("INSERT INTO outbox (id, account_id, status, idempotency_key) VALUES ('o1', $a, 'pending', 'k1'), ('o2', $a, 'error', 'k2'), ('o3', $a, 'error', 'k3'), ('o4', $a, 'needs-review', 'k4')", ("$a", alice.Id));
                temp.Sql("INSERT INTO actions (account_id, message_id, uid, status) VALUES ($a, 'm1', '1', 'pending'), ($a, 'm1', '1', 'error')", ("$a", alice.Id));
                temp.Sql("INSERT INTO sync_history (account_id, operation, status, detail, created_at) VALUES ($a, 'sync Inbox', 'ok', 'first', 1), ($a, 'sync Sent', 'error', 'second', 2)", ("$a", alice.Id));

                NativeDiagnosticsSnapshot snapshot = temp.Store.LoadDiagnostics();
                // The tuple holds accounts, folders and messages, then outbox pending, sending,
                // error and review, then actions pending and error; each expected value follows
                // the inserts above.
                Assert.Equal((1, 2, 2, 1, 0, 2, 1, 1, 1), (snapshot.AccountCount, snapshot.FolderCount, snapshot.MessageCount, snapshot.OutboxPending, snapshot.OutboxSending,
                    snapshot.OutboxError, snapshot.OutboxReview, snapshot.ActionPending, snapshot.ActionError));
                // Recent sync rows come newest first by created_at, so the row stamped 2 precedes
                // the row stamped 1.
                Assert.Equal(new[] { "second", "first" }, snapshot.RecentSync.Select(row => row.Detail));
                Assert.Equal("alice@example.test", snapshot.RecentSync[0].AccountEmail);

                string backup = temp.Store.BackupDatabase();
                Assert.Equal(Path.Combine(temp.Folder, "backups"), Path.GetDirectoryName(backup));
                // Opening the backup file as a store of its own proves it is a usable copy that
                // holds both inbox messages.
                Assert.Equal(2, new NativeStore(backup).LoadMessages(alice.Id, "Inbox", "").Count);

                // Messages inserted with raw SQL are not yet in the full-text index, so a body
                // word finds nothing until RepairFts rebuilds the index; the rebuild reports both
                // messages.
                Assert.Empty(temp.Store.LoadMessages(alice.Id, null, "zebra"));
                Assert.Equal(2, temp.Store.RepairFts());
                Assert.Equal("m1", temp.Store.LoadMessages(alice.Id, null, "zebra").Single().Id);

                // Integrity check, compaction and history clearing run in this order on the live
                // store; afterwards both messages remain and exactly the two sync rows are
                // deleted.
                Assert.Equal("ok", temp.Store.RunIntegrityCheck());
                temp.Store.CompactDatabase();
                Assert.Equal(2, temp.Store.ClearSyncHistory());
                Assert.Empty(temp.Store.LoadDiagnostics().RecentSync);
                Assert.Equal(2, temp.Store.LoadMessages(alice.Id, null, "").Count);
            }
        }

        [Fact]
        public void ReadinessReportNamesAMissingCredentialAndTheSyncSettings()
        {
            using (TempStore temp = new TempStore())
            {
                temp.AddAccount("alice@example.test", "Alice Example");
                temp.AddAccount("bob@example.test", "Bob Example", "secret");
                temp.Store.SetSetting("native.timer_sync_enabled", "1");

                string report = temp.Store.BuildReadinessReport();

                // Takes the text from the first account heading up to the second, so the
                // credential and send lines checked next belong to the account without a password;
                // this relies on the first account being listed before the second.
                string alice = report.Substring(report.IndexOf("Account: Alice"), report.IndexOf("Account: Bob") - report.IndexOf("Account: Alice"));
                Assert.Contains("Credential: missing", alice);
                Assert.Contains("Ready to send: no", alice);
                Assert.Contains("Credential: stored", report.Substring(report.IndexOf("Account: Bob")));
                // Only the timer setting was written, so startup sync reads as off by default.
                Assert.Contains("Timer sync: on; startup sync: off", report);
                string path = Path.Combine(temp.Folder, "readiness.txt");
                temp.Store.ExportReadinessReport(path);
                Assert.Contains("Credential: missing", File.ReadAllText(path));
            }
        }
    }
}
