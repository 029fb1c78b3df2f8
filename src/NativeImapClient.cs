/*
 * Speaks IMAP over TLS to list folders, download the newest headers and bodies, set or clear
 * flags, move a message, append a stored copy and pull one attachment out of a message. Each
 * network method checks its inputs, opens its own connection (20-second connect wait, 30-second
 * socket timeouts, port 993 by default) and logs in with LOGIN. It then runs a few commands
 * through a private ImapSession and logs out, and any exception becomes a Fail result rather than
 * escaping. Message text is parsed by hand: headers go into a case-insensitive dictionary with
 * encoded words decoded, and bodies are found by searching for content-type markers and "--"
 * boundary lines, then base64 or quoted-printable decoded. ImapSession holds the tag counter that
 * pairs each command with its tagged reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;

namespace ClearpostNative
{
    internal static class NativeImapClient
    {
        /// <summary>
        /// Allows TLS 1.2 only, sends no client certificate and checks certificate revocation. The
        /// server certificate is matched against the host name, and a handshake failure throws,
        /// which the caller's catch turns into Fail.
        /// </summary>
        private static void AuthenticateImapSsl(SslStream ssl, string host)
        {
            ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, true);
        }

        /// <summary>
        /// Runs the same body extraction SyncHeaders uses, straight on raw message bytes and
        /// without a connection.
        /// </summary>
        public static NativeBodyExtraction ExtractSafeBodyForVerification(byte[] rawMessage)
        {
            return ExtractSafeBody(rawMessage);
        }

        /// <summary>
        /// Returns the folder paths exactly as LIST gives them, with duplicates dropped and sorted
        /// ignoring case. These raw paths are what SELECT and COPY take later.
        /// </summary>
        public static NativeImapResult ListFolders(NativeAccount account, string password)
        {
            if (account == null) return NativeImapResult.Fail("Account is required.");
            if (string.IsNullOrWhiteSpace(account.ImapHost)) return NativeImapResult.Fail("IMAP host is missing.");
            if (string.IsNullOrWhiteSpace(account.Username)) return NativeImapResult.Fail("Username is missing.");
            // Only a null or empty password is refused; a password made of spaces goes through.
            if (string.IsNullOrEmpty(password)) return NativeImapResult.Fail("No credential stored for this account.");

            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    // TcpClient has no connect timeout of its own, so the asynchronous connect is
                    // waited on for at most 20 seconds.
                    IAsyncResult connect = tcp.BeginConnect(account.ImapHost, account.ImapPort > 0 ? account.ImapPort : 993, null, null);
                    // On timeout the using block disposes the client, which abandons the pending
                    // connect.
                    if (!connect.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20)))
                    {
                        return NativeImapResult.Fail("IMAP connection timed out.");
                    }
                    // EndConnect throws when the connect failed, for example on an unknown host,
                    // and the outer catch reports that message.
                    tcp.EndConnect(connect);
                    // Values are in milliseconds. A read or write stalled for 30 seconds throws an
                    // IOException, which ends the whole call as Fail.
                    tcp.ReceiveTimeout = 30000;
                    tcp.SendTimeout = 30000;

                    using (SslStream ssl = new SslStream(tcp.GetStream(), false))
                    {
                        AuthenticateImapSsl(ssl, account.ImapHost);
                        ImapSession session = new ImapSession(ssl);
                        session.ReadGreeting();
                        // Command throws on a NO or BAD tagged reply, so wrong credentials end up
                        // as Fail carrying the server's reply line.
                        session.Command("LOGIN " + Quote(account.Username) + " " + Quote(password));
                        // The empty reference and "*" pattern ask for every mailbox at every
                        // level; Command returns the untagged rows.
                        List<string> rows = session.Command("LIST \"\" \"*\"");
                        session.Command("LOGOUT");

                        List<string> folders = new List<string>();
                        foreach (string row in rows)
                        {
                            // The folder name is the last token of each row, so `* LIST
                            // (\HasNoChildren) "/" "Sent Items"` gives Sent Items.
                            string folder = ParseListFolder(row);
                            // List.Contains compares exactly, so names that differ only in case
                            // are both kept.
                            if (!string.IsNullOrWhiteSpace(folder) && !folders.Contains(folder)) folders.Add(folder);
                        }
                        folders.Sort(StringComparer.OrdinalIgnoreCase);
                        return NativeImapResult.Success(folders);
                    }
                }
            }
            catch (Exception ex)
            {
                return NativeImapResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Downloads the newest limit messages of one folder, taking the header and then the full
        /// body of each. A limit of zero or less takes every message.
        /// </summary>
        public static NativeHeaderSyncResult SyncHeaders(NativeAccount account, string password, string folder, int limit)
        {
            if (account == null) return NativeHeaderSyncResult.Fail("Account is required.");
            if (string.IsNullOrWhiteSpace(folder)) return NativeHeaderSyncResult.Fail("Folder is required.");
            if (string.IsNullOrWhiteSpace(account.ImapHost)) return NativeHeaderSyncResult.Fail("IMAP host is missing.");
            if (string.IsNullOrWhiteSpace(account.Username)) return NativeHeaderSyncResult.Fail("Username is missing.");
            if (string.IsNullOrEmpty(password)) return NativeHeaderSyncResult.Fail("No credential stored for this account.");

            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    IAsyncResult connect = tcp.BeginConnect(account.ImapHost, account.ImapPort > 0 ? account.ImapPort : 993, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20)))
                    {
                        return NativeHeaderSyncResult.Fail("IMAP connection timed out.");
                    }
                    tcp.EndConnect(connect);
                    tcp.ReceiveTimeout = 30000;
                    tcp.SendTimeout = 30000;

                    using (SslStream ssl = new SslStream(tcp.GetStream(), false))
                    {
                        AuthenticateImapSsl(ssl, account.ImapHost);
                        ImapSession session = new ImapSession(ssl);
                        session.ReadGreeting();
                        session.Command("LOGIN " + Quote(account.Username) + " " + Quote(password));
                        // Header fetches use BODY.PEEK, so reading headers does not mark messages
                        // as seen.
                        session.Command("SELECT " + Quote(folder));
                        List<string> searchRows = session.Command("UID SEARCH ALL");
                        List<string> uids = ParseSearchUids(searchRows);
                        NativeHeaderSyncResult result = new NativeHeaderSyncResult
                        {
                            Ok = true,
                            Available = uids.Count
                        };

                        // With 500 UIDs and limit 50, effectiveLimit is 50 and start is 450, so
                        // the last 50 UIDs in the server's order are fetched. Limit 80 with 30
                        // UIDs fetches all 30. With no UIDs, start is 0 and the loop does not run.
                        int effectiveLimit = limit <= 0 ? uids.Count : Math.Max(1, Math.Min(limit, uids.Count));
                        int start = Math.Max(0, uids.Count - effectiveLimit);
                        for (int i = start; i < uids.Count; i++)
                        {
                            string uid = uids[i];
                            NativeFetchedHeader fetched = session.FetchHeader(uid);
                            // A UID whose header fetch returns no literal is skipped silently,
                            // though Available still counts it.
                            if (fetched != null && fetched.Header.Length > 0)
                            {
                                NativeSyncedMessage parsed = ParseHeader(account, folder, uid, fetched.Header, fetched.Flags);
                                // The body is fetched on the same session right after its header,
                                // so each message costs at least two round trips.
                                byte[] body = session.FetchBody(uid);
                                // Without a body the message keeps its empty lists and BodyFetched
                                // stays false.
                                if (body != null && body.Length > 0)
                                {
                                    NativeBodyExtraction extraction = ExtractSafeBody(body);
                                    parsed.BodyParts = extraction.Parts;
                                    parsed.Snippet = extraction.Snippet;
                                    parsed.Attachments = extraction.Attachments;
                                    parsed.BodyFetched = true;
                                }
                                result.Messages.Add(parsed);
                            }
                        }
                        // The result is only returned after the loop, so an exception partway
                        // through discards every message fetched so far.
                        session.Command("LOGOUT");
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                return NativeHeaderSyncResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// The payload keys "read" and "flagged" set or clear \Seen and \Flagged. A targetRawPath
        /// that differs from the source moves the message by copy, delete flag and expunge, in that
        /// order.
        /// </summary>
        public static NativeImapActionResult ApplyMessageUpdate(NativeAccount account, string password, string rawFolder, string displayFolder, string uid,
            Dictionary<string, object> payload, string targetRawPath)
        {
            if (account == null) return NativeImapActionResult.Fail("Account is required.");
            // A blank UID returns success without connecting at all.
            if (string.IsNullOrWhiteSpace(uid)) return NativeImapActionResult.Success();
            // Only digits may reach the UID commands below, which put the UID into the command
            // line unquoted.
            if (!IsNumericUid(uid)) return NativeImapActionResult.Fail("Invalid IMAP UID.");

            // The raw server path is preferred; the display name is only used when no raw path is
            // stored.
            string sourceFolder = string.IsNullOrWhiteSpace(rawFolder) ? displayFolder : rawFolder;
            if (string.IsNullOrWhiteSpace(sourceFolder)) return NativeImapActionResult.Fail("Source folder is required.");
            if (string.IsNullOrWhiteSpace(account.ImapHost)) return NativeImapActionResult.Fail("IMAP host is missing.");
            if (string.IsNullOrWhiteSpace(account.Username)) return NativeImapActionResult.Fail("Username is missing.");
            if (string.IsNullOrEmpty(password)) return NativeImapActionResult.Fail("No credential stored for this account.");

            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    IAsyncResult connect = tcp.BeginConnect(account.ImapHost, account.ImapPort > 0 ? account.ImapPort : 993, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20)))
                    {
                        return NativeImapActionResult.Fail("IMAP connection timed out.");
                    }
                    tcp.EndConnect(connect);
                    tcp.ReceiveTimeout = 30000;
                    tcp.SendTimeout = 30000;

                    using (SslStream ssl = new SslStream(tcp.GetStream(), false))
                    {
                        AuthenticateImapSsl(ssl, account.ImapHost);
                        ImapSession session = new ImapSession(ssl);
                        session.ReadGreeting();
                        session.Command("LOGIN " + Quote(account.Username) + " " + Quote(password));
                        // Each step has its own catch so the error names the step that failed.
                        // Steps that already ran stay applied on the server.
                        try
                        {
                            session.Command("SELECT " + Quote(sourceFolder));
                        }
                        catch (Exception ex)
                        {
                            return NativeImapActionResult.Fail("Could not select folder " + sourceFolder + ": " + ex.Message);
                        }

                        if (PayloadHas(payload, "read"))
                        {
                            // A true value adds the flag. False, null or text that does not parse
                            // as a bool removes it. The SILENT form asks the server not to send
                            // the updated flags back.
                            string op = PayloadBool(payload, "read") ? "+FLAGS.SILENT" : "-FLAGS.SILENT";
                            try { session.Command("UID STORE " + uid + " " + op + " (\\Seen)"); }
                            catch (Exception ex) { return NativeImapActionResult.Fail("Could not update read state: " + ex.Message); }
                        }
                        if (PayloadHas(payload, "flagged"))
                        {
                            string op = PayloadBool(payload, "flagged") ? "+FLAGS.SILENT" : "-FLAGS.SILENT";
                            try { session.Command("UID STORE " + uid + " " + op + " (\\Flagged)"); }
                            catch (Exception ex) { return NativeImapActionResult.Fail("Could not update flag: " + ex.Message); }
                        }
                        // A move happens only when the target differs from the source, ignoring
                        // case.
                        if (!string.IsNullOrWhiteSpace(targetRawPath) && !string.Equals(targetRawPath, sourceFolder, StringComparison.OrdinalIgnoreCase))
                        {
                            // The copy runs before the delete, so a failed copy leaves the source
                            // message untouched.
                            try { session.Command("UID COPY " + uid + " " + Quote(targetRawPath)); }
                            catch (Exception ex) { return NativeImapActionResult.Fail("Could not copy to " + targetRawPath + ": " + ex.Message); }
                            try
                            {
                                session.Command("UID STORE " + uid + " +FLAGS.SILENT (\\Deleted)");
                                // EXPUNGE removes every message in the selected folder that
                                // carries \Deleted, this one included.
                                session.Command("EXPUNGE");
                            }
                            catch (Exception ex)
                            {
                                // In this case the message exists in the target, and the source
                                // may still hold it.
                                return NativeImapActionResult.Fail("Copied to " + targetRawPath + " but could not delete source: " + ex.Message);
                            }
                        }

                        session.Command("LOGOUT");
                        return NativeImapActionResult.Success();
                    }
                }
            }
            catch (Exception ex)
            {
                return NativeImapActionResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Stores raw message bytes in a folder, such as a sent copy. It returns a
        /// NativeSendResult, so success counts one accepted message.
        /// </summary>
        public static NativeSendResult AppendMessage(NativeAccount account, string password, string folder, byte[] rawMessage, string flags)
        {
            if (account == null) return NativeSendResult.Fail("Account is required.");
            if (string.IsNullOrWhiteSpace(folder)) return NativeSendResult.Fail("Sent folder is required.");
            if (string.IsNullOrWhiteSpace(account.ImapHost)) return NativeSendResult.Fail("IMAP host is missing.");
            if (string.IsNullOrWhiteSpace(account.Username)) return NativeSendResult.Fail("Username is missing.");
            if (string.IsNullOrEmpty(password)) return NativeSendResult.Fail("No credential stored for this account.");

            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    IAsyncResult connect = tcp.BeginConnect(account.ImapHost, account.ImapPort > 0 ? account.ImapPort : 993, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20)))
                    {
                        return NativeSendResult.Fail("IMAP connection timed out.");
                    }
                    tcp.EndConnect(connect);
                    tcp.ReceiveTimeout = 30000;
                    tcp.SendTimeout = 30000;

                    using (SslStream ssl = new SslStream(tcp.GetStream(), false))
                    {
                        AuthenticateImapSsl(ssl, account.ImapHost);
                        ImapSession session = new ImapSession(ssl);
                        session.ReadGreeting();
                        session.Command("LOGIN " + Quote(account.Username) + " " + Quote(password));
                        // A null message is sent as an empty literal, and blank flags become
                        // (\Seen) inside Append.
                        session.Append(folder, rawMessage ?? new byte[0], flags);
                        session.Command("LOGOUT");
                        return NativeSendResult.Success();
                    }
                }
            }
            catch (Exception ex)
            {
                return NativeSendResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Downloads the whole message again and returns the first part whose file name matches,
        /// ignoring case.
        /// </summary>
        public static NativeFetchedAttachment FetchAttachment(NativeAccount account, string password, string folder, string uid, string fileName)
        {
            if (account == null) return NativeFetchedAttachment.Fail("Account is required.");
            if (string.IsNullOrWhiteSpace(folder)) return NativeFetchedAttachment.Fail("Folder is required.");
            if (string.IsNullOrWhiteSpace(uid)) return NativeFetchedAttachment.Fail("IMAP UID is required.");
            if (!IsNumericUid(uid)) return NativeFetchedAttachment.Fail("Invalid IMAP UID.");
            if (string.IsNullOrEmpty(password)) return NativeFetchedAttachment.Fail("No credential stored for this account.");
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    IAsyncResult connect = tcp.BeginConnect(account.ImapHost, account.ImapPort > 0 ? account.ImapPort : 993, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20))) return NativeFetchedAttachment.Fail("IMAP connection timed out.");
                    tcp.EndConnect(connect);
                    tcp.ReceiveTimeout = 30000;
                    tcp.SendTimeout = 30000;
                    using (SslStream ssl = new SslStream(tcp.GetStream(), false))
                    {
                        AuthenticateImapSsl(ssl, account.ImapHost);
                        ImapSession session = new ImapSession(ssl);
                        session.ReadGreeting();
                        session.Command("LOGIN " + Quote(account.Username) + " " + Quote(password));
                        session.Command("SELECT " + Quote(folder));
                        byte[] raw = session.FetchBody(uid);
                        // LOGOUT comes before parsing, so the connection is finished before the
                        // message is decoded.
                        session.Command("LOGOUT");
                        if (raw == null || raw.Length == 0) return NativeFetchedAttachment.Fail("No message returned by server.");
                        NativeFetchedAttachment found = ExtractAttachment(DecodeMessageBytes(raw), fileName);
                        return found ?? NativeFetchedAttachment.Fail("Attachment not found.");
                    }
                }
            }
            catch (Exception ex) { return NativeFetchedAttachment.Fail(ex.Message); }
        }

        /// <summary>
        /// The text is cut at every line that starts with "--", which includes boundary lines. Each
        /// chunk's headers are read for a filename, or a name when filename is absent. The body
        /// after the first blank line is base64 decoded; if that fails, the trimmed text is used as
        /// UTF-8 bytes.
        /// </summary>
        private static NativeFetchedAttachment ExtractAttachment(string raw, string fileName)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            // Line ends are normalized to LF first, so the "\n--" and "\n\n" searches work for
            // CRLF and LF messages alike.
            string[] parts = raw.Replace("\r\n", "\n").Split(new[] { "\n--" }, StringSplitOptions.None);
            foreach (string part in parts)
            {
                string headers = HeaderOnly(part);
                // A chunk with no blank line has no header/body split, so it is skipped; the
                // preamble before the first boundary is one such chunk.
                if (headers.Length == 0) continue;
                string name = MimeParameter(headers, "filename");
                if (string.IsNullOrWhiteSpace(name)) name = MimeParameter(headers, "name");
                if (!string.Equals(name, fileName, StringComparison.OrdinalIgnoreCase)) continue;
                int body = part.IndexOf("\n\n", StringComparison.Ordinal);
                if (body < 0) continue;
                string encoded = part.Substring(body + 2);
                byte[] data;
                try { data = Convert.FromBase64String(RemoveWhitespace(encoded)); }
                catch { data = Encoding.UTF8.GetBytes(encoded.Trim()); }
                return new NativeFetchedAttachment { Ok = true, FileName = name, ContentType = ContentTypeFromHeader(headers), Data = data };
            }
            return null;
        }
        /// <summary>
        /// Only the key's presence counts. A key with a null value still triggers an update, and
        /// PayloadBool then reads it as false, which clears the flag.
        /// </summary>
        private static bool PayloadHas(Dictionary<string, object> payload, string key)
        {
            return payload != null && payload.ContainsKey(key);
        }

        /// <summary>
        /// A real bool is used directly. Anything else is turned into text and parsed, so "True"
        /// and "false" work, while "1" or "yes" read as false.
        /// </summary>
        private static bool PayloadBool(Dictionary<string, object> payload, string key)
        {
            if (payload == null || !payload.TryGetValue(key, out object value) || value == null) return false;
            if (value is bool) return (bool)value;
            bool parsed;
            return bool.TryParse(Convert.ToString(value), out parsed) && parsed;
        }

        /// <summary>
        /// Null or empty text has no characters to reject and returns true; the callers check for
        /// blank UIDs before this.
        /// </summary>
        private static bool IsNumericUid(string uid)
        {
            foreach (char ch in uid ?? "")
            {
                if (ch < '0' || ch > '9') return false;
            }
            return true;
        }

        /// <summary>
        /// CR and LF are removed so a value cannot split the command into two lines. Backslashes
        /// are escaped before quotes so the added escapes are not doubled: a"b becomes "a\"b".
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? "").Replace("\r", "").Replace("\n", "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string ParseListFolder(string row)
        {
            // Rows that are not untagged LIST replies give an empty name, which ListFolders skips.
            if (string.IsNullOrWhiteSpace(row) || !row.StartsWith("* LIST ", StringComparison.OrdinalIgnoreCase)) return "";
            List<string> tokens = TokenizeImapList(row);
            return tokens.Count > 0 ? tokens[tokens.Count - 1] : "";
        }

        /// <summary>
        /// Splits a row at whitespace outside double quotes. The quotes are removed and backslash
        /// escapes inside them are undone, while backslashes outside quotes are kept. `* LIST
        /// (\HasNoChildren) "/" "Sent Items"` gives *, LIST, (\HasNoChildren), / and Sent Items.
        /// </summary>
        private static List<string> TokenizeImapList(string row)
        {
            List<string> tokens = new List<string>();
            StringBuilder current = new StringBuilder();
            bool inQuote = false;
            bool escaping = false;
            for (int i = 0; i < (row ?? "").Length; i++)
            {
                char ch = row[i];
                if (escaping)
                {
                    current.Append(ch);
                    escaping = false;
                }
                else if (inQuote && ch == '\\')
                {
                    escaping = true;
                }
                else if (ch == '"')
                {
                    inQuote = !inQuote;
                }
                else if (!inQuote && char.IsWhiteSpace(ch))
                {
                    if (current.Length > 0)
                    {
                        tokens.Add(current.ToString());
                        current.Length = 0;
                    }
                }
                else
                {
                    current.Append(ch);
                }
            }
            if (current.Length > 0) tokens.Add(current.ToString());
            return tokens;
        }

        /// <summary>
        /// Substring(8) drops "* SEARCH", so "* SEARCH 4 9 12" gives 4, 9 and 12 in the server's
        /// order. A bare "* SEARCH" gives nothing.
        /// </summary>
        private static List<string> ParseSearchUids(List<string> rows)
        {
            List<string> uids = new List<string>();
            foreach (string row in rows)
            {
                if (!row.StartsWith("* SEARCH", StringComparison.OrdinalIgnoreCase)) continue;
                string[] parts = row.Substring(8).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string part in parts)
                {
                    if (part.Length > 0) uids.Add(part);
                }
            }
            return uids;
        }

        private static NativeSyncedMessage ParseHeader(NativeAccount account, string folder, string uid, byte[] header, string flags)
        {
            string text = Encoding.UTF8.GetString(header);
            Dictionary<string, string> fields = ParseHeaderFields(text);
            string from = DecodeHeader(Header(fields, "From"));
            string displayName = "";
            string email = from;
            int lt = from.LastIndexOf('<');
            int gt = from.LastIndexOf('>');
            if (lt >= 0 && gt > lt)
            {
                displayName = from.Substring(0, lt).Trim().Trim('"');
                email = from.Substring(lt + 1, gt - lt - 1).Trim();
            }

            string subject = DecodeHeader(Header(fields, "Subject"));
            if (string.IsNullOrWhiteSpace(subject)) subject = "(no subject)";
            DateTime parsedDate;
            long epoch = 0;
            string timeLabel = "Synced";
            // Uses the current culture. When the Date text does not parse, MessageDate stays 0 and
            // the label reads "Synced".
            if (DateTime.TryParse(Header(fields, "Date"), out parsedDate))
            {
                parsedDate = parsedDate.ToLocalTime();
                // The offset between the parsed time in UTC and 1970-01-01 gives whole Unix
                // seconds; the fraction is dropped by the cast.
                epoch = (long)(parsedDate.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds;
                timeLabel = parsedDate.ToString("MMM d h:mm tt");
            }

            // Lower-cased so \Seen and \Flagged match however the server spells them.
            string flagText = (flags ?? "").ToLowerInvariant();
            NativeSyncedMessage result = new NativeSyncedMessage
            {
                Id = MessageIdFor(account.Id, folder, uid),
                AccountId = account.Id,
                RawFolder = folder,
                FolderDisplay = FolderDisplayName(folder),
                Uid = uid,
                Sender = string.IsNullOrWhiteSpace(displayName) ? (string.IsNullOrWhiteSpace(email) ? "Unknown sender" : email) : displayName,
                SenderEmail = email,
                Subject = subject,
                TimeLabel = timeLabel,
                MessageDate = epoch,
                Read = flagText.Contains("\\seen"),
                Flagged = flagText.Contains("\\flagged")
            };

            AddExtract(result.Extracts, "To", DecodeHeader(Header(fields, "To")));
            AddExtract(result.Extracts, "CC", DecodeHeader(Header(fields, "Cc")));
            return result;
        }

        /// <summary>
        /// Picks the text/plain part, else the HTML part reduced to text, else everything after the
        /// top headers. The result is normalized, capped at 100000 characters and split into
        /// paragraphs. Parts is never left empty, so Parts[0] for the snippet always exists.
        /// </summary>
        private static NativeBodyExtraction ExtractSafeBody(byte[] rawMessage)
        {
            string raw = DecodeMessageBytes(rawMessage);
            string text = ExtractMimeText(raw, "text/plain");
            string html = ExtractMimeText(raw, "text/html");
            string selected = !string.IsNullOrWhiteSpace(text) ? text : HtmlToSafeText(html);
            if (string.IsNullOrWhiteSpace(selected))
            {
                selected = StripHeaders(raw);
            }
            selected = NormalizeBodyText(selected);
            if (selected.Length > 100000) selected = selected.Substring(0, 100000);

            NativeBodyExtraction result = new NativeBodyExtraction();
            if (string.IsNullOrWhiteSpace(selected))
            {
                result.Parts.Add("This message did not contain a readable text body.");
            }
            else
            {
                foreach (string part in SplitParagraphs(selected))
                {
                    if (part.Length > 0) result.Parts.Add(part);
                }
                if (result.Parts.Count == 0) result.Parts.Add(selected);
            }
            result.Snippet = result.Parts[0];
            // Attachment details come from the whole raw message, whichever body part was chosen
            // above.
            result.Attachments = ExtractAttachmentMetadata(raw);
            return result;
        }
        /// <summary>
        /// Each part that looks like an attachment becomes one JSON object in text form with
        /// filename, contentType, size and dangerous keys. An example is
        /// {"filename":"report.pdf","contentType":"application/pdf","size":1024,"dangerous":false}.
        /// </summary>
        private static List<string> ExtractAttachmentMetadata(string raw)
        {
            List<string> attachments = new List<string>();
            if (string.IsNullOrWhiteSpace(raw)) return attachments;
            string[] parts = raw.Replace("\r\n", "\n").Split(new[] { "\n--" }, StringSplitOptions.None);
            foreach (string part in parts)
            {
                string partHeaders = HeaderOnly(part);
                if (partHeaders.Length == 0) continue;
                if (!IsAttachmentLikePart(partHeaders)) continue;
                string name = MimeParameter(partHeaders, "filename");
                if (string.IsNullOrWhiteSpace(name)) name = MimeParameter(partHeaders, "name");
                if (string.IsNullOrWhiteSpace(name)) name = "attachment.bin";
                string contentType = ContentTypeFromHeader(partHeaders);
                int size = EncodedBodySize(part);
                Dictionary<string, object> item = new Dictionary<string, object>();
                item["filename"] = name;
                item["contentType"] = contentType;
                item["size"] = size;
                item["dangerous"] = DangerousAttachmentName(name);
                attachments.Add(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(item));
            }
            return attachments;
        }

        /// <summary>
        /// The text before the first blank line, or "" when there is none; callers skip chunks that
        /// give "". The input must already use LF line ends.
        /// </summary>
        private static string HeaderOnly(string part)
        {
            int idx = part.IndexOf("\n\n", StringComparison.Ordinal);
            return idx >= 0 ? part.Substring(0, idx) : "";
        }
        /// <summary>
        /// Takes the first Content-Type line and keeps the media type before any ';', so
        /// "Content-Type: text/plain; charset=utf-8" gives text/plain. No such line gives
        /// application/octet-stream.
        /// </summary>
        private static string ContentTypeFromHeader(string header)
        {
            using (StringReader reader = new StringReader(header ?? ""))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
                    {
                        string value = line.Substring("Content-Type:".Length).Trim();
                        int semi = value.IndexOf(';');
                        return semi >= 0 ? value.Substring(0, semi).Trim() : value;
                    }
                }
            }
            return "application/octet-stream";
        }
        /// <summary>
        /// The extended form name*= is tried first and decoded as charset''percent-bytes; the plain
        /// name= form goes through DecodeHeader for encoded words. The whole header text is
        /// searched, so the first match anywhere wins.
        /// </summary>
        private static string MimeParameter(string header, string name)
        {
            string extendedKey = name + "*=";
            int extendedIndex = header.IndexOf(extendedKey, StringComparison.OrdinalIgnoreCase);
            if (extendedIndex >= 0)
            {
                extendedIndex += extendedKey.Length;
                string rawValue = ReadMimeParameterValue(header, extendedIndex);
                return DecodeMimeParameterValue(rawValue, true);
            }

            string key = name + "=";
            int idx = header.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return "";
            idx += key.Length;
            return DecodeMimeParameterValue(ReadMimeParameterValue(header, idx), false);
        }

        /// <summary>
        /// Skips leading whitespace. A quoted value runs to the next quote, and an unquoted value
        /// runs to ';' or the end of the line. A quote that is never closed gives "".
        /// </summary>
        private static string ReadMimeParameterValue(string header, int index)
        {
            if (string.IsNullOrEmpty(header) || index >= header.Length) return "";
            while (index < header.Length && char.IsWhiteSpace(header[index])) index++;
            if (index < header.Length && header[index] == '"')
            {
                int end = header.IndexOf('"', index + 1);
                return end > index ? header.Substring(index + 1, end - index - 1) : "";
            }
            int stop = index;
            while (stop < header.Length && header[stop] != ';' && header[stop] != '\r' && header[stop] != '\n') stop++;
            return header.Substring(index, stop - index).Trim();
        }

        /// <summary>
        /// For "utf-8''r%C3%A9sum%C3%A9.pdf" the charset is utf-8 and the percent bytes decode to
        /// "résumé.pdf". "''" at the very start leaves the charset at utf-8.
        /// </summary>
        private static string DecodeMimeParameterValue(string value, bool encoded)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string decoded = value.Trim();
            if (encoded)
            {
                int firstQuote = decoded.IndexOf("''", StringComparison.Ordinal);
                string charset = firstQuote > 0 ? decoded.Substring(0, firstQuote) : "utf-8";
                string bytes = firstQuote >= 0 ? decoded.Substring(firstQuote + 2) : decoded;
                try
                {
                    return EncodingFor(charset).GetString(PercentDecodeBytes(bytes)).Trim();
                }
                catch
                {
                    // When byte decoding throws, the text is URI-unescaped instead, and failing
                    // that it is returned trimmed as it stands.
                    try { return Uri.UnescapeDataString(bytes).Trim(); }
                    catch { return bytes.Trim(); }
                }
            }
            return DecodeHeader(decoded);
        }

        /// <summary>
        /// "%41" becomes the byte 0x41 and skips its two hex digits. A '%' without valid hex is
        /// kept as a plain character.
        /// </summary>
        private static byte[] PercentDecodeBytes(string value)
        {
            List<byte> output = new List<byte>();
            for (int i = 0; i < (value ?? "").Length; i++)
            {
                char ch = value[i];
                if (ch == '%' && i + 2 < value.Length)
                {
                    string hex = value.Substring(i + 1, 2);
                    byte b;
                    if (byte.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
                    {
                        output.Add(b);
                        i += 2;
                        continue;
                    }
                }
                // The cast keeps the low eight bits of the character, which is exact for ASCII
                // text.
                output.Add((byte)ch);
            }
            return output.ToArray();
        }
        /// <summary>
        /// Base64 bodies report their decoded byte count, so 8 characters with no padding give 6.
        /// Other bodies report their character count with whitespace removed.
        /// </summary>
        private static int EncodedBodySize(string part)
        {
            int idx = part.IndexOf("\n\n", StringComparison.Ordinal);
            if (idx < 0) return 0;
            string b64 = RemoveWhitespace(part.Substring(idx + 2));
            try { return Convert.FromBase64String(b64).Length; }
            catch { return b64.Length; }
        }

        /// <summary>
        /// The extension match ignores case and only looks at the last extension, so
        /// "report.PDF.exe" counts as dangerous.
        /// </summary>
        private static bool DangerousAttachmentName(string name)
        {
            string ext = Path.GetExtension(name ?? "").ToLowerInvariant();
            return ext == ".exe" || ext == ".bat" || ext == ".cmd" || ext == ".ps1" || ext == ".vbs" || ext == ".js" || ext == ".scr" || ext == ".msi";
        }

        /// <summary>
        /// Strict UTF-8 is tried first and throws on invalid bytes. Such messages are then read
        /// with the system's default code page instead.
        /// </summary>
        private static string DecodeMessageBytes(byte[] raw)
        {
            if (raw == null || raw.Length == 0) return "";
            try { return new UTF8Encoding(false, true).GetString(raw); } catch { return Encoding.Default.GetString(raw); }
        }

        /// <summary>
        /// Finds the first "content-type: &lt;type&gt;" in a lower-cased copy, with exactly one
        /// space after the colon. It returns the decoded text from the blank line after it up to
        /// the next boundary line. A part marked as an attachment gives "". A message with no
        /// Content-Type at all counts as plain text after its headers.
        /// </summary>
        private static string ExtractMimeText(string raw, string contentType)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // ToLowerInvariant maps each character on its own and keeps the length, so indexes
            // found in lower line up with raw.
            string lower = raw.ToLowerInvariant();
            string marker = "content-type: " + contentType;
            int markerIndex = lower.IndexOf(marker);
            if (markerIndex < 0)
            {
                return contentType == "text/plain" && lower.IndexOf("content-type:") < 0 ? StripHeaders(raw) : "";
            }
            // A CRLF blank line is looked for first, then an LF one, and sepLen records which one
            // was found.
            int headerEnd = raw.IndexOf("\r\n\r\n", markerIndex, StringComparison.Ordinal);
            int sepLen = 4;
            if (headerEnd < 0)
            {
                headerEnd = raw.IndexOf("\n\n", markerIndex, StringComparison.Ordinal);
                sepLen = 2;
            }
            if (headerEnd < 0) return "";
            // HeaderBlock spans the whole part header, not just the Content-Type line, so
            // disposition and transfer encoding can be read.
            string partHeaders = HeaderBlock(raw, markerIndex);
            if (IsAttachmentLikePart(partHeaders))
            {
                return "";
            }

            int next = raw.IndexOf("\r\n--", headerEnd + sepLen, StringComparison.Ordinal);
            if (next < 0) next = raw.IndexOf("\n--", headerEnd + sepLen, StringComparison.Ordinal);
            // With no later boundary, the body runs to the end of the message.
            string body = next > headerEnd ? raw.Substring(headerEnd + sepLen, next - headerEnd - sepLen) : raw.Substring(headerEnd + sepLen);
            return DecodeTransfer(body, partHeaders);
        }

        /// <summary>
        /// The block starts at the boundary line before the marker, failing that at the blank line
        /// before it, failing that at the start. It ends at the first blank line after the marker.
        /// </summary>
        private static string HeaderBlock(string raw, int markerIndex)
        {
            int start = raw.LastIndexOf("\n--", markerIndex, StringComparison.Ordinal);
            if (start < 0) start = raw.LastIndexOf("\r\n\r\n", markerIndex, StringComparison.Ordinal);
            if (start < 0) start = 0;
            int end = raw.IndexOf("\r\n\r\n", markerIndex, StringComparison.Ordinal);
            if (end < 0) end = raw.IndexOf("\n\n", markerIndex, StringComparison.Ordinal);
            return end > start ? raw.Substring(start, end - start) : "";
        }

        /// <summary>
        /// Any one of the substrings is enough. A text part such as `Content-Type: text/plain;
        /// name=x.txt` counts as an attachment, and ExtractMimeText then skips it.
        /// </summary>
        private static bool IsAttachmentLikePart(string partHeaders)
        {
            if (string.IsNullOrWhiteSpace(partHeaders)) return false;
            string partLower = partHeaders.ToLowerInvariant();
            return partLower.IndexOf("content-disposition: attachment", StringComparison.Ordinal) >= 0
                || partLower.IndexOf("filename=", StringComparison.Ordinal) >= 0
                || partLower.IndexOf("filename*=", StringComparison.Ordinal) >= 0
                || partLower.IndexOf(" name=", StringComparison.Ordinal) >= 0
                || partLower.IndexOf(" name*=", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Base64 and quoted-printable bodies are decoded as UTF-8 whatever charset the part names.
        /// Other encodings come back trimmed, and a decode error returns the trimmed raw text.
        /// </summary>
        private static string DecodeTransfer(string body, string headers)
        {
            string h = (headers ?? "").ToLowerInvariant();
            string trimmed = (body ?? "").Trim();
            try
            {
                if (h.Contains("content-transfer-encoding: base64"))
                {
                    return Encoding.UTF8.GetString(Convert.FromBase64String(RemoveWhitespace(trimmed)));
                }
                if (h.Contains("content-transfer-encoding: quoted-printable"))
                {
                    return DecodeQuotedPrintable(trimmed);
                }
            }
            catch { return trimmed; }
            return trimmed;
        }

        private static string RemoveWhitespace(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value ?? "")
            {
                if (!char.IsWhiteSpace(ch)) sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// "=C3=A9" becomes the bytes C3 and A9, which read as "é" in UTF-8. An '=' followed by
        /// anything other than hex or a line end is kept as it is.
        /// </summary>
        private static string DecodeQuotedPrintable(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            MemoryStream output = new MemoryStream();
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch == '=' && i + 2 < value.Length)
                {
                    // A soft line break, "=" then CRLF or LF, is dropped whole, so the wrapped line
                    // reads as one.
                    if (value[i + 1] == '\r' || value[i + 1] == '\n')
                    {
                        // For "=\r\n" two more characters are skipped, and for "=\n" one.
                        i += value[i + 1] == '\r' && value[i + 2] == '\n' ? 2 : 1;
                        continue;
                    }
                    string hex = value.Substring(i + 1, 2);
                    int code;
                    if (int.TryParse(hex, NumberStyles.HexNumber, null, out code))
                    {
                        output.WriteByte((byte)code);
                        i += 2;
                        continue;
                    }
                }
                output.WriteByte((byte)ch);
            }
            return Encoding.UTF8.GetString(output.ToArray());
        }

        /// <summary>
        /// Everything after the first blank line, CRLF tried before LF. Text with no blank line
        /// comes back whole.
        /// </summary>
        private static string StripHeaders(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            int idx = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            int length = 4;
            if (idx < 0)
            {
                idx = raw.IndexOf("\n\n", StringComparison.Ordinal);
                length = 2;
            }
            return idx >= 0 ? raw.Substring(idx + length) : raw;
        }

        /// <summary>
        /// Script, style, iframe, object, embed and form elements are dropped with their contents;
        /// &lt;br&gt; becomes a newline, &lt;/p&gt; a blank line and every other tag a space.
        /// Entities are decoded last, so "&amp;lt;b&amp;gt;" ends up as the literal text
        /// "&lt;b&gt;", not as a removed tag.
        /// </summary>
        private static string HtmlToSafeText(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return "";
            string text = Regex.Replace(html, @"(?is)<(script|style|iframe|object|embed|form)\b.*?</\1>", " ");
            text = Regex.Replace(text, @"(?is)<br\s*/?>", "\n");
            text = Regex.Replace(text, @"(?is)</p\s*>", "\n\n");
            text = Regex.Replace(text, @"(?is)<[^>]+>", " ");
            return WebUtility.HtmlDecode(text);
        }

        /// <summary>
        /// All line ends become LF, runs of tabs and spaces become one space, and three or more
        /// newlines become two, so blank lines stay as the paragraph separators SplitParagraphs
        /// cuts at.
        /// </summary>
        private static string NormalizeBodyText(string value)
        {
            string text = (value ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            text = Regex.Replace(text, @"[\t ]+", " ");
            text = Regex.Replace(text, @"\n{3,}", "\n\n");
            return text.Trim();
        }

        private static List<string> SplitParagraphs(string value)
        {
            List<string> result = new List<string>();
            // Splits at blank lines and drops empty and whitespace-only pieces after trimming.
            string[] chunks = (value ?? "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string chunk in chunks)
            {
                string text = chunk.Trim();
                if (text.Length > 0) result.Add(text);
            }
            return result;
        }

        /// <summary>
        /// Reading stops at the first blank line, the end of the header block. Folded lines
        /// starting with a space or tab are joined with one space. A repeated header keeps only its
        /// last value, and lines with no colon are skipped.
        /// </summary>
        private static Dictionary<string, string> ParseHeaderFields(string text)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string currentName = null;
            StringBuilder current = new StringBuilder();
            using (StringReader reader = new StringReader(text ?? ""))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0) break;
                    if ((line[0] == ' ' || line[0] == '\t') && currentName != null)
                    {
                        current.Append(" " + line.Trim());
                        continue;
                    }
                    if (currentName != null) fields[currentName] = current.ToString();
                    int colon = line.IndexOf(':');
                    if (colon <= 0) continue;
                    currentName = line.Substring(0, colon);
                    current.Length = 0;
                    current.Append(line.Substring(colon + 1).Trim());
                }
            }
            if (currentName != null) fields[currentName] = current.ToString();
            return fields;
        }

        private static string Header(Dictionary<string, string> headers, string name)
        {
            string value;
            return headers.TryGetValue(name, out value) ? value : "";
        }

        private static string DecodeHeader(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // CR and LF turn into spaces first so folded encoded words are matched on one line.
            // "=?utf-8?Q?Caf=C3=A9?=" becomes "Café".
            string replaced = value.Replace("\r", " ").Replace("\n", " ");
            return Regex.Replace(replaced, @"=\?([^?]+)\?([bBqQ])\?([^?]*)\?=", match =>
            {
                return DecodeEncodedWord(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value);
            }).Trim();
        }

        /// <summary>
        /// When decoding throws, the encoded text is returned without its =?...?= wrapper.
        /// </summary>
        private static string DecodeEncodedWord(string charset, string mode, string encoded)
        {
            try
            {
                byte[] bytes;
                if (string.Equals(mode, "B", StringComparison.OrdinalIgnoreCase))
                {
                    bytes = Convert.FromBase64String(RemoveWhitespace(encoded));
                }
                else
                {
                    bytes = DecodeHeaderQBytes(encoded);
                }
                return EncodingFor(charset).GetString(bytes);
            }
            catch { return encoded; }
        }

        /// <summary>
        /// The header Q form: '_' stands for a space and "=XX" for one hex byte.
        /// </summary>
        private static byte[] DecodeHeaderQBytes(string encoded)
        {
            List<byte> output = new List<byte>();
            for (int i = 0; i < (encoded ?? "").Length; i++)
            {
                char ch = encoded[i];
                if (ch == '_')
                {
                    output.Add((byte)' ');
                }
                else if (ch == '=' && i + 2 < encoded.Length)
                {
                    string hex = encoded.Substring(i + 1, 2);
                    byte b;
                    if (byte.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
                    {
                        output.Add(b);
                        i += 2;
                    }
                    else output.Add((byte)ch);
                }
                else
                {
                    output.Add((byte)ch);
                }
            }
            return output.ToArray();
        }

        private static Encoding EncodingFor(string charset)
        {
            // A blank charset means UTF-8, and a name the platform does not know falls back to
            // UTF-8.
            try { return Encoding.GetEncoding(string.IsNullOrWhiteSpace(charset) ? "utf-8" : charset.Trim()); }
            catch { return Encoding.UTF8; }
        }

        private static void AddExtract(List<string> extracts, string label, string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) extracts.Add(label + ": " + value);
        }

        /// <summary>
        /// Folder characters other than letters and digits become '-', and the ends are trimmed.
        /// Account "a1", folder "Sent Items" and UID 42 give "imap-a1-sent-items-42".
        /// </summary>
        private static string MessageIdFor(string accountId, string folder, string uid)
        {
            string folderSafe = "";
            foreach (char ch in (folder ?? "").ToLowerInvariant())
            {
                folderSafe += char.IsLetterOrDigit(ch) ? ch : '-';
            }
            folderSafe = folderSafe.Trim('-');
            return "imap-" + accountId + "-" + folderSafe + "-" + uid;
        }

        /// <summary>
        /// Only "inbox" must match exactly; the other checks look for substrings in this order.
        /// "INBOX/Archive" therefore shows as Archive, and a name holding both "sent" and "draft"
        /// shows as Sent. A folder that matches nothing is returned untrimmed.
        /// </summary>
        internal static string FolderDisplayName(string folder)
        {
            string f = (folder ?? "").Trim().ToLowerInvariant();
            if (f == "inbox") return "Inbox";
            if (f.Contains("sent")) return "Sent";
            if (f.Contains("draft")) return "Drafts";
            if (f.Contains("trash") || f.Contains("deleted")) return "Trash";
            if (f.Contains("archive")) return "Archive";
            if (f.Contains("junk") || f.Contains("spam")) return "Junk";
            return folder;
        }

        /// <summary>
        /// Wraps one authenticated stream. The tag counter is per session and increases with every
        /// command, so each reply can be told apart.
        /// </summary>
        private sealed class ImapSession
        {
            private readonly SslStream stream;
            private int tag;

            public ImapSession(SslStream stream)
            {
                this.stream = stream;
            }

            public void ReadGreeting()
            {
                string line = ReadLine();
                if (line == null || !line.StartsWith("* OK", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("IMAP greeting failed: " + line);
                }
            }

            public List<string> Command(string command)
            {
                // Tags run A001, A002 and so on; past 999 the number simply grows longer, as in
                // A1000.
                string id = "A" + (++tag).ToString("000");
                WriteLine(id + " " + command);
                List<string> rows = new List<string>();
                while (true)
                {
                    string line = ReadLine();
                    if (line == null) throw new IOException("IMAP connection closed.");
                    // The tagged line that starts with this id ends the command; every untagged
                    // line before it is collected.
                    if (line.StartsWith(id + " ", StringComparison.OrdinalIgnoreCase))
                    {
                        // Any " OK" in the tagged line counts as success; NO or BAD throws with
                        // the line as the message.
                        if (line.IndexOf(" OK", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            throw new InvalidOperationException(line);
                        }
                        return rows;
                    }
                    rows.Add(line);
                }
            }

            /// <summary>
            /// A synchronizing literal: the byte count goes in braces, the server must answer with
            /// a '+' continuation, and then the bytes and a closing CRLF follow.
            /// </summary>
            public void Append(string folder, byte[] message, string flags)
            {
                string id = "A" + (++tag).ToString("000");
                string normalizedFlags = string.IsNullOrWhiteSpace(flags) ? "(\\Seen)" : flags.Trim();
                WriteLine(id + " APPEND " + NativeImapClient.Quote(folder) + " " + normalizedFlags + " {" + (message == null ? 0 : message.Length) + "}");
                string cont = ReadLine();
                if (cont == null || !cont.StartsWith("+", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("IMAP APPEND was not accepted: " + cont);
                }
                if (message != null && message.Length > 0)
                {
                    stream.Write(message, 0, message.Length);
                }
                byte[] end = Encoding.ASCII.GetBytes("\r\n");
                stream.Write(end, 0, end.Length);
                stream.Flush();
                // Untagged lines sent during the append are read and dropped until the tagged
                // reply arrives.
                while (true)
                {
                    string line = ReadLine();
                    if (line == null) throw new IOException("IMAP connection closed.");
                    if (line.StartsWith(id + " ", StringComparison.OrdinalIgnoreCase))
                    {
                        if (line.IndexOf(" OK", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            throw new InvalidOperationException(line);
                        }
                        return;
                    }
                }
            }
            /// <summary>
            /// The line announcing the {n} literal also carries FLAGS, so it is kept as Flags. The
            /// literal is read, then the line holding the closing parenthesis is consumed. When no
            /// literal came, the result is null.
            /// </summary>
            public NativeFetchedHeader FetchHeader(string uid)
            {
                string id = "A" + (++tag).ToString("000");
                WriteLine(id + " UID FETCH " + uid + " (FLAGS BODY.PEEK[HEADER])");
                NativeFetchedHeader result = new NativeFetchedHeader();
                while (true)
                {
                    string line = ReadLine();
                    if (line == null) throw new IOException("IMAP connection closed.");
                    int literal = LiteralSize(line);
                    if (literal >= 0)
                    {
                        result.Flags = line;
                        result.Header = ReadBytes(literal);
                        ReadLine();
                        continue;
                    }
                    if (line.StartsWith(id + " ", StringComparison.OrdinalIgnoreCase))
                    {
                        if (line.IndexOf(" OK", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            throw new InvalidOperationException(line);
                        }
                        return result.Header == null ? null : result;
                    }
                    // Flags may also arrive on their own untagged line; any later line containing
                    // FLAGS replaces the earlier text.
                    if (line.IndexOf("FLAGS", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.Flags = line;
                    }
                }
            }

            /// <summary>
            /// Three fetch forms are tried in order, each as a new command, until one returns
            /// bytes. A NO reply from one form just moves on to the next.
            /// </summary>
            public byte[] FetchBody(string uid)
            {
                string[] queries = new[] { "BODY.PEEK[]", "RFC822", "BODY.PEEK[TEXT]" };
                foreach (string query in queries)
                {
                    byte[] body = FetchLiteral(uid, query);
                    if (body != null && body.Length > 0) return body;
                }
                return null;
            }

            /// <summary>
            /// When several literals arrive, the last one wins. A non-OK tagged reply returns null
            /// instead of throwing, which lets FetchBody try another form.
            /// </summary>
            private byte[] FetchLiteral(string uid, string query)
            {
                string id = "A" + (++tag).ToString("000");
                WriteLine(id + " UID FETCH " + uid + " (" + query + ")");
                byte[] result = null;
                while (true)
                {
                    string line = ReadLine();
                    if (line == null) throw new IOException("IMAP connection closed.");
                    int literal = LiteralSize(line);
                    if (literal >= 0)
                    {
                        result = ReadBytes(literal);
                        ReadLine();
                        continue;
                    }
                    if (line.StartsWith(id + " ", StringComparison.OrdinalIgnoreCase))
                    {
                        if (line.IndexOf(" OK", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            return null;
                        }
                        return result;
                    }
                }
            }

            /// <summary>
            /// Reads the last {...} in the line, so "* 5 FETCH (UID 9 BODY[] {2048}" gives 2048. A
            /// missing or non-numeric size gives -1.
            /// </summary>
            private static int LiteralSize(string line)
            {
                int start = line.LastIndexOf('{');
                int end = line.LastIndexOf('}');
                if (start < 0 || end <= start) return -1;
                int size;
                return int.TryParse(line.Substring(start + 1, end - start - 1), out size) ? size : -1;
            }

            private void WriteLine(string line)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }

            /// <summary>
            /// Reads one byte at a time so it never takes bytes from a following literal. CR bytes
            /// are dropped, and end of stream with nothing read gives null.
            /// </summary>
            private string ReadLine()
            {
                List<byte> bytes = new List<byte>();
                while (true)
                {
                    int value = stream.ReadByte();
                    if (value < 0) return bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
                    if (value == '\n') break;
                    if (value != '\r') bytes.Add((byte)value);
                }
                return Encoding.UTF8.GetString(bytes.ToArray());
            }

            /// <summary>
            /// Read may return fewer bytes than asked, so it loops in chunks of at most 81920 until
            /// count bytes have arrived. A closed stream throws rather than returning a short
            /// array.
            /// </summary>
            private byte[] ReadBytes(int count)
            {
                using (MemoryStream buffer = new MemoryStream())
                {
                    byte[] chunk = new byte[81920];
                    int remaining = count;
                    while (remaining > 0)
                    {
                        int read = stream.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                        if (read <= 0) throw new IOException("IMAP connection closed while reading literal.");
                        buffer.Write(chunk, 0, read);
                        remaining -= read;
                    }
                    return buffer.ToArray();
                }
            }
        }
    }
}
