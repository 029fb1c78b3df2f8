using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace ClearpostNative.Tests
{
    [Collection("mail host")]
    public sealed class ComposeTests
    {
        [Fact]
        public void SendNowDeliversToEveryRecipientWithoutBccAndCopiesToSent()
        {
            using (TempStore temp = new TempStore())
            {
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example", MailHost.AlicePassword);
                NativeAccount bob = temp.AddAccount("bob@example.test", "Bob Example", MailHost.BobPassword);
                temp.Store.SaveSignature(alice.Id, "Alice, Finance");
                // The non-ASCII character makes the subject survive header encoding, or the waits
                // below cannot find it.
                string subject = MailboxTests.Unique("Quarterly notes für Q3");
                byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4 tiny test document");
                // Alice copies herself. The Bcc address must receive the mail but never appear in
                // any header.
                NativeComposeDraft draft = new NativeComposeDraft { AccountId = alice.Id, To = "Bob Example <bob@example.test>", Cc = "alice@example.test", Bcc = "bob+hidden@example.test", Subject = subject, Body = "Numbers inside." };
                draft.Attachments.Add(new NativeOutgoingAttachment { FileName = "notes.pdf", ContentType = "application/pdf", Data = pdf });

                NativeSendResult result = temp.Store.SendNow(draft);

                Assert.True(result.Ok, result.Error);
                Assert.Empty(temp.Store.LoadOutboxItems());
                MailHost.WaitFor("bob@example.test", "INBOX", subject);
                MailHost.WaitFor("alice@example.test", "INBOX", subject);
                MailHost.WaitFor("alice@example.test", "Sent", subject);
                string header = MailHost.Doveadm("fetch -u bob@example.test hdr mailbox INBOX subject \"" + subject + "\"");
                Assert.Contains("To: \"Bob Example\" <bob@example.test>", header);
                Assert.Contains("Cc: alice@example.test", header);
                Assert.DoesNotContain("Bcc", header);
                Assert.DoesNotContain("hidden", header);
                // The local Sent copy exists right away with no server UID. The later sync gives
                // it one.
                Assert.Contains(temp.Store.LoadMessages(alice.Id, "Sent", ""), item => item.Subject == subject && !item.HasImapUid);

                temp.Store.ProcessSendReceive();
                List<NativeMessage> copies = temp.Store.LoadMessages(bob.Id, "Inbox", "").Where(item => item.Subject == subject).ToList();
                // Two copies in bob's inbox show the Bcc recipient was delivered as well.
                Assert.Equal(2, copies.Count);
                NativeMessage received = copies[0];
                Assert.Contains("Numbers inside.", received.Body);
                Assert.Contains("Alice, Finance", received.Body);
                // The attachment's file name shows up in the received body text.
                Assert.Contains("notes.pdf", received.Body);
                NativeMessage sent = temp.Store.LoadMessages(alice.Id, "Sent", "").Single(item => item.Subject == subject);
                Assert.True(sent.HasImapUid);
            }
        }

        [Fact]
        public void RefusedLoginLeavesAnErrorRowThatSendsOnceRequeued()
        {
            using (TempStore temp = new TempStore())
            {
                // The server refuses the login with 535 before any message data is sent.
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example", "wrong-password");
                string subject = MailboxTests.Unique("Retry me");

                NativeSendResult failed = temp.Store.SendNow(new NativeComposeDraft { AccountId = alice.Id, To = "bob@example.test", Subject = subject, Body = "Second try." });

                Assert.False(failed.Ok);
                // A failure before the data is sent cannot duplicate the mail, so it is a plain
                // error, not a review case.
                Assert.False(failed.NeedsReview);
                NativeOutboxItem row = temp.Store.LoadOutboxItems().Single();
                Assert.Equal(("error", 1), (row.Status, row.Attempts));
                Assert.Contains("535", row.LastError);

                temp.Store.UpdateAccount(alice, MailHost.AlicePassword);
                // With the right password saved, the requeued row is sent by the next pass and
                // removed from the outbox.
                temp.Store.RequeueOutboxItem(row.Id);
                NativeQueueProcessResult result = temp.Store.ProcessSendReceive();

                Assert.Equal(1, result.Sent);
                Assert.Empty(temp.Store.LoadOutboxItems());
                MailHost.WaitFor("bob@example.test", "INBOX", subject);
            }
        }

        [Fact]
        public void SaveProviderDraftLandsInDraftsFlaggedDraft()
        {
            using (TempStore temp = new TempStore())
            {
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example", MailHost.AlicePassword);
                string subject = MailboxTests.Unique("Unfinished");

                NativeSendResult result = temp.Store.SaveProviderDraft(new NativeComposeDraft { AccountId = alice.Id, To = "bob@example.test", Subject = subject, Body = "Half a thought" });

                Assert.True(result.Ok, result.Error);
                // Doveadm prints a line for each match, so non-empty output means a message with
                // the \Draft flag exists.
                Assert.NotEqual("", MailHost.Doveadm("search -u alice@example.test mailbox Drafts DRAFT subject \"" + subject + "\"").Trim());
            }
        }

        [Fact]
        public void ReplyReplyAllAndForwardDraftsCarryAddressesSubjectAndQuote()
        {
            using (TempStore temp = new TempStore())
            {
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example");
                temp.Sql("INSERT INTO messages (id, account_id, folder, sender, sender_email, subject, message_date, body, extracts) VALUES "
                    + "('m1', $a, 'Inbox', 'Bob Example', 'bob@example.test', 'Re: Plans', 1700000000, 'See you then', 'To: alice@example.test, \"Carol\" <carol@example.test>\nCC: dave@example.test, bob@example.test')",
                    ("$a", alice.Id));

                NativeComposeDraft reply = temp.Store.CreateReplyDraft("m1", false);
                NativeComposeDraft replyAll = temp.Store.CreateReplyDraft("m1", true);
                NativeComposeDraft forward = temp.Store.CreateForwardDraft("m1");

                // A plain reply goes only to the sender, with no Cc. The "Re:" subject is not
                // prefixed again.
                Assert.Equal((alice.Id, "\"Bob Example\" <bob@example.test>", "", "Re: Plans"), (reply.AccountId, reply.To, reply.Cc, reply.Subject));
                Assert.Contains("> See you then", reply.Body);
                Assert.Contains("Bob Example", reply.Body);
                // Reply-all drops alice's own address and bob, who is already in To. It keeps
                // carol and dave as bare addresses.
                Assert.Equal(new[] { "carol@example.test", "dave@example.test" }, NativeSmtpClient.Addresses(replyAll.Cc));
                // A forward starts with no recipient, and "Fwd: " is added even in front of "Re:".
                Assert.Equal(("", "Fwd: Re: Plans"), (forward.To, forward.Subject));
                Assert.Contains("Subject: Re: Plans", forward.Body);
                Assert.Contains("See you then", forward.Body);
            }
        }

        [Fact]
        public void LocalComposeDraftRoundTripsAndClears()
        {
            using (TempStore temp = new TempStore())
            {
                Assert.False(temp.Store.HasSavedComposeDraft());
                // Two megabytes of attachment pass the serializer's default length limit as Base64.
                byte[] data = new byte[2 * 1024 * 1024];
                // A fixed seed keeps the data the same on every run.
                new Random(7).NextBytes(data);
                NativeOutgoingAttachment attachment = new NativeOutgoingAttachment { FileName = "scan.pdf", Data = data };
                temp.Store.SaveComposeDraft(new NativeComposeDraft { AccountId = "a", To = "bob@example.test", Body = "A few words", Attachments = { attachment } });
                Assert.True(temp.Store.HasSavedComposeDraft());
                NativeComposeDraft saved = temp.Store.LoadSavedComposeDraft();
                Assert.Equal("A few words", saved.Body);
                Assert.Equal(data, saved.Attachments.Single().Data);
                temp.Store.ClearComposeDraft();
                Assert.False(temp.Store.HasSavedComposeDraft());
            }
        }
    
        [Fact]
        public void LostReplyAfterTheFinalDotNeedsReview()
        {
            using (TempStore temp = new TempStore())
            {
                string pfx = Path.Combine(temp.Folder, "localhost.pfx");
                // The older PBE and MAC choices keep the PKCS#12 file loadable by X509Certificate2
                // on Windows builds that reject newer encryption. The password must match the one
                // used below.
                MailHost.Run("openssl", "pkcs12 -export -in /etc/clearpost-mailhost/localhost.crt -inkey /etc/clearpost-mailhost/localhost.key -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass:test -out " + pfx, null);
                // Port 0 lets the system choose a free port, which is read back for the account.
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                // SendNow blocks, so the fake server must answer from another thread.
                System.Threading.Thread server = new System.Threading.Thread(() => DropAfterData(listener, new X509Certificate2(pfx, "test")));
                server.Start();
                // The server starts TLS at once, so the account must use TLS from connect on this
                // port.
                NativeAccount alice = temp.AddAccount("alice@example.test", "Alice Example", "secret", smtpPort: ((IPEndPoint)listener.LocalEndpoint).Port);

                NativeSendResult result = temp.Store.SendNow(new NativeComposeDraft { AccountId = alice.Id, To = "bob@example.test", Subject = "Maybe sent", Body = "?" });

                // The timeout keeps a stuck server from hanging the test run.
                server.Join(TimeSpan.FromSeconds(30));
                listener.Stop();
                // The whole message went out, but no final reply came. The mail may have been
                // delivered, so it is held for review instead of retried.
                Assert.True(result.NeedsReview, result.Error);
                NativeOutboxItem row = temp.Store.LoadOutboxItems().Single();
                Assert.Equal("needs-review", row.Status);
                Assert.Contains("Duplicate risk", row.LastError);
            }
        }

        /// <summary>
        /// An SMTP peer that takes the whole message and closes without the final reply.
        /// </summary>
        private static void DropAfterData(TcpListener listener, X509Certificate2 certificate)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            using (SslStream ssl = new SslStream(client.GetStream()))
            {
                // The handshake comes before the greeting, as with implicit TLS.
                ssl.AuthenticateAsServer(certificate);
                StreamReader reader = new StreamReader(ssl, Encoding.ASCII);
                Action<string> send = line => { byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n"); ssl.Write(bytes, 0, bytes.Length); ssl.Flush(); };
                send("220 fake ESMTP");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // One write carries both lines of the multi-line EHLO reply, and send adds the
                    // last CRLF. Only AUTH PLAIN is offered.
                    if (line.StartsWith("EHLO")) send("250-fake\r\n250 AUTH PLAIN");
                    else if (line.StartsWith("AUTH")) send("235 ok");
                    else if (line.StartsWith("DATA")) send("354 go on");
                    else if (line == ".") return;
                    else if (line.StartsWith("MAIL") || line.StartsWith("RCPT")) send("250 ok");
                }
            }
        }
    }
}
