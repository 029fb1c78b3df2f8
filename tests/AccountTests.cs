using System.Linq;
using Xunit;

namespace ClearpostNative.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another. This keeps them from racing on the
    /// shared mail host's mailboxes.
    /// </summary>
    [Collection("mail host")]
    public sealed class AccountTests
    {
        [Fact]
        public void TestImapFindsSavedPasswordAndReportsServerRefusal()
        {
            using (TempStore temp = new TempStore())
            {
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example", MailHost.AlicePassword);
                NativeImapResult passed = temp.Store.TestImap(alice);
                Assert.True(passed.Ok, passed.Error);
                // The count is the six folders that the next test lists by role.
                Assert.Equal(6, passed.Folders.Count);

                temp.Store.UpdateAccount(alice, "wrong-password");
                // The refusal asserted below shows that saving an empty password does not bring
                // back the working one.
                temp.Store.UpdateAccount(alice, "");
                NativeImapResult refused = temp.Store.TestImap(alice);
                Assert.False(refused.Ok);
                Assert.Contains("authentication failed", refused.Error.ToLowerInvariant());
            }
        }

        [Fact]
        public void DiscoverFoldersSavesRolesAndServerPathsAndKeepsSyncState()
        {
            using (TempStore temp = new TempStore())
            {
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example", MailHost.AlicePassword);
                // INBOX is on the server and already has a sync time, so it keeps its state and
                // later reports "Newest". "Gone" is not on the server and drops out of the list.
                // Sent has no row, so it starts with a full backfill.
                temp.Sql("INSERT INTO folders (account_id, raw_path, name, synced_at) VALUES ($a, 'INBOX', 'Inbox', 5), ($a, 'Gone', 'Gone', 5)", ("$a", alice.Id));
                Assert.True(temp.Store.DiscoverFolders(alice).Ok);
                var folders = temp.Store.LoadFolders(alice.Id).Select(folder => folder.Name + "/" + folder.Role + "/" + folder.RawPath);
                Assert.Equal(new[] { "Inbox/inbox/INBOX", "Sent/sent/Sent", "Drafts/drafts/Drafts", "Trash/trash/Trash", "Junk/junk/Junk", "Archive/archive/Archive" }, folders);

                temp.Store.ProcessSendReceive();
                var synced = temp.Store.LoadDiagnostics().RecentSync;
                Assert.StartsWith("Newest ", synced.Single(row => row.Operation == "sync Inbox").Detail);
                Assert.StartsWith("Full backfill", synced.Single(row => row.Operation == "sync Sent").Detail);
            }
        }

        [Fact]
        public void DeleteAccountLeavesNoRowAndNoCredential()
        {
            using (TempStore temp = new TempStore())
            {
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example", "secret");
                NativeAccount bob = temp.AddAccount("bob@example.test", "Bob", "secret");
                temp.Store.SaveSignature(alice.Id, "Alice");
                temp.Sql("INSERT INTO folders (account_id, raw_path, name) VALUES ($a, 'INBOX', 'Inbox')", ("$a", alice.Id));
                temp.Sql("INSERT INTO messages (id, account_id, folder) VALUES ('m1', $a, 'Inbox')", ("$a", alice.Id));
                temp.Sql("INSERT INTO outbox (id, account_id, idempotency_key) VALUES ('o1', $a, 'k')", ("$a", alice.Id));
                // Build the search index while alice's message exists. The zero at the end shows
                // the delete left nothing for a repair to do.
                temp.Store.RepairFts();

                temp.Store.DeleteAccount(alice.Id);

                Assert.Equal(new[] { bob.Id }, temp.Store.LoadAccounts().Select(account => account.Id));
                Assert.False(WindowsCredentialStore.HasPassword(alice.Id));
                Assert.True(WindowsCredentialStore.HasPassword(bob.Id));
                Assert.Equal("", temp.Store.LoadSignature(alice.Id));
                Assert.Empty(temp.Store.LoadFolders(alice.Id));
                // With no account or folder filter, the list is empty only if bob has no messages
                // and all of alice's are gone.
                Assert.Empty(temp.Store.LoadMessages(null, null, ""));
                Assert.Empty(temp.Store.LoadOutboxItems());
                Assert.Equal(0, temp.Store.RepairFts());
            }
        }
    }
}
