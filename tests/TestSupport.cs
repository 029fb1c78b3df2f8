/*
 * Holds the fixtures the tests share. TempStore gives each test its own database file in a new
 * temporary folder, plus a raw SQL helper that bypasses the store. MailHost drives the local mail
 * server through the sendmail and doveadm command-line tools, and it confirms delivery by polling
 * until the message appears. A TempStore must be disposed, so that its accounts' passwords are
 * removed and its folder deleted. MailHostCollection names the collection that runs the server
 * tests one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ClearpostNative;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ClearpostNative.Tests
{
    /// <summary>
    /// A store in a fresh temporary folder; credentials go to a folder of the test run through the
    /// stand-in's CLEARPOST_CREDENTIAL_DIR.
    /// </summary>
    internal sealed class TempStore : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "clearpost-test-" + Guid.NewGuid().ToString("N"));
        public readonly NativeStore Store;

        static TempStore()
        {
            // The static constructor runs once before the first TempStore is made, so every store
            // in the run shares one credential folder.
            Environment.SetEnvironmentVariable("CLEARPOST_CREDENTIAL_DIR", Path.Combine(Path.GetTempPath(), "clearpost-test-credentials"));
        }

        public TempStore(string fileName = "store.db")
        {
            // The folder is never created here, so the store itself sets up the file and its
            // schema on this path.
            Store = new NativeStore(Path.Combine(Folder, fileName));
        }

        /// <summary>
        /// Adds an account row as the companion app does, and stores its password when one is given.
        /// </summary>
        public NativeAccount AddAccount(string email, string name, string password = null, int imapPort = 993, int smtpPort = 465)
        {
            string id = Guid.NewGuid().ToString("N");
            // The username is the email address, and both hosts are localhost, the local mail
            // server the tests use.
            Sql("INSERT INTO accounts (id, email, name, username, imap_host, imap_port, smtp_host, smtp_port) VALUES ($id, $email, $name, $email, 'localhost', $imap, 'localhost', $smtp)",
                ("$id", id), ("$email", email), ("$name", name), ("$imap", imapPort), ("$smtp", smtpPort));
            // Reads the account back through the store so the returned object carries the store's
            // own fields; UpdateAccount then saves the password.
            NativeAccount account = Store.LoadAccounts().Find(item => item.Id == id);
            if (password != null) Store.UpdateAccount(account, password);
            return account;
        }

        public int Sql(string sql, params (string Name, object Value)[] args)
        {
            // Opens a separate connection for each call and binds the named parameters, passing
            // null as DBNull; the return value is the number of rows affected.
            using (SqliteConnection db = new SqliteConnection("Data Source=" + Store.DatabasePath))
            {
                db.Open();
                SqliteCommand command = db.CreateCommand();
                command.CommandText = sql;
                foreach (var arg in args) command.Parameters.AddWithValue(arg.Name, arg.Value ?? DBNull.Value);
                return command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // Passwords are deleted by account id before the folder goes, because they are kept
            // outside it.
            foreach (NativeAccount account in Store.LoadAccounts()) WindowsCredentialStore.DeletePassword(account.Id);
            // Clearing SQLite's connection pools releases pooled file handles, which would
            // otherwise block deleting the folder.
            SqliteConnection.ClearAllPools();
            // An IOException while deleting is ignored so that cleanup does not fail the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The Dovecot and Postfix that scripts/mailhost.sh runs on this machine.
    /// </summary>
    internal static class MailHost
    {
        public const string AlicePassword = "alice-mail-pass";
        public const string BobPassword = "bob-mail-pass";

        /// <summary>
        /// Hands a raw message to Postfix's sendmail and waits until Dovecot holds it.
        /// </summary>
        public static void Deliver(string to, string rawMessage, string subject)
        {
            // For sendmail, -f sets the envelope sender and -i keeps a line holding a single dot
            // from ending the input; CRLF line ends become LF first.
            Run("/usr/sbin/sendmail", "-i -f bob@example.test " + to, rawMessage.Replace("\r\n", "\n"));
            WaitFor(to, "INBOX", subject);
        }

        public static void WaitFor(string user, string mailbox, string subject)
        {
            // Polls 100 times at 200 ms, about 20 seconds in all, before timing out.
            for (int i = 0; i < 100; i++)
            {
                if (Holds(user, mailbox, subject)) return;
                Thread.Sleep(200);
            }
            throw new TimeoutException("No message \"" + subject + "\" reached " + user + " " + mailbox + ".");
        }

        /// <summary>
        /// Whether the user's mailbox holds a message whose subject contains the text.
        /// </summary>
        public static bool Holds(string user, string mailbox, string subject)
        {
            // doveadm search prints a line for each match and nothing otherwise, so any output
            // means a hit; the subject is wrapped in double quotes.
            return Doveadm("search -u " + user + " mailbox " + mailbox + " subject \"" + subject + "\"").Trim().Length > 0;
        }

        public static string Doveadm(string arguments)
        {
            // Every doveadm call reads the test server's own config file.
            return Run("doveadm", "-c /etc/clearpost-mailhost/dovecot.conf " + arguments, null);
        }

        public static string Run(string file, string arguments, string input)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                if (input != null) process.StandardInput.Write(input);
                // Standard input is closed even when no input is given, so the child is not left
                // waiting for more; output is read to the end before WaitForExit.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }

    /// <summary>
    /// DisableParallelization makes this collection run on its own rather than alongside other
    /// tests.
    /// </summary>
    [CollectionDefinition("mail host", DisableParallelization = true)]
    public sealed class MailHostCollection
    {
    }
}
