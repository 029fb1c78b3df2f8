/*
 * Starts from a new database and checks that the store reads back accounts, folders, messages and
 * settings, then drives the main window through its buttons. The window test points XDG_DATA_HOME
 * at the temporary folder so that the form, which is given no path, opens the database created
 * there; the variable is restored in a finally block. Controls walks the whole control tree depth
 * first, and Click presses the first button that matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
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

                // DisplayName combines the account name with its address in angle brackets.
                Assert.Equal("Alice Example <alice@example.test>", temp.Store.LoadAccounts().Single().DisplayName);
                NativeFolder folder = temp.Store.LoadFolders(account.Id).Single();
                Assert.Equal(("Inbox", "inbox"), (folder.Name, folder.Role));
                NativeMessage message = temp.Store.LoadMessages(account.Id, "Inbox", "").Single();
                Assert.Equal(("Hello", "Dec 1 9:00 AM", true), (message.Subject, message.Received, message.HasImapUid));
                Assert.Single(temp.Store.LoadMessages(account.Id, null, ""));
                // A setting that was never written returns the supplied default.
                Assert.False(temp.Store.GetBooleanSetting("native.timer_sync_enabled", false));
            }
        }

        [Fact]
        public void MainWindowKeepsTheOpenAccountAndFolderThroughSendReceive()
        {
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // The database goes under a ClearpostNative subfolder so that, once XDG_DATA_HOME
            // points at the temporary folder, the form opens this file.
            using (TempStore temp = new TempStore(Path.Combine("ClearpostNative", "clearpost-native.db")))
            {
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example");
                NativeAccount bob = temp.AddAccount("bob@example.test", "Bob Example");
                foreach (NativeAccount account in new[] { alice, bob })
                {
                    temp.Sql("INSERT INTO folders (account_id, raw_path, name, role) VALUES ($a, 'INBOX', 'Inbox', 'inbox'), ($a, 'Archive', 'Archive', 'archive')", ("$a", account.Id));
                    // Each account gets one archived message whose id is its address, so the grid
                    // shows which account's folder is open.
                    temp.Sql("INSERT INTO messages (id, account_id, folder, raw_folder, subject, message_date) VALUES ($id, $a, 'Archive', 'Archive', 'Filed', 100)", ("$id", account.Email), ("$a", account.Id));
                }
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp.Folder);
                try
                {
                    using (NativeMailForm form = new NativeMailForm())
                    {
                        form.Show();
                        // Account and folder buttons carry their object in Tag, which is how the
                        // matching button is found.
                        Click(form, button => button.Tag is NativeAccount account && account.Id == bob.Id);
                        Click(form, button => button.Tag is NativeFolder folder && folder.Name == "Archive");
                        Click(form, button => button.Text == "Send/receive");

                        // After send-receive the grid still lists only the second account's
                        // archived message, so the open account and folder survived the refresh.
                        DataGridView grid = Controls(form).OfType<DataGridView>().Single();
                        Assert.Equal(new[] { "bob@example.test" }, grid.Rows.Cast<DataGridViewRow>().Select(row => ((NativeMessage)row.DataBoundItem).Id));
                    }
                }
                finally
                {
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                }
            }
        }

        private static void Click(Control form, Func<Button, bool> match)
        {
            // First throws when no button matches, which fails the test.
            Controls(form).OfType<Button>().First(match).PerformClick();
        }

        private static IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                // Yields each parent before its children, recursing through every nested
                // container.
                foreach (Control inner in Controls(child)) yield return inner;
            }
        }
    }
}
