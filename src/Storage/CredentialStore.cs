/*
 * Reads, writes and deletes generic credentials in Windows Credential Manager through P/Invoke to
 * advapi32, keyed by a target name and holding the secret as UTF-16 bytes. TryRead and Delete
 * treat a not-found error as an empty result and turn every other Win32 error into a
 * Win32Exception. Save throws on any failure. Native memory is released in finally blocks: the
 * record CredReadW returns goes back through CredFree, and the buffer Save allocates goes back
 * through FreeHGlobal.
 */
namespace Scribe0_WinUI_App.Storage;

using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Secrets (the LLM API keys) in Windows Credential Manager as generic credentials, so they never
/// sit in the settings file. Windows only.
/// </summary>
public static class CredentialStore
{
    /// <summary>
    /// The generic credential type. All three native calls pass it, so credentials of other types
    /// are never seen.
    /// </summary>
    private const uint CredTypeGeneric = 1;
    /// <summary>
    /// Keeps the credential for this user across later logon sessions on this computer.
    /// </summary>
    private const uint CredPersistLocalMachine = 2;
    /// <summary>
    /// The Win32 error code for a missing credential. TryRead and Delete treat it as "no result"
    /// rather than as an error.
    /// </summary>
    private const int ErrorNotFound = 1168;

    /// <summary>
    /// The secret saved under <paramref name="target"/>, or null when there is none.
    /// </summary>
    public static string? TryRead(string target)
    {
        // On success, Windows allocates the credential record and hands back its pointer, and the
        // finally below returns it with CredFree. The last error is read at once, before any other
        // call can overwrite it.
        if (!CredReadW(target, CredTypeGeneric, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            return error == ErrorNotFound ? null : throw new Win32Exception(error);
        }

        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            // An empty blob reads as null. Save(target, "", null) writes a zero-length blob, so
            // TryRead then returns null, not "".
            if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0)
            {
                return null;
            }

            // The blob lives in the Windows-owned buffer, so it is copied out before CredFree
            // runs. Decoding as UTF-16 mirrors Save: "abc" is 6 bytes.
            var blob = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            return Encoding.Unicode.GetString(blob);
        }
        finally
        {
            CredFree(pointer);
        }
    }

    /// <summary>
    /// Creates or overwrites the credential; the secret is stored as UTF-16, as Windows tools do.
    /// </summary>
    public static void Save(string target, string secret, string? userName)
    {
        var blob = Encoding.Unicode.GetBytes(secret);
        // The record carries a pointer to the bytes, so they go into unmanaged memory. The finally
        // frees that memory whether CredWriteW succeeds or throws.
        var blobPointer = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, blobPointer, blob.Length);
            // Flags, Comment and attributes stay at their defaults. A null userName falls back to
            // the Windows account name.
            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = target,
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = blobPointer,
                Persist = CredPersistLocalMachine,
                UserName = userName ?? Environment.UserName
            };
            if (!CredWriteW(ref credential, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            Marshal.FreeHGlobal(blobPointer);
        }
    }

    /// <summary>
    /// Deleting a target that has no credential is not an error.
    /// </summary>
    public static void Delete(string target)
    {
        if (!CredDeleteW(target, CredTypeGeneric, 0))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorNotFound)
            {
                throw new Win32Exception(error);
            }
        }
    }

    /// <summary>
    /// Mirrors the native CREDENTIALW record field by field. Sequential layout with Unicode strings
    /// lets the marshaller pass it to CredWriteW and read it from CredReadW's pointer, so the field
    /// order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredReadW(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWriteW(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDeleteW(string target, uint type, uint flags);

    /// <summary>
    /// Takes only the pointer that CredReadW returned, never memory from AllocHGlobal.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
