/*
 * Sends one finished message to an SMTP server over implicit TLS, and builds the MIME bytes that
 * the store both sends and appends over IMAP. Send checks its inputs and connects with time
 * limits. It authenticates with AUTH PLAIN or AUTH LOGIN and offers each recipient, and it only
 * issues DATA once at least one RCPT was accepted. The private SmtpSession does the line-level
 * reads and writes on the one SslStream. BuildMessage uses the address helpers (Entries,
 * AddressOf, AddressHeader, Mailbox) and the encoding helpers (Header, EncodeWord, Base64Lines) to
 * produce CRLF text, and the store also calls Addresses, AddressOf, DisplayAddress and Entries to
 * parse and show address lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace ClearpostNative
{
    /// <summary>
    /// Sends one finished message over SMTP with TLS from the first byte (port 465), and builds the
    /// MIME text that SMTP and IMAP APPEND both carry.
    /// </summary>
    internal static class NativeSmtpClient
    {
        /// <summary>
        /// The same rules as IMAP: TLS 1.2 only, revocation checked, the host name must match the
        /// server certificate.
        /// </summary>
        private static void AuthenticateSmtpSsl(SslStream ssl, string host)
        {
            // A failed handshake throws here, before any SMTP command is written, so Send's catch
            // reports it as a plain failure.
            ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, true);
        }

        /// <summary>
        /// A failure before the final dot of DATA is a plain failure: nothing was handed over. A
        /// lost or missing reply after it is Ambiguous, since the server may have queued the mail.
        /// </summary>
        public static NativeSmtpResult Send(NativeAccount account, string password, string from, List<string> recipients, byte[] message)
        {
            // Input checks return a failed result instead of throwing, so the caller gets the
            // reason in Error. The password is only checked for being empty; whitespace is passed
            // on.
            if (account == null) return NativeSmtpResult.Fail("Account is required.");
            if (string.IsNullOrWhiteSpace(account.SmtpHost)) return NativeSmtpResult.Fail("SMTP host is missing.");
            if (string.IsNullOrWhiteSpace(account.Username)) return NativeSmtpResult.Fail("Username is missing.");
            if (string.IsNullOrEmpty(password)) return NativeSmtpResult.Fail("No credential stored for this account.");
            if (recipients == null || recipients.Count == 0) return NativeSmtpResult.Fail("Recipient is required.");

            // Becomes true only after WriteData has written the whole message with its closing dot
            // line; the catch block reads it to choose between a plain and an ambiguous failure.
            bool handedOver = false;
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    // A port of zero or less falls back to 465, the implicit-TLS port.
                    // BeginConnect with a wait handle gives the connect a 20 second limit.
                    IAsyncResult connect = tcp.BeginConnect(account.SmtpHost, account.SmtpPort > 0 ? account.SmtpPort : 465, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20)))
                    {
                        // On timeout the using block disposes the socket, and EndConnect is never
                        // called for this attempt.
                        return NativeSmtpResult.Fail("SMTP connection timed out.");
                    }
                    // EndConnect rethrows a refused or failed connection, which the outer catch
                    // reports as a plain failure.
                    tcp.EndConnect(connect);
                    // Both limits are 30 seconds, in milliseconds. A stalled read or write then
                    // throws an IOException through the SslStream instead of hanging; after DATA
                    // that becomes the Ambiguous result.
                    tcp.ReceiveTimeout = 30000;
                    tcp.SendTimeout = 30000;

                    using (SslStream ssl = new SslStream(tcp.GetStream(), false))
                    {
                        AuthenticateSmtpSsl(ssl, account.SmtpHost);
                        SmtpSession session = new SmtpSession(ssl);
                        // The server speaks first, so the 220 greeting has to be read before EHLO;
                        // Expect throws on any other code.
                        session.Expect(session.ReadReply(), 220);
                        // The multi-line EHLO reply comes back joined into one string, and the
                        // AUTH choice is a substring test over all of it in upper case.
                        string features = session.Command("EHLO " + LocalName(), 250);
                        if (features.ToUpperInvariant().Contains("PLAIN"))
                        {
                            // AUTH PLAIN sends, in one command, base64 of an empty authorization
                            // identity, a NUL, the user name, a NUL and the password, and expects
                            // 235.
                            session.Command("AUTH PLAIN " + Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + account.Username + "\0" + password)), 235);
                        }
                        else
                        {
                            // AUTH LOGIN sends the user name and the password as two separate
                            // base64 lines. The server answers the user name with a 334 prompt and
                            // the password with a final 235.
                            session.Command("AUTH LOGIN", 334);
                            session.Command(Convert.ToBase64String(Encoding.UTF8.GetBytes(account.Username)), 334);
                            session.Command(Convert.ToBase64String(Encoding.UTF8.GetBytes(password)), 235);
                        }
                        // The envelope sender is wrapped in angle brackets exactly as given. A
                        // reply other than 250 throws before any recipient is offered.
                        session.Command("MAIL FROM:<" + from + ">", 250);

                        NativeSmtpResult result = new NativeSmtpResult();
                        List<string> refused = new List<string>();
                        foreach (string recipient in recipients)
                        {
                            // Each RCPT reply is read with Send rather than Command, so a refusal
                            // doesn't throw. A code starting with 25 (250 or 251) counts as
                            // accepted; anything else is recorded along with the server's text.
                            string reply = session.Send("RCPT TO:<" + recipient + ">");
                            if (reply.StartsWith("25", StringComparison.Ordinal)) result.Accepted++;
                            else
                            {
                                result.Rejected++;
                                refused.Add(recipient + ": " + reply);
                            }
                        }
                        // With no accepted recipient the session stops before DATA. Nothing was
                        // handed over, so the result is a plain failure listing every refusal.
                        if (result.Accepted == 0)
                        {
                            return new NativeSmtpResult { Ok = false, Rejected = result.Rejected, Error = "No recipient was accepted. " + string.Join(" ", refused) };
                        }
                        session.Command("DATA", 354);
                        // A null message becomes empty bytes, so DATA still ends with a lone dot
                        // line.
                        session.WriteData(message ?? new byte[0]);
                        handedOver = true;
                        // The reply to the final dot decides delivery. A reply other than 250 is
                        // returned as a plain failure, while a lost connection throws into the
                        // Ambiguous branch.
                        string final = session.ReadReply();
                        if (!final.StartsWith("250", StringComparison.Ordinal))
                        {
                            return new NativeSmtpResult { Ok = false, Rejected = recipients.Count, Error = final };
                        }
                        // The message is already accepted at this point, so an error while closing
                        // with QUIT is swallowed and doesn't change the result.
                        try { session.Send("QUIT"); } catch { }
                        result.Ok = true;
                        // On success Error is empty only when every recipient was accepted;
                        // otherwise it lists the refused ones. A caller should therefore read
                        // Rejected or Error even when Ok is true.
                        result.Error = refused.Count == 0 ? "" : "Refused: " + string.Join(" ", refused);
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // handedOver is true only after the data and the dot were fully written. An
                // exception from the final ReadReply or anything later therefore means the server
                // may already hold the message.
                if (handedOver)
                {
                    return new NativeSmtpResult { Ok = false, Ambiguous = true, Error = "No reply after the message data was sent, so it may have been delivered: " + ex.Message };
                }
                return NativeSmtpResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// The MIME text: From, To, Cc (Bcc never appears), Subject, Date, Message-ID, a UTF-8 text
        /// body, and each attachment as a base64 part.
        /// </summary>
        public static byte[] BuildMessage(NativeAccount account, string to, string cc, string subject, string body,
            List<NativeOutgoingAttachment> attachments, string messageId, DateTime date)
        {
            StringBuilder mime = new StringBuilder();
            // Header replaces CR and LF in every value with spaces, so no value can start an extra
            // header line.
            Header(mime, "From", Mailbox(account.Name, account.Email));
            Header(mime, "To", AddressHeader(to));
            // Cc is written only when the list yields at least one address with an @. To is
            // written even when it is empty.
            if (Addresses(cc).Count > 0) Header(mime, "Cc", AddressHeader(cc));
            Header(mime, "Subject", EncodeWord(subject ?? ""));
            // The Date value is built in two parts because the zzz offset contains a colon, which
            // is removed here: an offset of +05:30 becomes +0530.
            Header(mime, "Date", date.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture) + date.ToString("zzz", CultureInfo.InvariantCulture).Replace(":", ""));
            Header(mime, "Message-ID", messageId);
            Header(mime, "MIME-Version", "1.0");
            // Line breaks are normalised to CRLF before encoding; CRLF is first turned into LF so
            // existing pairs aren't doubled. The UTF-8 bytes are then base64-encoded, so the body
            // part holds only base64 characters and CRLF.
            string text = Base64Lines(Encoding.UTF8.GetBytes((body ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n")));
            if (attachments == null || attachments.Count == 0)
            {
                Header(mime, "Content-Type", "text/plain; charset=utf-8");
                Header(mime, "Content-Transfer-Encoding", "base64");
                // Single-part message: the empty CRLF line ends the headers, and the base64 lines
                // follow it.
                mime.Append("\r\n").Append(text);
                return Encoding.UTF8.GetBytes(mime.ToString());
            }
            // A fresh GUID in N format gives each message its own boundary. The "=_" start can't
            // occur inside base64 lines, because "_" isn't a base64 character.
            string boundary = "=_clearpost_" + Guid.NewGuid().ToString("N");
            Header(mime, "Content-Type", "multipart/mixed; boundary=\"" + boundary + "\"");
            mime.Append("\r\n--").Append(boundary).Append("\r\n");
            // The text is the first part of the multipart/mixed body, with the same charset and
            // encoding as in the single-part case.
            mime.Append("Content-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n").Append(text);
            foreach (NativeOutgoingAttachment attachment in attachments)
            {
                // The cleaned file name chooses the parameter form. Printable ASCII gives plain
                // quoted name and filename values; anything else gives an encoded-word name and an
                // RFC 2231 filename* parameter.
                string name = NativeOutgoingAttachment.SafeFileName(attachment.FileName);
                bool ascii = IsAscii(name);
                // A blank content type defaults to application/octet-stream. CR and LF are removed
                // so the value stays on its header line.
                string type = string.IsNullOrWhiteSpace(attachment.ContentType) ? "application/octet-stream" : attachment.ContentType.Replace("\r", "").Replace("\n", "");
                mime.Append("\r\n--").Append(boundary).Append("\r\n");
                mime.Append("Content-Type: ").Append(type).Append("; name=\"").Append(ascii ? name.Replace("\"", "") : EncodeWord(name)).Append("\"\r\n");
                // Uri.EscapeDataString percent-encodes the name's UTF-8 bytes, the form
                // filename*=utf-8'' takes. The ASCII branch only drops double quotes.
                mime.Append("Content-Disposition: attachment; ").Append(ascii ? "filename=\"" + name.Replace("\"", "") + "\"" : "filename*=utf-8''" + Uri.EscapeDataString(name)).Append("\r\n");
                mime.Append("Content-Transfer-Encoding: base64\r\n\r\n").Append(Base64Lines(attachment.Data ?? new byte[0]));
            }
            // The closing delimiter, with its trailing --, ends the multipart body.
            mime.Append("\r\n--").Append(boundary).Append("--\r\n");
            return Encoding.UTF8.GetBytes(mime.ToString());
        }

        /// <summary>
        /// Splits a To/CC/BCC text on commas and semicolons outside quotes and returns the bare
        /// addresses.
        /// </summary>
        public static List<string> Addresses(string list)
        {
            List<string> addresses = new List<string>();
            foreach (string entry in Entries(list))
            {
                string address = AddressOf(entry);
                // Entries without an @ are skipped. A repeat of an address already collected,
                // compared ignoring case, is dropped and the first spelling kept. Example: "A
                // <x@y>, x@Y; bad" gives just x@y.
                if (address.Length > 0 && !addresses.Exists(item => string.Equals(item, address, StringComparison.OrdinalIgnoreCase))) addresses.Add(address);
            }
            return addresses;
        }

        /// <summary>
        /// "Name &lt;a@b&gt;" gives a@b; a bare address is returned trimmed.
        /// </summary>
        public static string AddressOf(string entry)
        {
            string value = (entry ?? "").Trim();
            // Both brackets are found with LastIndexOf, so the last <...> pair wins. A < with no >
            // after it leaves the text unchanged.
            int lt = value.LastIndexOf('<');
            int gt = value.LastIndexOf('>');
            if (lt >= 0 && gt > lt) value = value.Substring(lt + 1, gt - lt - 1);
            // After trimming, surrounding single or double quotes and every CR and LF are removed.
            // Text without an @ returns empty, which callers treat as no address.
            value = value.Trim().Trim('"', '\'').Replace("\r", "").Replace("\n", "");
            return value.Contains("@") ? value : "";
        }

        /// <summary>
        /// The text a person reads and Compose takes: the address alone, or "Name" &lt;address&gt;.
        /// </summary>
        public static string DisplayAddress(string name, string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return name ?? "";
            // A name equal to the address, ignoring case, is dropped. Otherwise double quotes are
            // removed from the name before it is quoted, so the result splits back cleanly through
            // Entries and AddressOf.
            return string.IsNullOrWhiteSpace(name) || string.Equals(name, address, StringComparison.OrdinalIgnoreCase) ? address : "\"" + name.Replace("\"", "") + "\" <" + address + ">";
        }

        /// <summary>
        /// Splits on commas and semicolons that sit outside double quotes. Each straight quote
        /// toggles the quoted state, and blank pieces are dropped. Example: "Sales, North"
        /// &lt;a@b&gt;; c@d gives two entries, the first keeping its comma.
        /// </summary>
        public static List<string> Entries(string list)
        {
            List<string> entries = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            foreach (char ch in list ?? "")
            {
                // The quote character itself stays in the entry; only separators are removed.
                if (ch == '"') quoted = !quoted;
                if (!quoted && (ch == ',' || ch == ';'))
                {
                    if (current.ToString().Trim().Length > 0) entries.Add(current.ToString().Trim());
                    current.Length = 0;
                    continue;
                }
                current.Append(ch);
            }
            // The text after the last separator is added here, since inside the loop an entry is
            // only added when a separator is met.
            if (current.ToString().Trim().Length > 0) entries.Add(current.ToString().Trim());
            return entries;
        }

        /// <summary>
        /// Turns a typed list into a To or Cc value. Entries without an address are dropped, and
        /// the text before the last &lt; becomes the display name, encoded through Mailbox.
        /// </summary>
        private static string AddressHeader(string list)
        {
            List<string> parts = new List<string>();
            foreach (string entry in Entries(list))
            {
                string address = AddressOf(entry);
                if (address.Length == 0) continue;
                int lt = entry.LastIndexOf('<');
                // lt > 0 means some text comes before the bracket. An entry that starts with < or
                // holds a bare address is written as the address alone.
                parts.Add(lt > 0 ? Mailbox(entry.Substring(0, lt).Trim().Trim('"'), address) : address);
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Builds name &lt;address&gt;. An ASCII name is quoted with its quotes and backslashes
        /// removed, any other name becomes an encoded word, and a blank name gives just
        /// &lt;address&gt;.
        /// </summary>
        private static string Mailbox(string name, string address)
        {
            if (string.IsNullOrWhiteSpace(name)) return "<" + address + ">";
            string display = IsAscii(name) ? "\"" + name.Replace("\"", "").Replace("\\", "") + "\"" : EncodeWord(name);
            return display + " <" + address + ">";
        }

        private static void Header(StringBuilder mime, string name, string value)
        {
            mime.Append(name).Append(": ").Append((value ?? "").Replace("\r", " ").Replace("\n", " ")).Append("\r\n");
        }

        /// <summary>
        /// Non-ASCII text becomes a single RFC 2047 B-encoded word over the whole UTF-8 string.
        /// ASCII text is returned with CR and LF already turned into spaces.
        /// </summary>
        private static string EncodeWord(string value)
        {
            string clean = (value ?? "").Replace("\r", " ").Replace("\n", " ");
            return IsAscii(clean) ? clean : "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(clean)) + "?=";
        }

        /// <summary>
        /// True only for printable ASCII from 32 to 126, plus tab. Other control characters count
        /// as non-ASCII, so EncodeWord base64-encodes text that contains them.
        /// </summary>
        private static bool IsAscii(string value)
        {
            foreach (char ch in value ?? "")
            {
                if (ch > 126 || (ch < 32 && ch != '\t')) return false;
            }
            return true;
        }

        /// <summary>
        /// Base64 in lines of at most 76 characters, each ending in CRLF. Example: 100 bytes give
        /// 136 characters, written as a 76-character line and a 60-character line. Empty data gives
        /// an empty string.
        /// </summary>
        private static string Base64Lines(byte[] data)
        {
            string encoded = Convert.ToBase64String(data);
            StringBuilder lines = new StringBuilder();
            for (int i = 0; i < encoded.Length; i += 76)
            {
                lines.Append(encoded, i, Math.Min(76, encoded.Length - i)).Append("\r\n");
            }
            return lines.ToString();
        }

        /// <summary>
        /// The name sent in EHLO is the machine's host name. It becomes localhost when the lookup
        /// throws, or when the name is blank or holds a space or a line break that would corrupt
        /// the command line.
        /// </summary>
        private static string LocalName()
        {
            try
            {
                string host = System.Net.Dns.GetHostName();
                return string.IsNullOrWhiteSpace(host) || host.IndexOfAny(new[] { ' ', '\r', '\n' }) >= 0 ? "localhost" : host;
            }
            catch { return "localhost"; }
        }

        /// <summary>
        /// Holds only the SslStream. Send and WriteData write through it and ReadReply reads back,
        /// and each command's reply is read before the next command is written.
        /// </summary>
        private sealed class SmtpSession
        {
            private readonly SslStream stream;

            public SmtpSession(SslStream stream)
            {
                this.stream = stream;
            }

            /// <summary>
            /// Sends a command and returns the whole reply; a reply with another code throws with
            /// the server's text.
            /// </summary>
            public string Command(string command, int expected)
            {
                return Expect(Send(command), expected);
            }

            /// <summary>
            /// Compares only the leading digits, so 250 matches both "250-..." and "250 ...". A
            /// mismatch throws InvalidOperationException carrying the joined reply, which Send's
            /// catch turns into a result.
            /// </summary>
            public string Expect(string reply, int expected)
            {
                if (!reply.StartsWith(expected.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("SMTP server refused: " + reply);
                }
                return reply;
            }

            public string Send(string command)
            {
                // Each command is written as UTF-8 with CRLF and flushed before its reply is read.
                WriteBytes(Encoding.UTF8.GetBytes(command + "\r\n"));
                return ReadReply();
            }

            /// <summary>
            /// Writes the message with leading dots doubled and the closing "." line.
            /// </summary>
            public void WriteData(byte[] message)
            {
                using (MemoryStream data = new MemoryStream())
                {
                    // lineStart begins as true so a dot in the very first byte is doubled as well.
                    // Example: a line ".hidden" goes out as "..hidden".
                    bool lineStart = true;
                    foreach (byte b in message)
                    {
                        if (lineStart && b == (byte)'.') data.WriteByte((byte)'.');
                        data.WriteByte(b);
                        lineStart = b == (byte)'\n';
                    }
                    // If the message already ended with a line feed, only ".\r\n" is added;
                    // otherwise a CRLF comes first so the dot stands on its own line.
                    byte[] end = Encoding.ASCII.GetBytes(lineStart ? ".\r\n" : "\r\n.\r\n");
                    data.Write(end, 0, end.Length);
                    // The whole dot-stuffed message is built in memory and written with a single
                    // flush.
                    WriteBytes(data.ToArray());
                }
            }

            /// <summary>
            /// Reads one reply, joining continuation lines ("250-...") into one text.
            /// </summary>
            public string ReadReply()
            {
                StringBuilder reply = new StringBuilder();
                while (true)
                {
                    string line = ReadLine();
                    // End of stream in the middle of a reply throws IOException; after DATA this
                    // is what produces the Ambiguous result.
                    if (line == null) throw new IOException("SMTP connection closed.");
                    if (reply.Length > 0) reply.Append(' ');
                    reply.Append(line);
                    // A line whose fourth character is - continues the reply; any other line,
                    // including one shorter than four characters, ends it. Example: "250-SIZE"
                    // then "250 OK" returns "250-SIZE 250 OK".
                    if (line.Length < 4 || line[3] != '-') return reply.ToString();
                }
            }

            private void WriteBytes(byte[] bytes)
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }

            /// <summary>
            /// Reads byte by byte so nothing past the line end is consumed. CR bytes are dropped
            /// and LF ends the line. At end of stream it returns null if nothing was read,
            /// otherwise the partial line.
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
        }
    }
}
