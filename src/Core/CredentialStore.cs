using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NorneVik.Core;

/// <summary>
/// Store credentials outside of app settings.
/// </summary>
public static class CredentialStore
{
    private const uint CRED_TYPE_GENERIC = 1;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;
    private const int ERROR_NOT_FOUND = 1168;

    /// <summary>
    /// Sequential Unicode layout must match the native CREDENTIALW field for field; reordering or
    /// retyping a member corrupts every read and write.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        /// <summary>
        /// Stands in for the native FILETIME, which is two 32-bit halves and so the same 8 bytes.
        /// </summary>
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr buffer);

    /// <summary>
    /// Every entry shares this prefix, so the same account string always maps to the same vault
    /// entry.
    /// </summary>
    private static string Target(string account) => $"NorneVik:{account}";

    /// <summary>Why a read came back empty.</summary>
    public enum ReadStatus
    {
        /// <summary>The entry exists.</summary>
        Found,

        /// <summary>There is no entry — the account has never been written, or was deleted.</summary>
        Absent,

        /// <summary>The entry exists but could not be read. <see cref="ReadResult.Error"/> holds the Win32 code, or zero when the blob decoded as nothing.</summary>
        Unreadable
    }

    /// <param name="Status">Whether the entry was found.</param>
    /// <param name="Value">The secret — set only when <see cref="Status"/> is <see cref="ReadStatus.Found"/>.</param>
    /// <param name="Error">The Win32 error backing an <see cref="ReadStatus.Unreadable"/> result; zero otherwise.</param>
    public readonly record struct ReadResult(ReadStatus Status, string? Value, int Error);

    /// <summary>
    /// Read a secret and say what happened. <c>CredRead</c> reports every failure as the same
    /// <c>false</c>, so a caller that treats the two ends as interchangeable reads a token that is
    /// merely unreachable as one that is gone.
    /// </summary>
    public static ReadResult Read(string account)
    {
        if (!CredRead(Target(account), CRED_TYPE_GENERIC, 0, out var ptr))
        {
            // Must run straight after CredRead, before any other call that could overwrite the
            // last error.
            var error = Marshal.GetLastWin32Error();
            // Only "not found" counts as absent; any other code is kept so a vault that merely
            // could not be reached is not mistaken for a deleted secret.
            return error == ERROR_NOT_FOUND ? new ReadResult(ReadStatus.Absent, null, error) : new ReadResult(ReadStatus.Unreadable, null, error);
        }
        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            // An empty blob is reported as unreadable with error zero, so an empty string can
            // never come back as Found.
            if (cred.CredentialBlobSize == 0 || cred.CredentialBlob == IntPtr.Zero) return new ReadResult(ReadStatus.Unreadable, null, 0);
            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
            // Strict decoding: a blob that is not valid UTF-8 is not a secret. The non-strict decoder replaces bad sequences with U+FFFD, yielding a string that looks readable and then fails mysteriously downstream.
            try
            {
                return new ReadResult(ReadStatus.Found, new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes), 0);
            }
            catch (DecoderFallbackException)
            {
                return new ReadResult(ReadStatus.Unreadable, null, 0);
            }
        }
        finally
        {
            // The native buffer is freed on every path, including the strict-decode failure, and
            // only after the blob has been copied out.
            CredFree(ptr);
        }
    }

    /// <summary>
    /// Read a secret — the thin form of <see cref="Read"/> for a caller that does not tell the two
    /// reasons apart.
    /// </summary>
    public static string? String(string account) => Read(account) is (ReadStatus.Found, var value, _) && value != null ? value : null;

    public static bool Set(string value, string account)
    {
        // Writes plain UTF-8, which is what the strict decoder in Read accepts back.
        var bytes = Encoding.UTF8.GetBytes(value);
        // An empty value makes a zero-length blob, which Read later reports as Unreadable rather
        // than Found.
        var blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var cred = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = Target(account),
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = account
            };
            // CredWrite copies the blob into the vault, so the unmanaged buffer can be freed once
            // it returns.
            return CredWrite(ref cred, 0);
        }
        finally
        {
            Marshal.FreeHGlobal(blob);
        }
    }

    /// <summary>
    /// Returns false when nothing could be deleted, including when the entry was already absent.
    /// </summary>
    public static bool Delete(string account) => CredDelete(Target(account), CRED_TYPE_GENERIC, 0);
}
