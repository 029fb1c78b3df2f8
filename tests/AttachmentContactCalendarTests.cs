using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ClearpostNative.Tests
{
    [Collection("mail host")]
    public sealed class AttachmentTests
    {
        [Fact]
        public void SavesTheAttachmentBytesSkipsTheDangerousOneAndNeverOverwrites()
        {
            using (TempStore temp = new TempStore())
            {
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example", MailHost.AlicePassword);
                string subject = MailboxTests.Unique("Files");
                // The two control bytes make the check fail if the decoded data is treated as text
                // instead of raw bytes.
                byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4 report body \u0001\u0002");
                string raw = "From: bob@example.test\nTo: alice@example.test\nSubject: " + subject + "\nMIME-Version: 1.0\nContent-Type: multipart/mixed; boundary=\"XYZ\"\n\n"
                    + "--XYZ\nContent-Type: text/plain\n\nTwo files.\n"
                    + "--XYZ\nContent-Type: application/pdf; name=\"report.pdf\"\nContent-Disposition: attachment; filename=\"report.pdf\"\nContent-Transfer-Encoding: base64\n\n" + Convert.ToBase64String(pdf) + "\n"
                    + "--XYZ\nContent-Type: application/octet-stream; name=\"setup.exe\"\nContent-Disposition: attachment; filename=\"setup.exe\"\nContent-Transfer-Encoding: base64\n\nTVqQAAMAAAAEAAAA\n--XYZ--\n";
                MailHost.Deliver("alice@example.test", raw, subject);
                temp.Store.ProcessSendReceive();
                NativeMessage message = temp.Store.LoadMessages(alice.Id, "Inbox", "").Single(item => item.Subject == subject);
                string folder = Path.Combine(temp.Folder, "saved");

                NativeAttachmentSaveResult first = temp.Store.SaveAttachments(message.Id, folder);
                // This saves into the same folder again, so the existing file must be kept and the
                // copy written beside it.
                NativeAttachmentSaveResult second = temp.Store.SaveAttachments(message.Id, folder);

                // The PDF is saved. The .exe part is skipped and named in the detail.
                Assert.Equal((1, 1), (first.Saved, first.Skipped));
                Assert.Contains("setup.exe", first.Detail);
                Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(folder, "report.pdf")));
                Assert.Equal(1, second.Saved);
                // Sorting makes the check independent of the order in which the file system lists
                // files. The .exe never appears on disk in either run.
                Assert.Equal(new[] { "report (1).pdf", "report.pdf" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
            }
        }
    }

    public sealed class ContactCalendarTests
    {
        [Fact]
        public void ContactsCountSendersAndRecipientsAndFilterBySearch()
        {
            using (TempStore temp = new TempStore())
            {
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example");
                // Bob sends r1 and r2 (received 2) and is a recipient of s1 (sent 1), for 3 in
                // all. The bare address in r1 loses to the name "Bob Example". Carol appears only
                // in s1's CC line.
                temp.Sql("INSERT INTO messages (id, account_id, folder, sender, sender_email, message_date, extracts) VALUES "
                    + "('r1', $a, 'Inbox', 'bob@example.test', 'bob@example.test', 400, 'To: alice@example.test'),"
                    + "('r2', $a, 'Archive', 'Bob Example', 'bob@example.test', 300, 'To: alice@example.test'),"
                    + "('s1', $a, 'Sent', 'Alice Example', 'alice@example.test', 200, 'To: \"Bob Example\" <bob@example.test>\nCC: carol@example.test')",
                    ("$a", alice.Id));

                var contacts = temp.Store.LoadContactSummaries("");
                var bob = contacts.Single(item => item.Email == "bob@example.test");
                Assert.Equal(("Bob Example", 3, 1, 2), (bob.Name, bob.Messages, bob.Sent, bob.Received));
                // message_date holds seconds since 1970 UTC. It is shown in local time to the
                // minute, and 400 is bob's newest.
                Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(400).ToLocalTime().ToString("yyyy-MM-dd HH:mm"), bob.LastSeen);
                Assert.Equal("\"Bob Example\" <bob@example.test>", bob.DisplayName);
                Assert.Equal(new[] { "bob@example.test", "carol@example.test" }, contacts.Select(item => item.Email));
                // The search ignores case.
                Assert.Equal(new[] { "carol@example.test" }, temp.Store.LoadContactSummaries("CAROL").Select(item => item.Email));
                // "bob ex" matches across the name, not only the address.
                Assert.Equal(new[] { "bob@example.test" }, temp.Store.LoadContactSummaries("bob ex").Select(item => item.Email));
            }
        }

        [Fact]
        public void CalendarItemRoundTripsAndSharesAsOneVevent()
        {
            using (TempStore temp = new TempStore())
            {
                NativeMessage mail = new NativeMessage { Subject = "Planning", Sender = "Bob", SenderEmail = "bob@example.test", Body = "Agenda, first draft" };
                // A date with no time gives a one-hour meeting from 9:00 to 10:00. The title comes
                // from the mail's subject, and the description carries the sender's address.
                NativeCalendarEvent item = NativeCalendarEvent.CreateDefault(new DateTime(2026, 12, 14), mail);
                item.Attendees = "Bob <bob@example.test>, carol@example.test";
                item.Recurrence = "weekdays";
                temp.Store.UpsertCalendarEvent(item);
                NativeCalendarEvent stored = temp.Store.LoadCalendarEvents().Single();
                Assert.Equal(("Planning", new DateTime(2026, 12, 14, 9, 0, 0), new DateTime(2026, 12, 14, 10, 0, 0), "Meeting"), (stored.Title, stored.StartLocal, stored.EndLocal, stored.TypeLabel));
                Assert.Contains("bob@example.test", stored.Description);
                Assert.EndsWith("Planning", stored.ToString());

                // The clone is edited on its own. The check on the original's title below proves
                // the two do not share state.
                NativeCalendarEvent edited = stored.Clone();
                edited.Title = "Planning, v2";
                temp.Store.UpsertCalendarEvent(edited);
                Assert.Equal("Planning, v2", temp.Store.LoadCalendarEvents().Single().Title);
                Assert.Equal("Planning", stored.Title);

                NativeComposeDraft draft = edited.ToShareDraft("acct");
                Assert.Equal(("acct", "Bob <bob@example.test>, carol@example.test"), (draft.AccountId, draft.To));
                NativeOutgoingAttachment ics = draft.Attachments.Single();
                Assert.Equal("text/calendar", ics.ContentType);
                string text = Encoding.UTF8.GetString(ics.Data);
                // Splitting on the marker and dropping the first piece leaves one piece per
                // VEVENT, so exactly one must be present.
                Assert.Single(text.Split(new[] { "BEGIN:VEVENT" }, StringSplitOptions.None).Skip(1));
                // In iCalendar text values a comma is escaped with a backslash.
                Assert.Contains("SUMMARY:Planning\\, v2\r\n", text);
                // The local 9:00 start is written in UTC with a Z suffix.
                Assert.Contains("DTSTART:" + new DateTime(2026, 12, 14, 9, 0, 0).ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'") + "\r\n", text);
                // "weekdays" becomes a weekly rule on Monday through Friday.
                Assert.Contains("RRULE:FREQ=WEEKLY;BYDAY=MO,TU,WE,TH,FR\r\n", text);
                Assert.Contains("ATTENDEE:mailto:carol@example.test\r\n", text);
                // iCalendar lines are folded so that none is longer than 75 characters.
                Assert.True(text.Split(new[] { "\r\n" }, StringSplitOptions.None).All(line => line.Length <= 75));

                temp.Store.DeleteCalendarEvent(edited.Id);
                Assert.Empty(temp.Store.LoadCalendarEvents());
            }
        }
    }
}
