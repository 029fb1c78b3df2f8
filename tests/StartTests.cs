using System.Linq;
using Xunit;

namespace ClearpostNative.Tests
{
    public sealed class StartTests
    {
        [Fact]
        public void NewDatabaseGetsSchemaAndMainWindowReadsAccountFolderAndMessage()
        {
            using (TempStore temp = new TempStore())
            {
                NativeAccount account = temp.AddAccount("alice@example.test", "Alice Example");
                temp.Sql("INSERT INTO folders (account_id, raw_path, name, role) VALUES ($a, 'INBOX', 'Inbox', 'inbox')", ("$a", account.Id));
                temp.Sql("INSERT INTO messages (id, account_id, folder, raw_folder, uid, sender, sender_email, subject, time_label, message_date, body) "
                    + "VALUES ('m1', $a, 'Inbox', 'INBOX', '1', 'Bob', 'bob@example.test', 'Hello', 'Dec 1 9:00 AM', 100, 'Body text')", ("$a", account.Id));

                Assert.Equal("Alice Example <alice@example.test>", temp.Store.LoadAccounts().Single().DisplayName);
                NativeFolder folder = temp.Store.LoadFolders(account.Id).Single();
                Assert.Equal(("Inbox", "inbox"), (folder.Name, folder.Role));
                NativeMessage message = temp.Store.LoadMessages(account.Id, "Inbox", "").Single();
                Assert.Equal(("Hello", "Dec 1 9:00 AM", true), (message.Subject, message.Received, message.HasImapUid));
                Assert.Single(temp.Store.LoadMessages(account.Id, null, ""));
                Assert.False(temp.Store.GetBooleanSetting("native.timer_sync_enabled", false));
            }
        }
    }
}
