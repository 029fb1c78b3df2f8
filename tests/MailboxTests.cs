/*
 * Runs the store against a real local mail server. Messages are delivered with sendmail and
 * fetched by ProcessSendReceive. Local reads, flags and moves are then pushed back, and the server
 * side is checked through doveadm. The collection attribute places these tests in the non-parallel
 * mail host collection, because they share the server mailboxes. Unique subjects keep each test's
 * messages apart from mail left behind by earlier tests. The last test needs no server: it checks
 * the search syntax against rows inserted directly.
 */
using System;
using System.Linq;
using Xunit;

namespace ClearpostNative.Tests
{
    [Collection("mail host")]
    public sealed class MailboxTests
    {
        /// <summary>
        /// Appends the first eight hex digits of a new GUID, which makes a subject distinct enough
        /// for a contains search on the server.
        /// </summary>
        internal static string Unique(string subject)
        {
            return subject + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        internal static string Raw(string from, string to, string subject, string body)
        {
            // Builds a minimal message with bare newline line ends. The zzz offset, for example
            // +01:00, puts its colon at index 29 of this format, so removing that character gives
            // the +0100 form that mail Date headers use.
            return "From: " + from + "\nTo: " + to + "\nSubject: " + subject + "\nDate: " + DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss zzz").Remove(29, 1) + "\n\n" + body + "\n";
        }

        [Fact]
        public void SendReceiveStoresDeliveredMailWithSenderSubjectAndBody()
        {
            using (TempStore temp = new TempStore())
            {
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example", MailHost.AlicePassword);
                string subject = Unique("Welcome");
                MailHost.Deliver("alice@example.test", Raw("Bob Example <bob@example.test>", "alice@example.test", subject, "The quarterly numbers are attached."), subject);
                string wrapped = Unique("Wrapped");
                // Extra header lines ride in after the subject text and make the message
                // quoted-printable UTF-8. The body has a soft line break (=\n) and an encoded é,
                // so the stored body proves both were decoded.
                MailHost.Deliver("alice@example.test", Raw("bob@example.test", "alice@example.test", wrapped + "\nMIME-Version: 1.0\nContent-Type: text/plain; charset=utf-8\nContent-Transfer-Encoding: quoted-printable",
                    "One long line that the sender wrap=\nped: caf=C3=A9."), wrapped);

                NativeQueueProcessResult result = temp.Store.ProcessSendReceive();

                Assert.Equal(0, result.Failed);
                Assert.Contains("6 folder(s) synced", result.Summary);
                NativeMessage message = temp.Store.LoadMessages(alice.Id, "Inbox", "").Single(item => item.Subject == subject);
                // The display name and the address are split out of the From header, and newly
                // fetched mail arrives unread.
                Assert.Equal(("Bob Example", "bob@example.test", "Inbox", false), (message.Sender, message.SenderEmail, message.Folder, message.IsRead));
                Assert.Contains("The quarterly numbers are attached.", message.Body);
                // The stored body carries the To header line as well as the message text.
                Assert.Contains("To: alice@example.test", message.Body);
                Assert.Contains("One long line that the sender wrapped: café.", temp.Store.LoadMessages(alice.Id, "Inbox", "").Single(item => item.Subject == wrapped).Body);
                Assert.True(message.HasImapUid);
                Assert.Contains(temp.Store.LoadDiagnostics().RecentSync, row => row.Operation == "sync Inbox" && row.Status == "ok");
            }
        }

        [Fact]
        public void MarkReadAndArchiveReachTheServerAndTheMessageIsListedOnce()
        {
            using (TempStore temp = new TempStore())
            {
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example", MailHost.AlicePassword);
                string subject = Unique("Archive me");
                MailHost.Deliver("alice@example.test", Raw("bob@example.test", "alice@example.test", subject, "Keep this."), subject);
                temp.Store.ProcessSendReceive();
                NativeMessage message = temp.Store.LoadMessages(alice.Id, "Inbox", "").Single(item => item.Subject == subject);

                // Marking read and flagged, then moving, only queues actions locally; the message
                // leaves the local inbox at once, before any server contact.
                temp.Store.UpdateMessageState(message.Id, true, true);
                temp.Store.UpdateMessageFolder(message.Id, "Archive");
                Assert.DoesNotContain(temp.Store.LoadMessages(alice.Id, "Inbox", ""), item => item.Subject == subject);
                // The second send-receive drains the queue. Afterwards no actions remain, the
                // server inbox no longer has the message, and the Archive mailbox holds it with
                // both the Seen and Flagged flags.
                NativeQueueProcessResult result = temp.Store.ProcessSendReceive();

                Assert.Equal(0, result.PendingActions);
                Assert.False(MailHost.Holds("alice@example.test", "INBOX", subject));
                Assert.NotEqual("", MailHost.Doveadm("search -u alice@example.test mailbox Archive SEEN FLAGGED subject \"" + subject + "\"").Trim());
                // Single throws on a duplicate, so this proves the message is listed once across
                // all folders, in Archive, with its flags and a server UID after the resync.
                NativeMessage archived = temp.Store.LoadMessages(alice.Id, null, "").Single(item => item.Subject == subject);
                Assert.Equal(("Archive", true, true, true), (archived.Folder, archived.IsRead, archived.IsFlagged, archived.HasImapUid));
            }
        }

        [Fact]
        public void MessageMovedAgainBeforeSendReceiveEndsOnceWhereItWasLastPut()
        {
            using (TempStore temp = new TempStore())
            {
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example", MailHost.AlicePassword);
                string back = Unique("Zebra crossing meeting"), trashed = Unique("Trash me later");
                MailHost.Deliver("alice@example.test", Raw("bob@example.test", "alice@example.test", back, "Back again."), back);
                MailHost.Deliver("alice@example.test", Raw("bob@example.test", "alice@example.test", trashed, "Gone."), trashed);
                temp.Store.ProcessSendReceive();
                // Looks a message up across all folders by subject, throwing if it is missing or
                // listed twice.
                Func<string, NativeMessage> listed = subject => temp.Store.LoadMessages(alice.Id, null, "").Single(item => item.Subject == subject);

                // Each message is moved twice before syncing. One ends where it started, and the
                // other passes through Archive to Trash; only the last placement should reach the
                // server.
                temp.Store.UpdateMessageFolder(listed(back).Id, "Archive");
                temp.Store.UpdateMessageFolder(listed(back).Id, "Inbox");
                temp.Store.UpdateMessageFolder(listed(trashed).Id, "Archive");
                temp.Store.UpdateMessageFolder(listed(trashed).Id, "Trash");
                NativeQueueProcessResult result = temp.Store.ProcessSendReceive();

                Assert.Equal(0, result.PendingActions);
                // For each mailbox, the returned message must sit in INBOX only and the trashed
                // one in Trash only, so no copy was left in a folder it passed through.
                foreach (string mailbox in new[] { "INBOX", "Archive", "Trash" })
                {
                    Assert.Equal(mailbox == "INBOX", MailHost.Holds("alice@example.test", mailbox, back));
                    Assert.Equal(mailbox == "Trash", MailHost.Holds("alice@example.test", mailbox, trashed));
                }
                Assert.Equal(("Inbox", true), (listed(back).Folder, listed(back).HasImapUid));
                Assert.Equal(("Trash", true), (listed(trashed).Folder, listed(trashed).HasImapUid));
            }
        }

        [Fact]
        public void ServerDownRecordsSyncErrorAndKeepsTheQueuedActionWaiting()
        {
            using (TempStore temp = new TempStore())
            {
                // IMAP port 1 is expected to have no server listening, so the sync of the seeded
                // inbox fails.
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example", "secret", imapPort: 1);
                temp.Sql("INSERT INTO folders (account_id, raw_path, name, role) VALUES ($a, 'INBOX', 'Inbox', 'inbox')", ("$a", alice.Id));
                // m1 has a server folder and UID, so marking it read queues a server action; m2 is
                // local only and queues none.
                temp.Sql("INSERT INTO messages (id, account_id, folder, raw_folder, uid, subject) VALUES ('m1', $a, 'Inbox', 'INBOX', '7', 'Synced')", ("$a", alice.Id));
                temp.Sql("INSERT INTO messages (id, account_id, folder, subject) VALUES ('m2', $a, 'Inbox', 'Local only')", ("$a", alice.Id));
                temp.Store.UpdateMessageState("m1", true, null);
                temp.Store.UpdateMessageState("m2", true, null);

                NativeQueueProcessResult result = temp.Store.ProcessSendReceive();

                // One folder sync failed and one action is still waiting. The result counts it as
                // pending, while the diagnostics show that action row in the error state.
                Assert.Equal(1, result.Failed);
                Assert.Equal(1, result.PendingActions);
                Assert.Contains("sync failed", result.Summary);
                NativeDiagnosticsSnapshot snapshot = temp.Store.LoadDiagnostics();
                Assert.Equal((0, 1), (snapshot.ActionPending, snapshot.ActionError));
                Assert.Contains(snapshot.RecentSync, row => row.Operation == "sync Inbox" && row.Status == "error" && row.Detail.Length > 0);
                // The local read state of both messages is kept even though the server was never
                // reached.
                Assert.True(temp.Store.LoadMessages(alice.Id, "Inbox", "").All(item => item.IsRead));
            }
        }
    
        [Fact]
        public void SearchTermsAndFullTextMatchPickTheRightMessages()
        {
            using (TempStore temp = new TempStore())
            {
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example");
                // Unix seconds at noon local time on the day used by the after: and before: terms
                // below; the other two rows sit one day to either side.
                long day = (long)(new DateTime(2026, 3, 10, 12, 0, 0, DateTimeKind.Local).ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds;
                temp.Sql("INSERT INTO messages (id, account_id, folder, sender, sender_email, subject, message_date, is_read, is_flagged, body, extracts, attachments) VALUES "
                    + "('bob', $a, 'Inbox', 'Bob', 'bob@example.test', 'Budget', $d, 1, 0, 'The spreadsheet is ready', 'To: alice@example.test', '[{\"filename\":\"b.pdf\"}]'),"
                    + "('carol', $a, 'Inbox', 'Carol', 'carol@example.test', 'Lunch plans', $d + 86400, 0, 1, 'Pizza on Friday', 'To: team@example.test', '[]'),"
                    + "('dave', $a, 'Archive', 'Dave', 'dave@example.test', 'Budget review', $d - 86400, 1, 0, 'Old notes', '', '[]')",
                    ("$a", alice.Id), ("$d", day));
                // Rows inserted with SQL need the full-text index rebuilt before free-text terms
                // can match.
                temp.Store.RepairFts();
                Func<string, string> find = search => string.Join(",", temp.Store.LoadMessages(alice.Id, null, search).Select(item => item.Id));

                // With no search, every message comes back newest first by message_date.
                Assert.Equal("carol,bob,dave", find(""));
                Assert.Equal("bob", find("from:bob"));
                Assert.Equal("carol", find("to:team"));
                // Subject terms match without regard to case, so both subjects containing Budget
                // match.
                Assert.Equal("bob,dave", find("subject:budget"));
                Assert.Equal("carol", find("pizza"));
                Assert.Equal("bob", find("body:spreadsheet"));
                // Every plain word must match, and only the archived message has both budget and
                // old.
                Assert.Equal("dave", find("budget old"));
                Assert.Equal("bob", find("has:attachment"));
                Assert.Equal("carol", find("is:unread"));
                Assert.Equal("carol", find("is:flagged"));
                // The times sit at noon, so after: takes in the given day itself and before:
                // leaves it out.
                Assert.Equal("carol,bob", find("after:2026-03-10"));
                Assert.Equal("dave", find("before:2026-03-10"));
                // Terms combine with AND: the from match is already read, so is:unread removes it.
                Assert.Equal("", find("from:\"Bob\" is:unread"));
                // The folder argument matches without regard to case, and the search term narrows
                // the result to the archived row.
                Assert.Equal("dave", string.Join(",", temp.Store.LoadMessages(alice.Id, "archive", "budget").Select(item => item.Id)));
            }
        }
    }
}
