/*
 * Stores, reads and deletes one password per account in the Windows Credential Manager through the
 * advapi32 Cred* functions. Each account maps to a generic credential whose target name is a fixed
 * prefix plus the account id, so all three operations must build the same string. Passwords are
 * written as UTF-16 bytes and decoded the same way on read, and HasPassword is a read that checks
 * for null.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ClearpostNative {
    internal static class WindowsCredentialStore {
        /// <summary>
        /// Generic credential type, used by the write, read and delete calls alike, so all three
        /// address the same entry.
        /// </summary>
        const int CRED_TYPE_GENERIC = 1;
        /// <summary>
        /// Keeps the credential across logon sessions for this user on this machine.
        /// </summary>
        const int CRED_PERSIST_LOCAL_MACHINE = 2;

        public static bool HasPassword(string accountId) {
            return GetPassword(accountId) != null;
        }

        public static void SetPassword(string accountId, string username, string password) {
            if (string.IsNullOrWhiteSpace(accountId)) throw new ArgumentException("Account id is required.", "accountId");
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required.", "password");
            // Encoding.Unicode is UTF-16LE with two bytes per character, so "abc" becomes a 6-byte
            // blob. GetPassword must decode with the same encoding.
            byte[] data = Encoding.Unicode.GetBytes(password);
            // The blob sits in unmanaged memory so CredWrite can read it through a pointer. The
            // finally block frees it on every path once CredWrite returns.
            IntPtr blob = Marshal.AllocHGlobal(data.Length);
            try {
                Marshal.Copy(data, 0, blob, data.Length);
                CREDENTIAL credential = new CREDENTIAL();
                credential.Flags = 0;
                credential.Type = CRED_TYPE_GENERIC;
                credential.TargetName = "Clearpost:account:" + accountId;
                credential.Comment = "Clearpost IMAP/SMTP app password";
                credential.CredentialBlobSize = data.Length;
                credential.CredentialBlob = blob;
                credential.Persist = CRED_PERSIST_LOCAL_MACHINE;
                credential.AttributeCount = 0;
                credential.Attributes = IntPtr.Zero;
                credential.TargetAlias = null;
                credential.UserName = username;
                // CredWrite creates the entry or replaces an existing one with the same target, so
                // calling this again updates the stored password.
                if (!CredWrite(ref credential, 0)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            } finally {
                Marshal.FreeHGlobal(blob);
            }
        }

        public static string GetPassword(string accountId) {
            IntPtr ptr;
            // Any read failure, including a missing entry, returns null instead of throwing.
            if (!CredRead("Clearpost:account:" + accountId, CRED_TYPE_GENERIC, 0, out ptr)) {
                return null;
            }
            try {
                CREDENTIAL credential = (CREDENTIAL)Marshal.PtrToStructure(ptr, typeof(CREDENTIAL));
                // An empty or absent blob is reported the same way as no password at all.
                if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize <= 0) return null;
                byte[] data = new byte[credential.CredentialBlobSize];
                Marshal.Copy(credential.CredentialBlob, data, 0, data.Length);
                return Encoding.Unicode.GetString(data);
            } finally {
                // The blob is copied into a managed array before this point, because the
                // structure's pointers refer into the buffer that CredFree releases.
                CredFree(ptr);
            }
        }

        public static void DeletePassword(string accountId) {
            // Blank ids are ignored, and CredDelete's result is discarded, so deleting a
            // credential that does not exist raises no error.
            if (string.IsNullOrWhiteSpace(accountId)) return;
            CredDelete("Clearpost:account:" + accountId, CRED_TYPE_GENERIC, 0);
        }

        /// <summary>
        /// Field order and types follow the native CREDENTIAL layout used for marshalling, so
        /// reordering them would corrupt reads and writes. The Unicode charset marshals the string
        /// fields as UTF-16 pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }
        [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern bool CredRead(string target, int type, int reservedFlag, out IntPtr credentialPtr);
        [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern bool CredWrite(ref CREDENTIAL credential, int flags);
        [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern bool CredDelete(string target, int type, int flags);
        /// <summary>
        /// No CharSet is given because CredFree takes only a pointer.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError=true)]
        private static extern void CredFree(IntPtr buffer);
    }
}
