using System;
using System.Collections.Generic;

namespace ClearpostNative
{
    /// <summary>
    /// Connection settings for one mailbox; the IMAP methods read only ImapHost, ImapPort, Username
    /// and Id, and a port of zero or less falls back to 993.
    /// </summary>
    internal sealed class NativeAccount
    {
        public string Id;
        public string Email;
        public string Username;
        public string DisplayName;
        public string ImapHost;
        public int ImapPort;
        public bool ImapSsl;
        public string SmtpHost;
        public int SmtpPort;
        public bool SmtpSsl;
    }

    /// <summary>
    /// Outcome of one header sync; Available counts every UID the folder reported, while Messages
    /// holds only the newest slice that was fetched.
    /// </summary>
    internal sealed class NativeHeaderSyncResult
    {
        public bool Ok;
        public string Error;
        public int Available;
        public readonly List<NativeSyncedMessage> Messages = new List<NativeSyncedMessage>();

        /// <summary>
        /// A null error is replaced so callers can always show Error when Ok is false.
        /// </summary>
        public static NativeHeaderSyncResult Fail(string error)
        {
            return new NativeHeaderSyncResult { Ok = false, Error = error ?? "Unknown sync error." };
        }
    }

    /// <summary>
    /// One message as synced; Id is built from account, folder and UID, so the same UID in another
    /// folder gives a different Id.
    /// </summary>
    internal sealed class NativeSyncedMessage
    {
        public string Id;
        public string AccountId;
        public string RawFolder;
        public string FolderDisplay;
        public string Uid;
        public string Sender;
        public string SenderEmail;
        public string Subject;
        public string TimeLabel;
        public long MessageDate;
        public bool Read;
        public bool Flagged;
        public bool BodyFetched;
        public string Snippet;
        /// <summary>
        /// Holds labelled lines such as "To: ..." and "CC: ...", added only when the header value
        /// is not blank.
        /// </summary>
        public readonly List<string> Extracts = new List<string>();
        public List<string> BodyParts = new List<string>();
        /// <summary>
        /// Each entry is a JSON object with filename, contentType, size and dangerous fields.
        /// </summary>
        public List<string> Attachments = new List<string>();
    }

    internal sealed class NativeImapResult
    {
        public bool Ok;
        public string Error;
        public readonly List<string> Items = new List<string>();

        /// <summary>
        /// A null items sequence gives a successful result with an empty list.
        /// </summary>
        public static NativeImapResult Success(IEnumerable<string> items)
        {
            NativeImapResult result = new NativeImapResult { Ok = true };
            if (items != null) result.Items.AddRange(items);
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

    internal sealed class NativeSendResult
    {
        public bool Ok;
        public string Error;
        public string MessageId;
        public int Accepted;
        public int Rejected;

        /// <summary>
        /// Success always reports one accepted and zero rejected, since a single message is sent or
        /// appended at a time.
        /// </summary>
        public static NativeSendResult Success()
        {
            return new NativeSendResult { Ok = true, Accepted = 1, Rejected = 0 };
        }

        public static NativeSendResult Fail(string error)
        {
            return new NativeSendResult { Ok = false, Error = error ?? "Unknown send error.", Accepted = 0, Rejected = 1 };
        }
    }

    internal sealed class NativeSmtpResult
    {
        public bool Ok;
        public string Error;
        public int Accepted;
        public int Rejected;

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
    /// Flags holds the whole server line that carried the FLAGS data, not a parsed list.
    /// </summary>
    internal sealed class NativeFetchedHeader
    {
        public string Flags;
        public byte[] Header;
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
        /// Starts empty so a failed result never carries a null Data array.
        /// </summary>
        public byte[] Data = new byte[0];

        public static NativeFetchedAttachment Fail(string error)
        {
            return new NativeFetchedAttachment { Ok = false, Error = error ?? "Attachment unavailable." };
        }
    }
}
