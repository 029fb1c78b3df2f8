/*
 * Plain data holders that carry accounts, sync results, send results, messages, folders, outbox
 * rows and diagnostics between the mail client's IMAP, SMTP, storage and window code. The result
 * classes share one pattern: an Ok flag with an Error text, and static factories that put in a
 * default message when the error given is null. Types that lists and grids bind to expose
 * properties, because binding reads properties and not fields; the rest use public fields.
 * NativeCalendarEvent is the one type with real logic. It stores its times as round-trip text,
 * converts them back on read, and can turn itself into a compose draft that carries an iCalendar
 * attachment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ClearpostNative
{
    /// <summary>
    /// Connection settings for one account. The password is not kept here; each NativeImapClient
    /// call takes it as a separate argument, and an ImapPort of zero or less makes those calls use
    /// 993.
    /// </summary>
    internal sealed class NativeAccount
    {
        public string Id;
        public string Email;
        public string Username;
        public string Name;
        public string AuthMode;
        public string ImapHost;
        public int ImapPort;
        public bool ImapSsl;
        public string SmtpHost;
        public int SmtpPort;
        public bool SmtpSsl;

        /// <summary>
        /// What the account list and the From box show; lists bind it by DisplayMember, which
        /// reads properties only.
        /// </summary>
        public string DisplayName
        {
            get { return string.IsNullOrWhiteSpace(Name) ? Email : Name + " <" + Email + ">"; }
        }
    }

    /// <summary>
    /// Available is the number of UIDs the server's search returned. Messages can hold fewer,
    /// because the sync limit trims the list and messages whose header fetch gives nothing are
    /// skipped.
    /// </summary>
    internal sealed class NativeHeaderSyncResult
    {
        public bool Ok;
        public string Error;
        public int Available;
        public readonly List<NativeSyncedMessage> Messages = new List<NativeSyncedMessage>();

        public static NativeHeaderSyncResult Fail(string error)
        {
            return new NativeHeaderSyncResult { Ok = false, Error = error ?? "Unknown sync error." };
        }
    }

    /// <summary>
    /// One message as SyncHeaders builds it from a header fetch and a body fetch. BodyParts,
    /// Snippet, Attachments and BodyFetched only get filled when a body arrived.
    /// </summary>
    internal sealed class NativeSyncedMessage
    {
        public string Id;
        public string AccountId;
        public string RawFolder;
        public string FolderDisplay;
        /// <summary>
        /// Digits only, kept as text; the same string goes back into UID STORE and UID FETCH
        /// commands.
        /// </summary>
        public string Uid;
        public string Sender;
        public string SenderEmail;
        public string Subject;
        public string TimeLabel;
        /// <summary>
        /// Seconds since 1970 in UTC, or 0 when the Date header did not parse.
        /// </summary>
        public long MessageDate;
        public bool Read;
        public bool Flagged;
        public bool BodyFetched;
        public string Snippet;
        /// <summary>
        /// Lines such as "To: ..." and "CC: ...", added only for headers that are not blank.
        /// </summary>
        public readonly List<string> Extracts = new List<string>();
        /// <summary>
        /// Not readonly, unlike Extracts, because SyncHeaders replaces this list and Attachments
        /// with the extraction's own lists. Each Attachments entry is one JSON object in text form.
        /// </summary>
        public List<string> BodyParts = new List<string>();
        public List<string> Attachments = new List<string>();
    }

    internal sealed class NativeImapResult
    {
        public bool Ok;
        public string Error;
        public readonly List<string> Folders = new List<string>();

        public static NativeImapResult Success(IEnumerable<string> items)
        {
            NativeImapResult result = new NativeImapResult { Ok = true };
            // A null sequence gives a successful result with no folders.
            if (items != null) result.Folders.AddRange(items);
            return result;
        }

        public static NativeImapResult Fail(string error)
        {
            return new NativeImapResult { Ok = false, Error = error ?? "Unknown IMAP error." };
        }
    }

    internal sealed class NativeImapActionResult
    {
        public bool Ok;
        public string Error;

        public static NativeImapActionResult Success()
        {
            return new NativeImapActionResult { Ok = true };
        }

        public static NativeImapActionResult Fail(string error)
        {
            return new NativeImapActionResult { Ok = false, Error = error ?? "Unknown IMAP action error." };
        }
    }

    /// <summary>
    /// Three outcomes. Success counts one accepted, Fail counts one rejected, and Review leaves
    /// both counts at zero with Ok false and NeedsReview set. Review is for a send whose delivery
    /// cannot be told either way.
    /// </summary>
    internal sealed class NativeSendResult
    {
        public bool Ok;
        public string Error;
        public string MessageId;
        public int Accepted;
        public int Rejected;
        public bool NeedsReview;

        public static NativeSendResult Success()
        {
            // Error is an empty string here, not null, so readers of a successful result get text.
            return new NativeSendResult { Ok = true, Error = "", Accepted = 1, Rejected = 0 };
        }

        public static NativeSendResult Fail(string error)
        {
            return new NativeSendResult { Ok = false, Error = error ?? "Unknown send error.", Accepted = 0, Rejected = 1 };
        }

        public static NativeSendResult Review(string error)
        {
            return new NativeSendResult { Ok = false, Error = error ?? "Send status is ambiguous.", NeedsReview = true };
        }
    }

    /// <summary>
    /// Unlike NativeSendResult.Fail, Fail here leaves Accepted and Rejected at zero.
    /// </summary>
    internal sealed class NativeSmtpResult
    {
        public bool Ok;
        public string Error;
        public int Accepted;
        public int Rejected;
        /// <summary>
        /// True when the message data was handed over but no final reply came back, so it may
        /// have been delivered.
        /// </summary>
        public bool Ambiguous;

        public static NativeSmtpResult Success()
        {
            return new NativeSmtpResult { Ok = true, Accepted = 1, Rejected = 0 };
        }

        public static NativeSmtpResult Fail(string error)
        {
            return new NativeSmtpResult { Ok = false, Error = error ?? "Unknown SMTP error." };
        }
    }

    /// <summary>
    /// Header holds the raw bytes of the header literal. Flags holds the text of the untagged FETCH
    /// line; ParseHeader searches it, case-insensitively, for \Seen and \Flagged.
    /// </summary>
    internal sealed class NativeFetchedHeader
    {
        public byte[] Header;
        public string Flags = "";
    }

    internal sealed class NativeBodyExtraction
    {
        public readonly List<string> Parts = new List<string>();
        public List<string> Attachments = new List<string>();
        public string Snippet;
    }

    internal sealed class NativeFetchedAttachment
    {
        public bool Ok;
        public string Error;
        public string FileName;
        public string ContentType;
        /// <summary>
        /// Starts as an empty array, so a failed result still has zero bytes rather than null.
        /// </summary>
        public byte[] Data = new byte[0];

        public static NativeFetchedAttachment Fail(string error)
        {
            return new NativeFetchedAttachment { Ok = false, Error = error ?? "Attachment unavailable." };
        }
    }

    /// <summary>
    /// One stored message as the main window lists and reads it; the grid binds Id, Subject and
    /// Received by name, so these are properties.
    /// </summary>
    internal sealed class NativeMessage
    {
        public string Id { get; set; }
        public string AccountId { get; set; }
        public string Subject { get; set; }
        public string Sender { get; set; }
        public string SenderEmail { get; set; }
        public string Folder { get; set; }
        public string Received { get; set; }
        public string Body { get; set; }
        public bool IsRead { get; set; }
        public bool IsFlagged { get; set; }
        public bool HasImapUid { get; set; }
    }

    /// <summary>
    /// Name is the folder's display name; RawPath is the server's path that IMAP calls take.
    /// </summary>
    internal sealed class NativeFolder
    {
        public string AccountId { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }
        public string RawPath { get; set; }
    }

    /// <summary>
    /// One queued outgoing message as stored. Its attachments travel as a single JSON text instead
    /// of a list.
    /// </summary>
    internal sealed class NativeOutboxItem
    {
        public string Id { get; set; }
        public string AccountId { get; set; }
        public string AccountEmail { get; set; }
        public string Recipient { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string AttachmentsJson { get; set; }
        public string Status { get; set; }
        public int Attempts { get; set; }
        public long ScheduledAt { get; set; }
        public string IdempotencyKey { get; set; }
        public string LastError { get; set; }
    }

    internal sealed class NativeContactSummary
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public int Messages { get; set; }
        public int Sent { get; set; }
        public int Received { get; set; }
        public string LastSeen { get; set; }

        /// <summary>
        /// The text Compose takes as its To field.
        /// </summary>
        public string DisplayName
        {
            get { return NativeSmtpClient.DisplayAddress(Name, Email); }
        }
    }

    /// <summary>
    /// Totals from one pass over the queue, plus the Summary line shown for that pass.
    /// </summary>
    internal sealed class NativeQueueProcessResult
    {
        public string Summary;
        public int Sent;
        public int Failed;
        public int NeedsReview;
        public int PendingActions;
    }

    internal sealed class NativeAttachmentSaveResult
    {
        public int Saved;
        public int Skipped;
        public string Detail;
    }

    /// <summary>
    /// Store counts gathered for the Diagnostics view, with the outbox split by status. RecentSync
    /// feeds the history grid.
    /// </summary>
    internal sealed class NativeDiagnosticsSnapshot
    {
        public int AccountCount;
        public int FolderCount;
        public int MessageCount;
        public int OutboxPending;
        public int OutboxSending;
        public int OutboxError;
        public int OutboxReview;
        public int ActionPending;
        public int ActionError;
        public List<NativeSyncHistoryRow> RecentSync = new List<NativeSyncHistoryRow>();
    }

    /// <summary>
    /// One sync-history row as the Diagnostics grid binds it.
    /// </summary>
    internal sealed class NativeSyncHistoryRow
    {
        public string AccountEmail { get; set; }
        public string Operation { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public string CreatedAtLocal { get; set; }
    }

    /// <summary>
    /// A local calendar item. StartsAt and EndsAt hold round-trip ("o") text; StartLocal and
    /// EndLocal read them back.
    /// </summary>
    internal sealed class NativeCalendarEvent
    {
        /// <summary>
        /// CreateDefault fills this with a GUID in "N" form (32 hex digits, no hyphens). ToIcs also
        /// uses it as the event UID.
        /// </summary>
        public string Id;
        /// <summary>
        /// TypeLabel knows "video", "note" and "out-of-office". Every other value, "meeting"
        /// included, shows as "Meeting".
        /// </summary>
        public string Type = "meeting";
        public string Title = "";
        public string StartsAt = "";
        public string EndsAt = "";
        public bool AllDay;
        public string Attendees = "";
        public string Location = "";
        public string ProviderLink = "";
        public string Status = "confirmed";
        public int Reminder = 15;
        /// <summary>
        /// ToIcs maps "daily", "weekly", "monthly", "yearly" and "weekdays" to an RRULE. "none" and
        /// any other value give no rule.
        /// </summary>
        public string Recurrence = "none";
        public string Description = "";

        /// <summary>
        /// Text that does not parse gives midnight today.
        /// </summary>
        public DateTime StartLocal { get { return ParseLocal(StartsAt, DateTime.Today); } }
        /// <summary>
        /// Text that does not parse falls back to one hour after StartLocal, so a blank EndsAt
        /// still gives a one-hour span.
        /// </summary>
        public DateTime EndLocal { get { return ParseLocal(EndsAt, StartLocal.AddHours(1)); } }

        public string TypeLabel
        {
            get
            {
                if (Type == "video") return "Video call";
                if (Type == "note") return "Note";
                if (Type == "out-of-office") return "Out of office";
                return "Meeting";
            }
        }

        /// <summary>
        /// A shallow copy is enough here: every field is a string, bool or int, so the copy shares
        /// nothing that can change under it.
        /// </summary>
        public NativeCalendarEvent Clone()
        {
            return (NativeCalendarEvent)MemberwiseClone();
        }

        /// <summary>
        /// A one-hour meeting at 9:00 on the day; from a message, its subject is the title and its
        /// sender and text make the description.
        /// </summary>
        public static NativeCalendarEvent CreateDefault(DateTime day, NativeMessage fromMail)
        {
            // day.Date drops any time of day, and the start is set to 9:00. The "o" format keeps
            // the value's Kind, so a Local day writes its offset and ParseLocal reads it back.
            DateTime start = day.Date.AddHours(9);
            NativeCalendarEvent item = new NativeCalendarEvent
            {
                Id = Guid.NewGuid().ToString("N"),
                StartsAt = start.ToString("o"),
                EndsAt = start.AddHours(1).ToString("o")
            };
            if (fromMail != null)
            {
                item.Title = fromMail.Subject ?? "";
                // Gives "From: Sender <email>", then a blank line, then the message body. The
                // angle-bracket part is left out when SenderEmail is blank.
                item.Description = "From: " + fromMail.Sender + (string.IsNullOrWhiteSpace(fromMail.SenderEmail) ? "" : " <" + fromMail.SenderEmail + ">")
                    + Environment.NewLine + Environment.NewLine + (fromMail.Body ?? "");
            }
            return item;
        }

        public override string ToString()
        {
            // Uses the current culture. An all-day item shows as day name and month/day with "All
            // day" before the title. A timed item shows day name, month/day and a 12-hour time
            // before the title.
            return StartLocal.ToString(AllDay ? "ddd M/d" : "ddd M/d h:mm tt") + (AllDay ? "  All day  " : "  ") + Title;
        }

        /// <summary>
        /// A draft to the attendees with the item in its body and as an .ics file holding one
        /// VEVENT.
        /// </summary>
        public NativeComposeDraft ToShareDraft(string accountId)
        {
            // All-day items use the long date plus "(all day)". Timed items use the full date and
            // time of the start, then only the end time after a dash.
            string when = AllDay ? StartLocal.ToString("D") + " (all day)" : StartLocal.ToString("f") + " - " + EndLocal.ToString("t");
            StringBuilder body = new StringBuilder();
            body.AppendLine(TypeLabel + ": " + Title);
            body.AppendLine("When: " + when);
            if (!string.IsNullOrWhiteSpace(Location)) body.AppendLine("Where: " + Location);
            if (!string.IsNullOrWhiteSpace(ProviderLink)) body.AppendLine("Link: " + ProviderLink);
            if (!string.IsNullOrWhiteSpace(Description)) body.AppendLine().AppendLine(Description);
            // The Attendees text is used as typed for the To field; only the .ics copy splits it
            // into addresses.
            NativeComposeDraft draft = new NativeComposeDraft { AccountId = accountId, To = Attendees ?? "", Subject = Title, Body = body.ToString() };
            draft.Attachments.Add(new NativeOutgoingAttachment { FileName = "invite.ics", ContentType = "text/calendar", Data = Encoding.UTF8.GetBytes(ToIcs()) });
            return draft;
        }

        /// <summary>
        /// Builds one calendar with one VEVENT, using CRLF line ends. All-day items get DATE
        /// values, and timed items get UTC times ending in Z.
        /// </summary>
        private string ToIcs()
        {
            StringBuilder ics = new StringBuilder();
            Line(ics, "BEGIN:VCALENDAR");
            Line(ics, "VERSION:2.0");
            Line(ics, "PRODID:-//ClearPost Native//Calendar//EN");
            Line(ics, "METHOD:PUBLISH");
            Line(ics, "BEGIN:VEVENT");
            Line(ics, "UID:" + Id + "@clearpost.native");
            // DTSTAMP is the moment the file is built, in UTC.
            Line(ics, "DTSTAMP:" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
            if (AllDay)
            {
                Line(ics, "DTSTART;VALUE=DATE:" + StartLocal.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                // An all-day DTEND is the day after the last day. When EndLocal falls on the same
                // day as the start or earlier, the start plus one day is used, so a single day
                // gives DTEND as the next date.
                Line(ics, "DTEND;VALUE=DATE:" + (EndLocal.Date > StartLocal.Date ? EndLocal : StartLocal.AddDays(1)).ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            }
            else
            {
                // ToUniversalTime treats a Local or Unspecified value as local time, so the start
                // and end are shifted by the machine's offset.
                Line(ics, "DTSTART:" + StartLocal.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
                Line(ics, "DTEND:" + EndLocal.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
            }
            Line(ics, "SUMMARY:" + IcsText(Title));
            if (!string.IsNullOrWhiteSpace(Location)) Line(ics, "LOCATION:" + IcsText(Location));
            if (!string.IsNullOrWhiteSpace(Description)) Line(ics, "DESCRIPTION:" + IcsText(Description));
            // Only trimmed, not passed through IcsText, because a URL value keeps its commas and
            // semicolons.
            if (!string.IsNullOrWhiteSpace(ProviderLink)) Line(ics, "URL:" + ProviderLink.Trim());
            // A blank Status gives CONFIRMED. Any other value is trimmed and upper-cased, so
            // "tentative" becomes TENTATIVE.
            Line(ics, "STATUS:" + (string.IsNullOrWhiteSpace(Status) ? "CONFIRMED" : Status.Trim().ToUpperInvariant()));
            // "weekly" becomes FREQ=WEEKLY, and "weekdays" becomes a weekly rule on Monday through
            // Friday. Anything else leaves rule empty.
            string rule = Recurrence == "weekdays" ? "FREQ=WEEKLY;BYDAY=MO,TU,WE,TH,FR" : Recurrence == "daily" || Recurrence == "weekly" || Recurrence == "monthly" || Recurrence == "yearly" ? "FREQ=" + Recurrence.ToUpperInvariant() : "";
            if (rule.Length > 0) Line(ics, "RRULE:" + rule);
            // Attendees may be split by commas or semicolons. Each piece goes through AddressOf,
            // and pieces that give an empty address write no line.
            foreach (string attendee in (Attendees ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string address = NativeSmtpClient.AddressOf(attendee);
                if (address.Length > 0) Line(ics, "ATTENDEE:mailto:" + address);
            }
            Line(ics, "END:VEVENT");
            Line(ics, "END:VCALENDAR");
            return ics.ToString();
        }

        /// <summary>
        /// Writes one content line, folded at 73 characters as RFC 5545 asks.
        /// </summary>
        private static void Line(StringBuilder ics, string line)
        {
            // Text is cut every 73 characters, and each continuation starts with a space. A
            // 150-character line comes out as 73 characters, then a space and 73, then a space and
            // 4.
            while (line.Length > 73)
            {
                ics.Append(line.Substring(0, 73)).Append("\r\n ");
                line = line.Substring(73);
            }
            ics.Append(line).Append("\r\n");
        }

        private static string IcsText(string value)
        {
            // Backslashes are escaped first so the backslashes added next are not doubled. CRLF is
            // replaced before a lone LF so the pair becomes one \n, and a stray CR is dropped. For
            // example, "a,b;c" becomes "a\,b\;c".
            return (value ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "");
        }

        private static DateTime ParseLocal(string value, DateTime fallback)
        {
            DateTime parsed;
            // RoundtripKind reads a trailing "Z" as UTC and an offset as Local. UTC values are
            // moved to local time, and the rest are returned as parsed.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)
                ? (parsed.Kind == DateTimeKind.Utc ? parsed.ToLocalTime() : parsed) : fallback;
        }
    }
}
