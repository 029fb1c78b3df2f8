/*
 * Keeps all program data in one SQLite file and runs the mail workflows on top of it. Each public
 * method opens its own connection through Open and works through the Execute, Scalar and Query
 * helpers, which bind arguments by position to @p0, @p1 and so on. Sending runs from SendNow or
 * ProcessSendReceive through SendOutboxItem to NativeSmtpClient, then writes a local Sent row and
 * an IMAP append. Receiving applies queued provider actions before header sync, and
 * StoreSyncedMessage keeps the local state of messages an action still holds. Each write to
 * messages is paired with IndexMessage or DeleteMessages so messages_fts stays in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;

namespace ClearpostNative
{
    /// <summary>
    /// The local SQLite store behind every window: accounts, folders, messages and their FTS5
    /// index, the Outbox, queued provider actions, sync history, settings, signatures and calendar
    /// items. Each call opens its own connection.
    /// </summary>
    internal sealed class NativeStore
    {
        /// <summary>
        /// Fills the FTS5 table from messages: the sender column gets name and address joined by a
        /// space, and the recipients column gets the extracts text. IndexMessage appends a WHERE
        /// clause to index one row, and RepairFts runs it bare for every row.
        /// </summary>
        private const string IndexMessagesSql = "INSERT INTO messages_fts (id, sender, subject, body, recipients) SELECT id, sender || ' ' || sender_email, subject, body, extracts FROM messages";
        /// <summary>
        /// The settings key under which the single locally saved compose draft is kept as JSON.
        /// </summary>
        private const string ComposeDraftKey = "native.compose_draft";
        private readonly string databasePath;

        /// <summary>
        /// Uses a fixed file name in the per-user data folder.
        /// </summary>
        public NativeStore() : this(Path.Combine(DataFolder(), "clearpost-native.db"))
        {
        }

        public NativeStore(string databasePath)
        {
            // A relative path becomes absolute and its folder is created, since SQLite doesn't
            // create missing directories.
            this.databasePath = Path.GetFullPath(databasePath);
            Directory.CreateDirectory(Path.GetDirectoryName(this.databasePath));
            // The schema comes from an embedded resource and runs on every construction, so the
            // script has to succeed against a database whose tables already exist.
            using (Stream schema = typeof(NativeStore).Assembly.GetManifestResourceStream("ClearpostNative.schema.sql"))
            using (StreamReader reader = new StreamReader(schema))
            using (SqliteConnection db = Open())
            {
                Execute(db, reader.ReadToEnd());
            }
        }

        public string DatabasePath { get { return databasePath; } }

        /// <summary>
        /// The program's local data folder, which holds the database, its backups and the crash log.
        /// </summary>
        public static string DataFolder()
        {
            // A ClearpostNative folder under the user's local application data.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClearpostNative");
        }

        public List<NativeAccount> LoadAccounts()
        {
            using (SqliteConnection db = Open())
            {
                // Both SSL flags are set to true for every account, whatever is stored. Accounts
                // come back in creation order, then by address.
                return Query(db, "SELECT id, email, name, username, imap_host, imap_port, smtp_host, smtp_port, auth_mode FROM accounts ORDER BY created_at, email", r => new NativeAccount
                {
                    Id = r.GetString(0),
                    Email = r.GetString(1),
                    Name = r.GetString(2),
                    Username = r.GetString(3),
                    ImapHost = r.GetString(4),
                    ImapPort = r.GetInt32(5),
                    ImapSsl = true,
                    SmtpHost = r.GetString(6),
                    SmtpPort = r.GetInt32(7),
                    SmtpSsl = true,
                    AuthMode = r.GetString(8)
                });
            }
        }

        /// <summary>
        /// Saves the edited settings; a blank password keeps the stored credential.
        /// </summary>
        public void UpdateAccount(NativeAccount account, string password)
        {
            using (SqliteConnection db = Open())
            {
                // The arguments map to @p0 through @p8 with the id first, so WHERE id = @p0 binds
                // it. Null text fields are saved as empty text, and a null auth mode as password.
                Execute(db, "UPDATE accounts SET email = @p1, name = @p2, username = @p3, imap_host = @p4, imap_port = @p5, smtp_host = @p6, smtp_port = @p7, auth_mode = @p8 WHERE id = @p0",
                    account.Id, account.Email, account.Name ?? "", account.Username ?? "", account.ImapHost ?? "", account.ImapPort, account.SmtpHost ?? "", account.SmtpPort, account.AuthMode ?? "password");
            }
            // The credential is kept outside SQLite, keyed by the account id. It is only replaced
            // when a non-blank password is given.
            if (!string.IsNullOrWhiteSpace(password)) WindowsCredentialStore.SetPassword(account.Id, account.Username, password);
        }

        public void DeleteAccount(string id)
        {
            using (SqliteConnection db = Open())
            using (SqliteTransaction transaction = db.BeginTransaction())
            {
                // Every delete runs in one transaction: messages first through DeleteMessages, so
                // their search rows go too, then the per-account tables, then the account. The
                // credential is removed only after the commit returns.
                DeleteMessages(db, "account_id = @p0", id);
                foreach (string table in new[] { "folders", "outbox", "actions", "sync_history", "signatures" })
                {
                    Execute(db, "DELETE FROM " + table + " WHERE account_id = @p0", id);
                }
                Execute(db, "DELETE FROM accounts WHERE id = @p0", id);
                transaction.Commit();
            }
            WindowsCredentialStore.DeletePassword(id);
        }

        public string LoadSignature(string accountId)
        {
            using (SqliteConnection db = Open())
            {
                // A missing row and a NULL body both come back as empty text.
                return Convert.ToString(Scalar(db, "SELECT body FROM signatures WHERE account_id = @p0", accountId)) ?? "";
            }
        }

        public void SaveSignature(string accountId, string text)
        {
            using (SqliteConnection db = Open())
            {
                // One signature per account: ON CONFLICT on account_id turns a second save into an
                // update.
                Execute(db, "INSERT INTO signatures (account_id, body) VALUES (@p0, @p1) ON CONFLICT (account_id) DO UPDATE SET body = excluded.body", accountId, text ?? "");
            }
        }

        /// <summary>
        /// Checks the settings by listing folders with the stored credential; nothing is written.
        /// </summary>
        public NativeImapResult TestImap(NativeAccount account)
        {
            return NativeImapClient.ListFolders(account, WindowsCredentialStore.GetPassword(account.Id));
        }

        /// <summary>
        /// Lists the server's folders and saves them with their roles and server paths; folders the
        /// server no longer reports are dropped, and those it still reports keep their sync state.
        /// </summary>
        public NativeImapResult DiscoverFolders(NativeAccount account)
        {
            // A failed listing returns before the database is touched, so the stored folders
            // survive a failed connection.
            NativeImapResult result = TestImap(account);
            if (!result.Ok) return result;
            using (SqliteConnection db = Open())
            using (SqliteTransaction transaction = db.BeginTransaction())
            {
                // Rows whose raw path the server no longer reports are deleted one by one inside
                // the same transaction.
                foreach (string raw in Query(db, "SELECT raw_path FROM folders WHERE account_id = @p0", r => r.GetString(0), account.Id))
                {
                    if (!result.Folders.Contains(raw)) Execute(db, "DELETE FROM folders WHERE account_id = @p0 AND raw_path = @p1", account.Id, raw);
                }
                foreach (string raw in result.Folders)
                {
                    string name = NativeImapClient.FolderDisplayName(raw);
                    // The role comes from an exact match of the display name against the six
                    // standard names. Example: "Sent" gives the role sent, while "Sent Items" gets
                    // no role.
                    string role = Array.IndexOf(new[] { "Inbox", "Sent", "Drafts", "Trash", "Junk", "Archive" }, name) >= 0 ? name.ToLowerInvariant() : "";
                    // The upsert changes only name and role, so an existing folder keeps synced_at
                    // and its other columns.
                    Execute(db, "INSERT INTO folders (account_id, raw_path, name, role) VALUES (@p0, @p1, @p2, @p3) ON CONFLICT (account_id, raw_path) DO UPDATE SET name = excluded.name, role = excluded.role", account.Id, raw, name, role);
                }
                transaction.Commit();
            }
            return result;
        }

        public List<NativeFolder> LoadFolders(string accountId)
        {
            using (SqliteConnection db = Open())
            {
                // Standard roles sort first in a fixed order, and the rest by name ignoring case.
                return Query(db, "SELECT account_id, name, role, raw_path FROM folders WHERE account_id = @p0 ORDER BY "
                    + "CASE role WHEN 'inbox' THEN 0 WHEN 'sent' THEN 1 WHEN 'drafts' THEN 2 WHEN 'trash' THEN 3 WHEN 'junk' THEN 4 WHEN 'archive' THEN 5 ELSE 6 END, name COLLATE NOCASE",
                    r => new NativeFolder { AccountId = r.GetString(0), Name = r.GetString(1), Role = r.GetString(2), RawPath = r.GetString(3) }, accountId);
            }
        }

        /// <summary>
        /// Newest first. The search takes free words (FTS5 over sender, address, subject, body and
        /// recipients) and the terms from:, to:, subject:, body:, has:attachment, is:unread,
        /// is:flagged, after: and before: (yyyy-MM-dd, after inclusive, before exclusive).
        /// </summary>
        public List<NativeMessage> LoadMessages(string accountId, string folder, string search)
        {
            // A null account or folder argument makes the @p0 or @p1 test pass for every row, so
            // one query serves one account or all, one folder or all. Folder names match ignoring
            // case.
            List<object> args = new List<object> { accountId, folder };
            StringBuilder where = new StringBuilder("(@p0 IS NULL OR account_id = @p0) AND (@p1 IS NULL OR folder = @p1 COLLATE NOCASE)");
            List<string> match = new List<string>();
            // Tokens are tried in this order: key:"quoted value", key:value, "quoted phrase", then
            // any bare word. Example: subject:"q3 plan" sets group 1 to subject and group 2 to q3
            // plan.
            foreach (Match term in Regex.Matches(search ?? "", "(\\w+):\"([^\"]*)\"|(\\w+):(\\S*)|\"([^\"]*)\"|(\\S+)"))
            {
                // The key is empty for the last two forms, and the value is taken from the first
                // group that matched.
                string key = (term.Groups[1].Success ? term.Groups[1].Value : term.Groups[3].Value).ToLowerInvariant();
                string value = term.Groups[2].Success ? term.Groups[2].Value : term.Groups[4].Success ? term.Groups[4].Value : term.Groups[5].Success ? term.Groups[5].Value : term.Groups[6].Value;
                DateTime day;
                if (key == "from" || key == "to" || key == "subject" || key == "body")
                {
                    // from: and to: map to the sender and recipients FTS columns, and an empty
                    // value adds nothing. Example: from:sales adds sender : "sales"*.
                    if (value.Trim().Length > 0) match.Add((key == "from" ? "sender" : key == "to" ? "recipients" : key) + " : " + FtsPhrase(value));
                }
                else if (key == "has" && value.ToLowerInvariant().StartsWith("attachment")) where.Append(" AND attachments <> '[]'");
                else if (key == "is" && value.ToLowerInvariant() == "unread") where.Append(" AND is_read = 0");
                else if (key == "is" && value.ToLowerInvariant() == "flagged") where.Append(" AND is_flagged = 1");
                else if ((key == "after" || key == "before") && DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out day))
                {
                    // A valid date becomes local midnight in Unix seconds and is bound as the
                    // newest argument, so its name is @p plus the last index. after: uses >= and
                    // before: uses <, so after:D with before: the next day covers exactly day D.
                    // An unparsable date falls through to free text.
                    args.Add(ToUnix(day));
                    where.Append(" AND message_date " + (key == "after" ? ">=" : "<") + " @p" + (args.Count - 1));
                }
                else if (term.Value.Trim().Length > 0) match.Add(FtsPhrase(key.Length > 0 ? term.Value : value));
            }
            // Unknown keys such as cc:x, and failed dates, become a phrase of the whole token. All
            // FTS parts are joined with AND into one MATCH expression, bound as a parameter and
            // applied through a subquery on id.
            if (match.Count > 0)
            {
                args.Add(string.Join(" AND ", match));
                where.Append(" AND id IN (SELECT id FROM messages_fts WHERE messages_fts MATCH @p" + (args.Count - 1) + ")");
            }
            using (SqliteConnection db = Open())
            {
                // Newest first, with id breaking ties so the order is stable; ReadMessage builds
                // the display text.
                return Query(db, "SELECT id, account_id, subject, sender, sender_email, folder, time_label, body, extracts, attachments, is_read, is_flagged, uid FROM messages WHERE "
                    + where + " ORDER BY message_date DESC, id", ReadMessage, args.ToArray());
            }
        }

        public void UpdateMessageState(string id, bool? read, bool? flagged)
        {
            using (SqliteConnection db = Open())
            {
                // COALESCE keeps a column when its argument is null, so either flag can change
                // alone. The queued payload carries only the flags that were given, with an empty
                // target path.
                Execute(db, "UPDATE messages SET is_read = COALESCE(@p1, is_read), is_flagged = COALESCE(@p2, is_flagged) WHERE id = @p0", id, read, flagged);
                Dictionary<string, object> payload = new Dictionary<string, object>();
                if (read.HasValue) payload["read"] = read.Value;
                if (flagged.HasValue) payload["flagged"] = flagged.Value;
                // QueueAction inserts nothing for a message without a UID, so a local-only message
                // changes only here.
                QueueAction(db, id, payload, "");
            }
        }

        /// <summary>
        /// Moves the local row at once; for a synced message the server move is queued to the
        /// folder with that name or role. A move still queued for the message is retargeted
        /// instead, or dropped when the message goes back to the folder the server holds it in.
        /// </summary>
        public void UpdateMessageFolder(string id, string folder)
        {
            using (SqliteConnection db = Open())
            {
                // For a missing message accountId becomes empty text; the folder lookup then finds
                // nothing and the target falls back to the given name.
                string accountId = Convert.ToString(Scalar(db, "SELECT account_id FROM messages WHERE id = @p0", id));
                // Finds the account's folder by display name or by role, and the ORDER BY puts a
                // role match first. Example: "Archive" picks the folder whose role is archive over
                // another folder merely named archive.
                string target = Convert.ToString(Scalar(db, "SELECT raw_path FROM folders WHERE account_id = @p0 AND (name = @p1 COLLATE NOCASE OR role = lower(@p1)) ORDER BY role = lower(@p1) DESC LIMIT 1", accountId, folder));
                target = string.IsNullOrWhiteSpace(target) ? folder : target;
                // Order matters. A pending move whose source folder is the target is dropped,
                // because the server already holds the message there. Only if none was dropped is
                // a pending move retargeted, and only if none existed is a new move queued.
                // Flag-only actions, with an empty target_path, are never touched.
                if (Execute(db, "DELETE FROM actions WHERE message_id = @p0 AND target_path <> '' AND raw_folder = @p1 COLLATE NOCASE", id, target) == 0
                    && Execute(db, "UPDATE actions SET target_path = @p1 WHERE message_id = @p0 AND target_path <> ''", id, target) == 0)
                {
                    QueueAction(db, id, new Dictionary<string, object>(), target);
                }
                // The local folder becomes the display name passed in, not the raw server path.
                Execute(db, "UPDATE messages SET folder = @p1 WHERE id = @p0", id, folder);
            }
        }

        /// <summary>
        /// Sends the due Outbox rows, applies queued provider actions, then syncs every account
        /// that has a stored credential.
        /// </summary>
        public NativeQueueProcessResult ProcessSendReceive()
        {
            NativeQueueProcessResult result = new NativeQueueProcessResult();
            Dictionary<string, NativeAccount> accounts = new Dictionary<string, NativeAccount>();
            // Accounts are read once and looked up by id for the whole run.
            foreach (NativeAccount account in LoadAccounts()) accounts[account.Id] = account;

            List<NativeOutboxItem> due;
            using (SqliteConnection db = Open())
            {
                // Takes only pending rows whose scheduled time has come, earliest schedule first.
                // The list is read before sending, and each send opens its own connections.
                due = Query(db, OutboxSelect + " WHERE o.status = 'pending' AND o.scheduled_at <= @p0 ORDER BY o.scheduled_at, o.created_at", ReadOutboxItem, ToUnix(DateTime.Now));
            }
            foreach (NativeOutboxItem item in due)
            {
                // A row whose account was deleted is marked error without any network call.
                NativeSendResult sent = accounts.ContainsKey(item.AccountId) ? SendOutboxItem(item, accounts[item.AccountId]) : MarkOutbox(item.Id, "error", "The sending account no longer exists.", NativeSendResult.Fail("The sending account no longer exists."));
                if (sent.Ok) result.Sent++;
                else if (sent.NeedsReview) result.NeedsReview++;
                else result.Failed++;
            }
            // Saved before sync failures are added into result.Failed, so the summary can report
            // send failures alone.
            int sendFailures = result.Failed;

            // Provider actions run before syncing, so the server already shows local moves and
            // flag changes when headers are fetched.
            int applied = ApplyQueuedActions(accounts);

            int folders = 0, stored = 0, syncFailures = 0;
            string firstError = "";
            foreach (NativeAccount account in accounts.Values)
            {
                string password = WindowsCredentialStore.GetPassword(account.Id);
                // Accounts without a stored credential are skipped with no failure counted and no
                // history row.
                if (password == null) continue;
                List<NativeFolder> accountFolders = LoadFolders(account.Id);
                // An account with no folders yet is discovered first. If discovery fails, the
                // account counts as one sync failure and is skipped.
                if (accountFolders.Count == 0)
                {
                    NativeImapResult discovered = DiscoverFolders(account);
                    if (!discovered.Ok)
                    {
                        syncFailures++;
                        if (firstError.Length == 0) firstError = discovered.Error;
                        AddHistory(account.Id, "discover folders", "error", discovered.Error);
                        continue;
                    }
                    accountFolders = LoadFolders(account.Id);
                }
                using (SqliteConnection db = Open())
                {
                    // Messages with any queued action, failed ones included, are held, so the sync
                    // doesn't overwrite their local folder and flags.
                    HashSet<string> held = new HashSet<string>(Query(db, "SELECT message_id FROM actions WHERE account_id = @p0", r => r.GetString(0), account.Id));
                    foreach (NativeFolder folder in accountFolders)
                    {
                        // A missing or zero synced_at marks a folder never synced. Its first pass
                        // calls SyncHeaders with 0 and later passes use 25; the history row labels
                        // them Full backfill and Newest.
                        bool backfilled = Convert.ToInt64(Scalar(db, "SELECT synced_at FROM folders WHERE account_id = @p0 AND raw_path = @p1", account.Id, folder.RawPath)) > 0;
                        NativeHeaderSyncResult sync = NativeImapClient.SyncHeaders(account, password, folder.RawPath, backfilled ? 25 : 0);
                        // A failed folder is logged and skipped, and the other folders still sync.
                        if (!sync.Ok)
                        {
                            syncFailures++;
                            if (firstError.Length == 0) firstError = sync.Error;
                            AddHistory(db, account.Id, "sync " + folder.Name, "error", sync.Error);
                            continue;
                        }
                        // Each folder's messages, its synced_at and its history row commit
                        // together, so a failure part way leaves the folder with its earlier
                        // synced_at.
                        using (SqliteTransaction transaction = db.BeginTransaction())
                        {
                            foreach (NativeSyncedMessage message in sync.Messages) StoreSyncedMessage(db, message, held.Contains(message.Id));
                            Execute(db, "UPDATE folders SET synced_at = @p2 WHERE account_id = @p0 AND raw_path = @p1", account.Id, folder.RawPath, ToUnix(DateTime.Now));
                            AddHistory(db, account.Id, "sync " + folder.Name, "ok", (backfilled ? "Newest " : "Full backfill: ") + sync.Messages.Count + " of " + sync.Available + " message(s).");
                            transaction.Commit();
                        }
                        folders++;
                        stored += sync.Messages.Count;
                    }
                }
            }
            result.Failed += syncFailures;
            using (SqliteConnection db = Open())
            {
                // Counts every queued action, pending and failed alike.
                result.PendingActions = Convert.ToInt32(Scalar(db, "SELECT COUNT(*) FROM actions"));
            }
            // Example: "Send/receive: 1 sent, 0 failed, 0 need review; 2 provider action(s)
            // applied, 0 waiting; 3 folder(s) synced, 40 message(s) stored." The first sync error
            // is appended only when a sync failed.
            result.Summary = "Send/receive: " + result.Sent + " sent, " + sendFailures + " failed, " + result.NeedsReview + " need review; "
                + applied + " provider action(s) applied, " + result.PendingActions + " waiting; "
                + folders + " folder(s) synced, " + stored + " message(s) stored"
                + (syncFailures > 0 ? "; sync failed " + syncFailures + " time(s): " + firstError : "") + ".";
            return result;
        }

        public NativeAttachmentSaveResult SaveAttachments(string messageId, string directory)
        {
            NativeAttachmentSaveResult result = new NativeAttachmentSaveResult { Detail = "" };
            string accountId = null, rawFolder = null, uid = null, attachments = "[]";
            using (SqliteConnection db = Open())
            {
                // The reader lambda fills the captured locals. When no row matches they stay null,
                // and the account check below throws.
                Query(db, "SELECT account_id, raw_folder, uid, attachments FROM messages WHERE id = @p0", r =>
                {
                    accountId = r.GetString(0);
                    rawFolder = r.GetString(1);
                    uid = r.IsDBNull(2) ? null : r.GetString(2);
                    return attachments = r.GetString(3);
                }, messageId);
            }
            NativeAccount account = LoadAccounts().Find(item => item.Id == accountId);
            if (account == null) throw new InvalidOperationException("The message or its account no longer exists.");
            // The attachments column holds a JSON array of objects; anything else counts as no
            // attachments.
            object[] items = new JavaScriptSerializer().DeserializeObject(attachments) as object[] ?? new object[0];
            // With no attachments it returns before creating the folder or reading the credential.
            if (items.Length == 0)
            {
                result.Detail = "This message has no attachments.";
                return result;
            }
            Directory.CreateDirectory(directory);
            string password = WindowsCredentialStore.GetPassword(account.Id);
            StringBuilder detail = new StringBuilder();
            foreach (object value in items)
            {
                // An entry without a filename is named attachment.bin. An entry flagged dangerous
                // is never fetched or written.
                Dictionary<string, object> item = value as Dictionary<string, object> ?? new Dictionary<string, object>();
                string name = item.ContainsKey("filename") ? Convert.ToString(item["filename"]) : "attachment.bin";
                if (item.ContainsKey("dangerous") && Convert.ToBoolean(item["dangerous"]))
                {
                    result.Skipped++;
                    detail.AppendLine("Skipped " + name + ": blocked file type that could run code.");
                    continue;
                }
                // Only a message with a server UID can be fetched, and the attachment is requested
                // by file name from the message's raw folder.
                NativeFetchedAttachment fetched = string.IsNullOrWhiteSpace(uid)
                    ? NativeFetchedAttachment.Fail("The message has no server copy to fetch from.")
                    : NativeImapClient.FetchAttachment(account, password, rawFolder, uid, name);
                if (!fetched.Ok)
                {
                    result.Skipped++;
                    detail.AppendLine("Skipped " + name + ": " + fetched.Error);
                    continue;
                }
                string safe = NativeOutgoingAttachment.SafeFileName(name);
                string path = Path.Combine(directory, safe);
                // Existing files are never overwritten: report.pdf becomes report (1).pdf, then
                // report (2).pdf. CreateNew still throws if a file of that name appears between
                // the check and the open.
                for (int copy = 1; File.Exists(path); copy++)
                {
                    path = Path.Combine(directory, Path.GetFileNameWithoutExtension(safe) + " (" + copy + ")" + Path.GetExtension(safe));
                }
                using (FileStream file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                {
                    file.Write(fetched.Data, 0, fetched.Data.Length);
                }
                result.Saved++;
            }
            // Detail lists only the skipped items, one per line, and stays empty when every
            // attachment was saved.
            result.Detail = detail.ToString().Trim();
            return result;
        }

        public bool GetBooleanSetting(string key, bool fallback)
        {
            // A missing key reads as empty and returns the fallback. 1, true, on and their
            // opposites are accepted in any case and with surrounding spaces.
            string value = GetSetting(key).Trim().ToLowerInvariant();
            if (value == "1" || value == "true" || value == "on") return true;
            if (value == "0" || value == "false" || value == "off") return false;
            return fallback;
        }

        public void SetSetting(string key, string value)
        {
            using (SqliteConnection db = Open())
            {
                // Upserts on key; a null value is stored as empty text.
                Execute(db, "INSERT INTO settings (key, value) VALUES (@p0, @p1) ON CONFLICT (key) DO UPDATE SET value = excluded.value", key, value ?? "");
            }
        }

        private string GetSetting(string key)
        {
            using (SqliteConnection db = Open())
            {
                return Convert.ToString(Scalar(db, "SELECT value FROM settings WHERE key = @p0", key)) ?? "";
            }
        }

        /// <summary>
        /// Records an Outbox row and sends it at once: accepted mail leaves the active Outbox and is
        /// copied to Sent; refused mail stays as "error"; a lost final reply is "needs-review".
        /// </summary>
        public NativeSendResult SendNow(NativeComposeDraft draft)
        {
            // The row is inserted already as sending, not pending, so a send/receive run doesn't
            // select it while this call sends it.
            NativeAccount account = LoadAccounts().Find(item => item.Id == draft.AccountId);
            if (account == null) return NativeSendResult.Fail("Choose a sending account.");
            NativeOutboxItem item = new NativeOutboxItem
            {
                Id = Guid.NewGuid().ToString("N"),
                AccountId = account.Id,
                Recipient = draft.To ?? "",
                Cc = draft.Cc ?? "",
                Bcc = draft.Bcc ?? "",
                Subject = draft.Subject ?? "",
                Body = draft.Body ?? "",
                AttachmentsJson = NativeOutgoingAttachment.ToJson(draft.Attachments),
                IdempotencyKey = Guid.NewGuid().ToString("N")
            };
            using (SqliteConnection db = Open())
            {
                // The idempotency key is made once per row and later forms the Message-ID, so
                // sending the same row again reuses one Message-ID.
                Execute(db, "INSERT INTO outbox (id, account_id, recipient, cc, bcc, subject, body, attachments_json, status, scheduled_at, idempotency_key) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, 'sending', @p8, @p9)",
                    item.Id, item.AccountId, item.Recipient, item.Cc, item.Bcc, item.Subject, item.Body, item.AttachmentsJson, ToUnix(DateTime.Now), item.IdempotencyKey);
            }
            return SendOutboxItem(item, account);
        }

        /// <summary>
        /// Appends the message to the server's Drafts folder flagged \Draft.
        /// </summary>
        public NativeSendResult SaveProviderDraft(NativeComposeDraft draft)
        {
            NativeAccount account = LoadAccounts().Find(item => item.Id == draft.AccountId);
            if (account == null) return NativeSendResult.Fail("Choose a draft account.");
            // A draft gets a new Message-ID on each save, from a fresh GUID.
            string messageId = NewMessageId(Guid.NewGuid().ToString("N"), account);
            byte[] raw = NativeSmtpClient.BuildMessage(account, draft.To, draft.Cc, draft.Subject, WithSignature(draft.Body, account.Id), draft.Attachments, messageId, DateTime.Now);
            // The path is that of the account's drafts-role folder, or Drafts, and the flags mark
            // the message seen as well as draft. A null password, when none is stored, is passed
            // on as is.
            NativeSendResult result = NativeImapClient.AppendMessage(account, WindowsCredentialStore.GetPassword(account.Id), RolePath(account.Id, "drafts", "Drafts"), raw, "(\\Seen \\Draft)");
            result.MessageId = messageId;
            return result;
        }

        public void SaveComposeDraft(NativeComposeDraft draft)
        {
            // Overwrites the one saved draft; there is a single slot, not one per account.
            SetSetting(ComposeDraftKey, draft.ToJson());
        }

        public NativeComposeDraft LoadSavedComposeDraft()
        {
            return NativeComposeDraft.FromJson(GetSetting(ComposeDraftKey));
        }

        public bool HasSavedComposeDraft()
        {
            // Loads and parses the JSON to decide; an absent setting reaches FromJson as empty
            // text.
            return !LoadSavedComposeDraft().IsEmpty();
        }

        public void ClearComposeDraft()
        {
            using (SqliteConnection db = Open())
            {
                Execute(db, "DELETE FROM settings WHERE key = @p0", ComposeDraftKey);
            }
        }

        /// <summary>
        /// "Re: " once, to the sender; Reply all copies the other To/CC addresses, less the
        /// account's own; the original is quoted below.
        /// </summary>
        public NativeComposeDraft CreateReplyDraft(string messageId, bool replyAll)
        {
            StoredMessage original = LoadStoredMessage(messageId);
            // own is empty when the account is gone, and then only the sender is left out.
            string own = original.Account == null ? "" : original.Account.Email;
            // Prefixed keeps a subject that already starts with re: in any case. Example: "RE:
            // plan" stays as it is, while "plan" becomes "Re: plan".
            NativeComposeDraft draft = new NativeComposeDraft { AccountId = original.AccountId, Subject = Prefixed("Re: ", original.Subject, "re:") };
            // To is the sender as a quoted name with address, or the address alone when there is
            // no distinct name.
            draft.To = NativeSmtpClient.DisplayAddress(original.Sender, original.SenderEmail);
            if (replyAll)
            {
                List<string> others = new List<string>();
                // Reply all walks the To and CC extract entries. It skips entries without an
                // address, the account's own address and the sender, and keeps the first written
                // form of a repeated address.
                foreach (string entry in Recipients(original.Extracts))
                {
                    string address = NativeSmtpClient.AddressOf(entry);
                    if (address.Length == 0 || string.Equals(address, own, StringComparison.OrdinalIgnoreCase) || string.Equals(address, original.SenderEmail, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!others.Exists(item => string.Equals(NativeSmtpClient.AddressOf(item), address, StringComparison.OrdinalIgnoreCase))) others.Add(entry);
                }
                draft.Cc = string.Join(", ", others);
            }
            StringBuilder body = new StringBuilder();
            // Two blank lines leave room for the reply above the attribution line. Every original
            // line, empty ones included, gets a "> " prefix.
            body.AppendLine().AppendLine();
            body.AppendLine("On " + original.DateText + ", " + NativeSmtpClient.DisplayAddress(original.Sender, original.SenderEmail) + " wrote:");
            body.AppendLine("> Subject: " + original.Subject);
            body.AppendLine(">");
            foreach (string line in original.Body.Replace("\r\n", "\n").Split('\n')) body.AppendLine("> " + line);
            draft.Body = body.ToString();
            return draft;
        }

        public NativeComposeDraft CreateForwardDraft(string messageId)
        {
            StoredMessage original = LoadStoredMessage(messageId);
            StringBuilder body = new StringBuilder();
            body.AppendLine().AppendLine();
            body.AppendLine("---------- Forwarded message ----------");
            body.AppendLine("From: " + NativeSmtpClient.DisplayAddress(original.Sender, original.SenderEmail));
            body.AppendLine("Date: " + original.DateText);
            body.AppendLine("Subject: " + original.Subject);
            // The stored extract lines, such as To: and CC:, are copied as they are into the
            // forwarded header block.
            foreach (string extract in original.Extracts) body.AppendLine(extract);
            body.AppendLine().AppendLine(original.Body);
            // Existing fwd: and fw: prefixes in any case are kept, and the draft has no
            // recipients.
            return new NativeComposeDraft { AccountId = original.AccountId, Subject = Prefixed("Fwd: ", original.Subject, "fwd:", "fw:"), Body = body.ToString() };
        }

        public List<NativeOutboxItem> LoadOutboxItems()
        {
            using (SqliteConnection db = Open())
            {
                // Rows with status sent are left out. Newest first, with rowid breaking ties on
                // equal created_at.
                return Query(db, OutboxSelect + " WHERE o.status IN ('pending', 'sending', 'error', 'needs-review') ORDER BY o.created_at DESC, o.rowid DESC", ReadOutboxItem);
            }
        }

        public void RequeueOutboxItem(string id)
        {
            using (SqliteConnection db = Open())
            {
                // Keeps attempts and content and resets only status, schedule and error, so the
                // next send/receive run sends the row.
                Execute(db, "UPDATE outbox SET status = 'pending', scheduled_at = @p1, last_error = '' WHERE id = @p0", id, ToUnix(DateTime.Now));
            }
        }

        public void UpdateOutboxItem(NativeOutboxItem item)
        {
            using (SqliteConnection db = Open())
            {
                // The schedule is never earlier than now, so a past time means sending on the next
                // run. Account and attachments keep their stored values.
                Execute(db, "UPDATE outbox SET recipient = @p1, cc = @p2, bcc = @p3, subject = @p4, body = @p5, status = 'pending', scheduled_at = @p6, last_error = '' WHERE id = @p0",
                    item.Id, item.Recipient ?? "", item.Cc ?? "", item.Bcc ?? "", item.Subject ?? "", item.Body ?? "", Math.Max(item.ScheduledAt, ToUnix(DateTime.Now)));
            }
        }

        public int RequeueFailedOutboxItems()
        {
            using (SqliteConnection db = Open())
            {
                // Returns how many rows were requeued; needs-review rows are left as they are.
                return Execute(db, "UPDATE outbox SET status = 'pending', scheduled_at = @p0, last_error = '' WHERE status = 'error'", ToUnix(DateTime.Now));
            }
        }

        public int DeleteFailedOutboxItems(bool includeReview)
        {
            using (SqliteConnection db = Open())
            {
                // @p0 binds the boolean, so needs-review rows are removed only when it is true.
                // Returns the number of rows removed.
                return Execute(db, "DELETE FROM outbox WHERE status = 'error' OR (@p0 AND status = 'needs-review')", includeReview);
            }
        }

        public void DeleteOutboxItem(string id)
        {
            using (SqliteConnection db = Open())
            {
                Execute(db, "DELETE FROM outbox WHERE id = @p0", id);
            }
        }

        public List<NativeCalendarEvent> LoadCalendarEvents()
        {
            using (SqliteConnection db = Open())
            {
                return Query(db, "SELECT id, type, title, starts_at, ends_at, all_day, attendees, location, provider_link, status, reminder, recurrence, description FROM calendar_events ORDER BY starts_at", r => new NativeCalendarEvent
                {
                    Id = r.GetString(0),
                    Type = r.GetString(1),
                    Title = r.GetString(2),
                    StartsAt = r.GetString(3),
                    EndsAt = r.GetString(4),
                    AllDay = r.GetInt64(5) != 0,
                    Attendees = r.GetString(6),
                    Location = r.GetString(7),
                    ProviderLink = r.GetString(8),
                    Status = r.GetString(9),
                    Reminder = r.GetInt32(10),
                    Recurrence = r.GetString(11),
                    Description = r.GetString(12)
                });
            }
        }

        public void UpsertCalendarEvent(NativeCalendarEvent item)
        {
            // A new event gets a GUID id that is written back into the item, so the caller sees
            // it.
            if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString("N");
            using (SqliteConnection db = Open())
            {
                // INSERT OR REPLACE rewrites the whole row for an existing id. Null fields get
                // defaults such as meeting, confirmed and none.
                Execute(db, "INSERT OR REPLACE INTO calendar_events (id, type, title, starts_at, ends_at, all_day, attendees, location, provider_link, status, reminder, recurrence, description) "
                    + "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12)",
                    item.Id, item.Type ?? "meeting", item.Title ?? "", item.StartsAt ?? "", item.EndsAt ?? "", item.AllDay, item.Attendees ?? "", item.Location ?? "",
                    item.ProviderLink ?? "", item.Status ?? "confirmed", item.Reminder, item.Recurrence ?? "none", item.Description ?? "");
            }
        }

        public void DeleteCalendarEvent(string id)
        {
            using (SqliteConnection db = Open())
            {
                Execute(db, "DELETE FROM calendar_events WHERE id = @p0", id);
            }
        }

        /// <summary>
        /// One row per address: senders of received mail and the To/CC recipients of sent mail.
        /// </summary>
        public List<NativeContactSummary> LoadContactSummaries(string search)
        {
            Dictionary<string, NativeContactSummary> contacts = new Dictionary<string, NativeContactSummary>(StringComparer.OrdinalIgnoreCase);
            // count adds one message to an address's tally and creates the entry the first time
            // the address is seen. The dictionary ignores case, so x@Y and x@y are one contact.
            Action<string, string, long, bool> count = (name, email, date, sent) =>
            {
                NativeContactSummary contact;
                // Rows come newest first, so the first row of an address is its last seen.
                if (!contacts.TryGetValue(email, out contact)) contacts[email] = contact = new NativeContactSummary { Email = email, Name = "", LastSeen = date > 0 ? FromUnix(date).ToString("yyyy-MM-dd HH:mm") : "" };
                name = (name ?? "").Trim().Trim('"');
                // The name is set only once, from the first row with a non-blank name that differs
                // from the address; since rows come newest first, that is the newest such name.
                if (string.IsNullOrWhiteSpace(contact.Name) && !string.Equals(name, email, StringComparison.OrdinalIgnoreCase)) contact.Name = name;
                contact.Messages++;
                if (sent) contact.Sent++;
                else contact.Received++;
            };
            using (SqliteConnection db = Open())
            {
                // Messages of all accounts are read together. The LEFT JOIN leaves column 5 NULL
                // when the account is gone.
                Query(db, "SELECT m.folder, m.sender, m.sender_email, m.extracts, m.message_date, lower(m.sender_email) = lower(a.email) FROM messages m LEFT JOIN accounts a ON a.id = m.account_id ORDER BY m.message_date DESC", r =>
                {
                    // A message counts as sent when it sits in a folder named Sent or its sender
                    // is the account's own address. Then the sender isn't counted, but each To and
                    // CC entry is.
                    bool sent = string.Equals(r.GetString(0), "Sent", StringComparison.OrdinalIgnoreCase) || (!r.IsDBNull(5) && r.GetInt64(5) != 0);
                    // A received message counts its sender only when that address contains an @.
                    if (!sent && r.GetString(2).Contains("@")) count(r.GetString(1), r.GetString(2), r.GetInt64(4), false);
                    if (sent)
                    {
                        foreach (string entry in Recipients(new List<string>(r.GetString(3).Split('\n'))))
                        {
                            string address = NativeSmtpClient.AddressOf(entry);
                            int lt = entry.LastIndexOf('<');
                            // The display name is the text before the last <, which count then
                            // trims of spaces and quotes.
                            if (address.Length > 0) count(lt > 0 ? entry.Substring(0, lt) : "", address, r.GetInt64(4), true);
                        }
                    }
                    return true;
                });
            }
            string filter = (search ?? "").Trim();
            List<NativeContactSummary> rows = new List<NativeContactSummary>();
            foreach (NativeContactSummary contact in contacts.Values)
            {
                // Keeps contacts whose address or name contains the filter, ignoring case; an
                // empty filter keeps them all.
                if (filter.Length > 0 && contact.Email.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0 && (contact.Name ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                rows.Add(contact);
            }
            // Most messages first, then address from A to Z ignoring case.
            rows.Sort((left, right) => right.Messages != left.Messages ? right.Messages.CompareTo(left.Messages) : string.Compare(left.Email, right.Email, StringComparison.OrdinalIgnoreCase));
            return rows;
        }

        public NativeDiagnosticsSnapshot LoadDiagnostics()
        {
            using (SqliteConnection db = Open())
            {
                // count takes a table name with an optional WHERE clause and runs COUNT(*) on it.
                Func<string, int> count = sql => Convert.ToInt32(Scalar(db, "SELECT COUNT(*) FROM " + sql));
                NativeDiagnosticsSnapshot snapshot = new NativeDiagnosticsSnapshot
                {
                    AccountCount = count("accounts"),
                    FolderCount = count("folders"),
                    MessageCount = count("messages"),
                    OutboxPending = count("outbox WHERE status = 'pending'"),
                    OutboxSending = count("outbox WHERE status = 'sending'"),
                    OutboxError = count("outbox WHERE status = 'error'"),
                    OutboxReview = count("outbox WHERE status = 'needs-review'"),
                    ActionPending = count("actions WHERE status = 'pending'"),
                    ActionError = count("actions WHERE status = 'error'")
                };
                // The newest 200 history rows; a deleted account shows its id in place of its
                // address.
                snapshot.RecentSync = Query(db, "SELECT COALESCE(a.email, h.account_id), h.operation, h.status, h.detail, h.created_at FROM sync_history h LEFT JOIN accounts a ON a.id = h.account_id ORDER BY h.id DESC LIMIT 200",
                    r => new NativeSyncHistoryRow
                    {
                        AccountEmail = r.GetString(0),
                        Operation = r.GetString(1),
                        Status = r.GetString(2),
                        Detail = r.GetString(3),
                        CreatedAtLocal = FromUnix(r.GetInt64(4)).ToString("yyyy-MM-dd HH:mm:ss")
                    });
                return snapshot;
            }
        }

        /// <summary>
        /// A consistent copy through SQLite's backup API, in a backups folder beside the database.
        /// </summary>
        public string BackupDatabase()
        {
            string folder = Path.Combine(Path.GetDirectoryName(databasePath), "backups");
            Directory.CreateDirectory(folder);
            // The name carries the time down to milliseconds, so backups taken close together
            // don't collide, as in clearpost-native-yyyyMMdd-HHmmss-fff.db.
            string path = Path.Combine(folder, Path.GetFileNameWithoutExtension(databasePath) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".db");
            using (SqliteConnection db = Open())
            using (SqliteConnection copy = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
            {
                // Pooling is off for the copy, so its file is closed on dispose rather than kept
                // by a pool. BackupDatabase then copies the open source's pages into it.
                copy.Open();
                db.BackupDatabase(copy);
            }
            return path;
        }

        public string RunIntegrityCheck()
        {
            using (SqliteConnection db = Open())
            {
                // SQLite returns the single row ok for a sound file, and one row per problem
                // otherwise; the rows are joined with newlines.
                return string.Join(Environment.NewLine, Query(db, "PRAGMA integrity_check", r => r.GetString(0)));
            }
        }

        /// <summary>
        /// Rebuilds the search index from the messages; returns how many it indexed.
        /// </summary>
        public int RepairFts()
        {
            using (SqliteConnection db = Open())
            using (SqliteTransaction transaction = db.BeginTransaction())
            {
                // The index is cleared and refilled in one transaction, so a failure leaves the
                // old index in place. The return value is the count of rows inserted.
                Execute(db, "DELETE FROM messages_fts");
                int indexed = Execute(db, IndexMessagesSql);
                transaction.Commit();
                return indexed;
            }
        }

        public void CompactDatabase()
        {
            using (SqliteConnection db = Open())
            {
                // VACUUM rewrites the whole file, and it has to run outside a transaction, as it
                // does here.
                Execute(db, "VACUUM");
            }
        }

        public int ClearSyncHistory()
        {
            using (SqliteConnection db = Open())
            {
                // Returns how many history rows were deleted.
                return Execute(db, "DELETE FROM sync_history");
            }
        }

        public string BuildReadinessReport()
        {
            StringBuilder report = new StringBuilder();
            report.AppendLine("ClearPost Native readiness report, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            report.AppendLine("Database: " + databasePath);
            List<NativeAccount> accounts = LoadAccounts();
            if (accounts.Count == 0) report.AppendLine().AppendLine("No accounts are set up.");
            using (SqliteConnection db = Open())
            {
                foreach (NativeAccount account in accounts)
                {
                    // Configured means a non-blank host and a positive port. These check only the
                    // stored settings; no connection is made.
                    bool imap = !string.IsNullOrWhiteSpace(account.ImapHost) && account.ImapPort > 0;
                    bool smtp = !string.IsNullOrWhiteSpace(account.SmtpHost) && account.SmtpPort > 0;
                    bool credential = WindowsCredentialStore.HasPassword(account.Id);
                    int folderCount = Convert.ToInt32(Scalar(db, "SELECT COUNT(*) FROM folders WHERE account_id = @p0", account.Id));
                    // Takes the newest history row whose operation starts with "sync ", so
                    // discovery and append rows don't count.
                    List<string> last = Query(db, "SELECT created_at, operation, status, detail FROM sync_history WHERE account_id = @p0 AND operation LIKE 'sync %' ORDER BY id DESC LIMIT 1",
                        r => FromUnix(r.GetInt64(0)).ToString("yyyy-MM-dd HH:mm") + " " + r.GetString(1) + ": " + r.GetString(2) + " (" + r.GetString(3) + ")", account.Id);
                    report.AppendLine();
                    report.AppendLine("Account: " + account.DisplayName);
                    report.AppendLine("  IMAP: " + (imap ? account.ImapHost + ":" + account.ImapPort : "host or port missing"));
                    report.AppendLine("  SMTP: " + (smtp ? account.SmtpHost + ":" + account.SmtpPort : "host or port missing"));
                    report.AppendLine("  Credential: " + (credential ? "stored" : "missing: no password stored in Credential Manager"));
                    report.AppendLine("  Folders: " + (folderCount > 0 ? folderCount + " discovered" : "none discovered yet"));
                    report.AppendLine("  Last sync: " + (last.Count > 0 ? last[0] : "never"));
                    // Sending needs SMTP settings and a credential; receiving also needs at least
                    // one discovered folder.
                    report.AppendLine("  Ready to send: " + (smtp && credential ? "yes" : "no") + "; ready to receive: " + (imap && credential && folderCount > 0 ? "yes" : "no"));
                }
            }
            NativeDiagnosticsSnapshot snapshot = LoadDiagnostics();
            report.AppendLine();
            report.AppendLine("Outbox pending/sending/error/review: " + snapshot.OutboxPending + "/" + snapshot.OutboxSending + "/" + snapshot.OutboxError + "/" + snapshot.OutboxReview);
            report.AppendLine("Queued actions pending/error: " + snapshot.ActionPending + "/" + snapshot.ActionError);
            // Both settings count as off when unset.
            report.AppendLine("Timer sync: " + (GetBooleanSetting("native.timer_sync_enabled", false) ? "on" : "off") + "; startup sync: " + (GetBooleanSetting("native.startup_sync_enabled", false) ? "on" : "off"));
            return report.ToString();
        }

        public void ExportReadinessReport(string path)
        {
            File.WriteAllText(path, BuildReadinessReport(), Encoding.UTF8);
        }

        /// <summary>
        /// The LEFT JOIN keeps rows whose account is gone, with an empty address, and
        /// ReadOutboxItem reads the columns in this order.
        /// </summary>
        private const string OutboxSelect = "SELECT o.id, o.account_id, COALESCE(a.email, ''), o.recipient, o.cc, o.bcc, o.subject, o.body, o.attachments_json, o.status, o.attempts, o.scheduled_at, o.idempotency_key, o.last_error FROM outbox o LEFT JOIN accounts a ON a.id = o.account_id";

        private static NativeOutboxItem ReadOutboxItem(SqliteDataReader r)
        {
            return new NativeOutboxItem
            {
                Id = r.GetString(0),
                AccountId = r.GetString(1),
                AccountEmail = r.GetString(2),
                Recipient = r.GetString(3),
                Cc = r.GetString(4),
                Bcc = r.GetString(5),
                Subject = r.GetString(6),
                Body = r.GetString(7),
                AttachmentsJson = r.GetString(8),
                Status = r.GetString(9),
                Attempts = r.GetInt32(10),
                ScheduledAt = r.GetInt64(11),
                IdempotencyKey = r.GetString(12),
                LastError = r.GetString(13)
            };
        }

        private NativeSendResult SendOutboxItem(NativeOutboxItem item, NativeAccount account)
        {
            using (SqliteConnection db = Open())
            {
                // The attempt is counted and the row marked sending before anything else, so a run
                // that stops mid-send leaves the row as sending rather than pending.
                Execute(db, "UPDATE outbox SET status = 'sending', attempts = attempts + 1 WHERE id = @p0", item.Id);
            }
            // The envelope gets To, Cc and Bcc together, with duplicates removed. BuildMessage
            // below gets only To and Cc, so Bcc addresses never appear in the message text.
            List<string> recipients = NativeSmtpClient.Addresses(item.Recipient + "," + item.Cc + "," + item.Bcc);
            // A row needs at least one To address, even when Cc or Bcc holds some.
            if (NativeSmtpClient.Addresses(item.Recipient).Count == 0) return MarkOutbox(item.Id, "error", "Recipient is required.", NativeSendResult.Fail("Recipient is required."));
            string password = WindowsCredentialStore.GetPassword(account.Id);
            List<NativeOutgoingAttachment> attachments = NativeOutgoingAttachment.FromJson(item.AttachmentsJson);
            string body = WithSignature(item.Body, account.Id);
            DateTime date = DateTime.Now;
            // Drops the sub-second ticks, so the Date header, the time label and the stored Unix
            // seconds all name the same second.
            date = date.AddTicks(-(date.Ticks % TimeSpan.TicksPerSecond));
            // The Message-ID comes from the row's idempotency key, so every attempt for this row
            // uses the same one.
            string messageId = NewMessageId(item.IdempotencyKey, account);
            byte[] raw = NativeSmtpClient.BuildMessage(account, item.Recipient, item.Cc, item.Subject, body, attachments, messageId, date);
            NativeSmtpResult smtp = NativeSmtpClient.Send(account, password, account.Email, recipients, raw);
            // A lost final reply becomes needs-review, which RequeueFailedOutboxItems leaves
            // alone. Any other failure becomes error.
            if (smtp.Ambiguous)
            {
                return MarkOutbox(item.Id, "needs-review", "Duplicate risk: the server may have accepted this message. " + smtp.Error, NativeSendResult.Review(smtp.Error));
            }
            if (!smtp.Ok) return MarkOutbox(item.Id, "error", smtp.Error, NativeSendResult.Fail(smtp.Error));

            string sentPath = RolePath(account.Id, "sent", "Sent");
            using (SqliteConnection db = Open())
            {
                // Status sent removes the row from the Outbox list, while last_error keeps the
                // refused-recipient text of a partial success.
                Execute(db, "UPDATE outbox SET status = 'sent', last_error = @p1 WHERE id = @p0", item.Id, smtp.Error ?? "");
                List<string> extracts = new List<string>();
                if (item.Recipient.Trim().Length > 0) extracts.Add("To: " + item.Recipient.Trim());
                if (item.Cc.Trim().Length > 0) extracts.Add("CC: " + item.Cc.Trim());
                List<string> metadata = attachments.ConvertAll(attachment => attachment.MetadataJson());
                // Writes a local copy in Sent with id "sent-" plus the outbox id, marked read,
                // with no UID and with To and CC kept as extracts. When the server's Sent copy
                // arrives by sync, StoreSyncedMessage deletes this row if its subject, address and
                // date all match.
                Execute(db, "INSERT OR REPLACE INTO messages (id, account_id, folder, raw_folder, uid, sender, sender_email, subject, time_label, message_date, is_read, body, extracts, attachments) "
                    + "VALUES (@p0, @p1, 'Sent', @p2, NULL, @p3, @p4, @p5, @p6, @p7, 1, @p8, @p9, @p10)",
                    "sent-" + item.Id, account.Id, sentPath, string.IsNullOrWhiteSpace(account.Name) ? account.Email : account.Name, account.Email,
                    string.IsNullOrWhiteSpace(item.Subject) ? "(no subject)" : item.Subject, date.ToString("MMM d h:mm tt"), ToUnix(date), body, string.Join("\n", extracts), "[" + string.Join(",", metadata) + "]");
                IndexMessage(db, "sent-" + item.Id);
            }
            // The IMAP copy to Sent is only recorded in history; its failure doesn't change the
            // successful result.
            NativeSendResult appended = NativeImapClient.AppendMessage(account, password, sentPath, raw, "(\\Seen)");
            AddHistory(account.Id, "append sent", appended.Ok ? "ok" : "error", appended.Ok ? "Copied to " + sentPath + "." : appended.Error);
            NativeSendResult result = NativeSendResult.Success();
            result.MessageId = messageId;
            result.Accepted = smtp.Accepted;
            result.Rejected = smtp.Rejected;
            return result;
        }

        /// <summary>
        /// Returns the given result, so callers can mark the row and return in one expression.
        /// </summary>
        private NativeSendResult MarkOutbox(string id, string status, string error, NativeSendResult result)
        {
            using (SqliteConnection db = Open())
            {
                Execute(db, "UPDATE outbox SET status = @p1, last_error = @p2 WHERE id = @p0", id, status, error ?? "");
            }
            return result;
        }

        private string WithSignature(string body, string accountId)
        {
            string signature = LoadSignature(accountId).Trim();
            // The body's trailing whitespace is trimmed and the signature follows a "-- " line.
            // Example: body "Hi" with signature "Thanks" gives Hi, a blank line, "-- " and Thanks.
            return signature.Length == 0 ? body ?? "" : (body ?? "").TrimEnd() + "\r\n\r\n-- \r\n" + signature;
        }

        private static string NewMessageId(string key, NativeAccount account)
        {
            // The domain is the text after the last @ of the account address; without an @ it is
            // clearpost.native. Example: key k with a@b gives <k@b>.
            int at = (account.Email ?? "").LastIndexOf('@');
            return "<" + key + "@" + (at >= 0 ? account.Email.Substring(at + 1) : "clearpost.native") + ">";
        }

        /// <summary>
        /// The server path of the account's folder with that role, or the standard name.
        /// </summary>
        private string RolePath(string accountId, string role, string fallback)
        {
            using (SqliteConnection db = Open())
            {
                // Takes the first folder with that role; a missing or blank path gives the
                // fallback.
                string path = Convert.ToString(Scalar(db, "SELECT raw_path FROM folders WHERE account_id = @p0 AND role = @p1 LIMIT 1", accountId, role));
                return string.IsNullOrWhiteSpace(path) ? fallback : path;
            }
        }

        private static NativeMessage ReadMessage(SqliteDataReader r)
        {
            StringBuilder body = new StringBuilder();
            // The shown body is the extract lines, a blank line, then the stored body, plus an
            // Attachments: line when any entry has a filename. Line feeds become the platform
            // newline.
            string extracts = r.GetString(8).Trim();
            if (extracts.Length > 0) body.Append(extracts.Replace("\n", Environment.NewLine)).Append(Environment.NewLine).Append(Environment.NewLine);
            body.Append(r.GetString(7).Replace("\n", Environment.NewLine));
            List<string> names = new List<string>();
            foreach (object item in new JavaScriptSerializer().DeserializeObject(r.GetString(9)) as object[] ?? new object[0])
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                if (row != null && row.ContainsKey("filename")) names.Add(Convert.ToString(row["filename"]));
            }
            if (names.Count > 0) body.Append(Environment.NewLine).Append(Environment.NewLine).Append("Attachments: ").Append(string.Join(", ", names));
            return new NativeMessage
            {
                Id = r.GetString(0),
                AccountId = r.GetString(1),
                Subject = r.GetString(2),
                Sender = r.GetString(3),
                SenderEmail = r.GetString(4),
                Folder = r.GetString(5),
                Received = r.GetString(6),
                Body = body.ToString(),
                IsRead = r.GetInt64(10) != 0,
                IsFlagged = r.GetInt64(11) != 0,
                HasImapUid = !r.IsDBNull(12) && r.GetString(12).Length > 0
            };
        }

        /// <summary>
        /// Stores or updates one synced message under its Id. While a provider action for it is
        /// still queued, its local folder and flags win. A local copy without a UID (a sent
        /// message, or one already moved on the server) is replaced by the server's copy.
        /// </summary>
        private static void StoreSyncedMessage(SqliteConnection db, NativeSyncedMessage message, bool held)
        {
            // @p15 is the held flag: while it is true, the existing folder, read and flagged
            // values are kept and the server's ignored. Every other column takes the server's
            // value, except body, which is kept when the incoming body is empty.
            Execute(db, "INSERT INTO messages (id, account_id, folder, raw_folder, uid, sender, sender_email, subject, time_label, message_date, is_read, is_flagged, body, extracts, attachments) "
                + "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14) ON CONFLICT (id) DO UPDATE SET "
                + "folder = CASE WHEN @p15 THEN messages.folder ELSE excluded.folder END, is_read = CASE WHEN @p15 THEN messages.is_read ELSE excluded.is_read END, "
                + "is_flagged = CASE WHEN @p15 THEN messages.is_flagged ELSE excluded.is_flagged END, raw_folder = excluded.raw_folder, uid = excluded.uid, sender = excluded.sender, "
                + "sender_email = excluded.sender_email, subject = excluded.subject, time_label = excluded.time_label, message_date = excluded.message_date, "
                + "body = CASE WHEN excluded.body = '' THEN messages.body ELSE excluded.body END, extracts = excluded.extracts, attachments = excluded.attachments",
                message.Id, message.AccountId, message.FolderDisplay, message.RawFolder, message.Uid, message.Sender ?? "", message.SenderEmail ?? "", message.Subject ?? "",
                message.TimeLabel ?? "", message.MessageDate, message.Read, message.Flagged, string.Join("\n\n", message.BodyParts ?? new List<string>()),
                string.Join("\n", message.Extracts), "[" + string.Join(",", message.Attachments ?? new List<string>()) + "]", held);
            // Removes UID-less rows that look like this message: same account, display folder,
            // subject, sender address and date, but another id, such as a local "sent-" row. The
            // synced copy takes their place.
            DeleteMessages(db, "account_id = @p0 AND folder = @p1 AND (uid IS NULL OR uid = '') AND id <> @p2 AND subject = @p3 AND sender_email = @p4 AND message_date = @p5",
                message.AccountId, message.FolderDisplay, message.Id, message.Subject ?? "", message.SenderEmail ?? "", message.MessageDate);
            // Reindexed after the upsert so the search text follows the stored row.
            IndexMessage(db, message.Id);
        }

        /// <summary>
        /// Puts one stored message's current text into the search index, replacing what it held.
        /// </summary>
        private static void IndexMessage(SqliteConnection db, string id)
        {
            // Deleting before inserting leaves exactly one index row per message id.
            Execute(db, "DELETE FROM messages_fts WHERE id = @p0", id);
            Execute(db, IndexMessagesSql + " WHERE id = @p0", id);
        }

        private static void DeleteMessages(SqliteConnection db, string where, params object[] args)
        {
            // The index rows go first because their subquery needs the message rows still present.
            // Both statements share the same WHERE text and arguments.
            Execute(db, "DELETE FROM messages_fts WHERE id IN (SELECT id FROM messages WHERE " + where + ")", args);
            Execute(db, "DELETE FROM messages WHERE " + where, args);
        }

        /// <summary>
        /// Queues a provider action for a message that has an IMAP UID; others change locally only.
        /// </summary>
        private static void QueueAction(SqliteConnection db, string messageId, Dictionary<string, object> payload, string targetPath)
        {
            // INSERT ... SELECT copies the account, the folders and the UID from the message row
            // at queue time; with no UID or no such message nothing is inserted. raw_folder
            // records where the server holds the message, which UpdateMessageFolder compares
            // against.
            Execute(db, "INSERT INTO actions (account_id, message_id, raw_folder, display_folder, uid, payload, target_path) "
                + "SELECT account_id, id, raw_folder, folder, uid, @p1, @p2 FROM messages WHERE id = @p0 AND uid IS NOT NULL AND uid <> ''",
                messageId, new JavaScriptSerializer().Serialize(payload), targetPath ?? "");
        }

        /// <summary>
        /// Applies queued actions oldest first. An applied action is removed; a failed one stays
        /// as "error" with its message and is tried again on the next run. After a move the local
        /// row loses its UID, so the target folder's sync replaces it with the server's copy.
        /// </summary>
        private int ApplyQueuedActions(Dictionary<string, NativeAccount> accounts)
        {
            int applied = 0;
            List<object[]> actions;
            using (SqliteConnection db = Open())
            {
                // All actions are read first, oldest id first, and the connection is closed before
                // any network call; each outcome then gets its own connection. Status isn't
                // filtered, so failed actions are tried again.
                actions = Query(db, "SELECT id, account_id, message_id, raw_folder, display_folder, uid, payload, target_path FROM actions ORDER BY id", r => new object[]
                {
                    r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7)
                });
            }
            foreach (object[] action in actions)
            {
                NativeAccount account;
                // An action whose account is missing stays in the table untouched.
                if (!accounts.TryGetValue((string)action[1], out account)) continue;
                Dictionary<string, object> payload = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>((string)action[6]);
                NativeImapActionResult result = NativeImapClient.ApplyMessageUpdate(account, WindowsCredentialStore.GetPassword(account.Id),
                    (string)action[3], (string)action[4], (string)action[5], payload, (string)action[7]);
                using (SqliteConnection db = Open())
                {
                    if (!result.Ok)
                    {
                        Execute(db, "UPDATE actions SET status = 'error', last_error = @p1 WHERE id = @p0", action[0], result.Error);
                        AddHistory(db, account.Id, "provider action", "error", result.Error);
                        continue;
                    }
                    Execute(db, "DELETE FROM actions WHERE id = @p0", action[0]);
                    // After a successful move the local row keeps its id but drops its UID and
                    // points at the target path. With no UID it can't be queued again, and the
                    // target folder's sync can match it.
                    if (((string)action[7]).Length > 0) Execute(db, "UPDATE messages SET uid = NULL, raw_folder = @p1 WHERE id = @p0", action[2], action[7]);
                    applied++;
                }
            }
            return applied;
        }

        /// <summary>
        /// The fields that reply and forward drafts need from one stored message; Account is null
        /// when the account is gone.
        /// </summary>
        private sealed class StoredMessage
        {
            public string AccountId;
            public NativeAccount Account;
            public string Sender;
            public string SenderEmail;
            public string Subject;
            public string DateText;
            public string Body;
            public List<string> Extracts;
        }

        private StoredMessage LoadStoredMessage(string messageId)
        {
            List<StoredMessage> rows;
            using (SqliteConnection db = Open())
            {
                // DateText shows message_date in local time when it is set, and otherwise the
                // stored time label.
                rows = Query(db, "SELECT account_id, sender, sender_email, subject, time_label, message_date, body, extracts FROM messages WHERE id = @p0", r => new StoredMessage
                {
                    AccountId = r.GetString(0),
                    Sender = r.GetString(1),
                    SenderEmail = r.GetString(2),
                    Subject = r.GetString(3),
                    DateText = r.GetInt64(5) > 0 ? FromUnix(r.GetInt64(5)).ToString("ddd, MMM d, yyyy h:mm tt") : r.GetString(4),
                    Body = r.GetString(6),
                    Extracts = new List<string>(r.GetString(7).Split('\n'))
                }, messageId);
            }
            // A missing message throws rather than giving an empty draft.
            if (rows.Count == 0) throw new InvalidOperationException("The message no longer exists.");
            rows[0].Account = LoadAccounts().Find(item => item.Id == rows[0].AccountId);
            return rows[0];
        }

        /// <summary>
        /// The To and CC entries of a message's "To: ..." and "CC: ..." extract lines.
        /// </summary>
        private static List<string> Recipients(List<string> extracts)
        {
            List<string> values = new List<string>();
            foreach (string label in new[] { "To:", "CC:" })
            {
                // Only the first To: line and the first CC: line count, matched ignoring case.
                // Their values are joined with a comma and split again by Entries.
                string line = extracts.Find(item => item.StartsWith(label, StringComparison.OrdinalIgnoreCase));
                if (line != null) values.Add(line.Substring(label.Length).Trim());
            }
            return NativeSmtpClient.Entries(string.Join(",", values));
        }

        /// <summary>
        /// Returns the trimmed subject unchanged when it already starts with any marker, ignoring
        /// case; otherwise the prefix plus the trimmed subject.
        /// </summary>
        private static string Prefixed(string prefix, string subject, params string[] existing)
        {
            string value = (subject ?? "").Trim();
            foreach (string marker in existing)
            {
                if (value.StartsWith(marker, StringComparison.OrdinalIgnoreCase)) return value;
            }
            return prefix + value;
        }

        private static string FtsPhrase(string value)
        {
            // Wraps the value as an FTS5 phrase with its double quotes doubled and a trailing *
            // for prefix matching. Example: say "hi" becomes "say ""hi"""*.
            return "\"" + value.Replace("\"", "\"\"") + "\"*";
        }

        private void AddHistory(string accountId, string operation, string status, string detail)
        {
            using (SqliteConnection db = Open())
            {
                AddHistory(db, accountId, operation, status, detail);
            }
        }

        private static void AddHistory(SqliteConnection db, string accountId, string operation, string status, string detail)
        {
            // The time is stored as Unix seconds in UTC, and a null detail as empty text.
            Execute(db, "INSERT INTO sync_history (account_id, operation, status, detail, created_at) VALUES (@p0, @p1, @p2, @p3, @p4)", accountId, operation, status, detail ?? "", ToUnix(DateTime.Now));
        }

        private SqliteConnection Open()
        {
            // A new connection with default settings on each call; callers dispose it with using.
            SqliteConnection db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString());
            db.Open();
            return db;
        }

        private static SqliteCommand Command(SqliteConnection db, string sql, object[] args)
        {
            SqliteCommand command = db.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                // Binds argument i as @pi only when that name occurs in the SQL text, so the order
                // of args has to follow the @p numbers. A null argument is bound as DBNull.
                if (sql.Contains("@p" + i)) command.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            }
            return command;
        }

        private static int Execute(SqliteConnection db, string sql, params object[] args)
        {
            using (SqliteCommand command = Command(db, sql, args)) return command.ExecuteNonQuery();
        }

        private static object Scalar(SqliteConnection db, string sql, params object[] args)
        {
            using (SqliteCommand command = Command(db, sql, args))
            {
                object value = command.ExecuteScalar();
                // No row and a NULL value both return null.
                return value == DBNull.Value ? null : value;
            }
        }

        /// <summary>
        /// Every row is read into the list before the reader and command are disposed, so read must
        /// not keep the reader.
        /// </summary>
        private static List<T> Query<T>(SqliteConnection db, string sql, Func<SqliteDataReader, T> read, params object[] args)
        {
            List<T> rows = new List<T>();
            using (SqliteCommand command = Command(db, sql, args))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read()) rows.Add(read(reader));
            }
            return rows;
        }

        private static long ToUnix(DateTime value)
        {
            // A local time is converted to UTC first, and the cast drops any fraction of a second.
            return (long)(value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static DateTime FromUnix(long seconds)
        {
            // The reverse of ToUnix, returned in local time.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime();
        }
    }
}
