/*
 * Keeps one username and password pair in Windows Credential Manager under a single generic
 * target, through the advapi32 Cred* functions. Write stores the password as UTF-16 bytes and
 * TryRead decodes them back. A missing entry makes TryRead return false and Delete return quietly.
 * Every password buffer, managed or unmanaged, is overwritten with zeros before it is released.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PrivoVo;

public interface ICredentialStore
{
    void Write(string username, string password);
    bool TryRead(out string username, out string password);
    void Delete();
}

/// <summary>
/// Stores the account credentials in Windows Credential Manager.
/// </summary>
public sealed class WindowsCredentialStore : ICredentialStore
{
    private readonly string TargetName;

    /// <summary>
    /// Each distinct target name is a separate Credential Manager entry.
    /// </summary>
    public WindowsCredentialStore(string targetName = "PrivoVo-Diagnostics/WoWAccount")
        => TargetName = targetName;

    public void Write(string username, string password)
    {
        byte[] passwordBytes = Encoding.Unicode.GetBytes(password);
        IntPtr blob = IntPtr.Zero;
        try
        {
            // UTF-16 uses two bytes per character, so 2 to 2560 bytes allows 1 to 1280 characters.
            // An empty password fails here, and the finally still zeroes the array.
            if (passwordBytes.Length is < 2 or > 2560) throw new InvalidDataException("Invalid credential data size.");
            blob = Marshal.AllocCoTaskMem(passwordBytes.Length);
            Marshal.Copy(passwordBytes, 0, blob, passwordBytes.Length);
            var credential = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = TargetName,
                CredentialBlobSize = (uint)passwordBytes.Length,
                CredentialBlob = blob,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = username
            };
            // CredWrite replaces any existing generic entry with this target. With local-machine
            // persistence the entry survives later logon sessions of this user on this computer.
            if (!CredWrite(ref credential, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            if (blob != IntPtr.Zero)
            {
                // The unmanaged copy is wiped byte by byte before it is freed, and the managed
                // array is zeroed afterwards, whether or not CredWrite succeeded.
                for (int passwordByte = 0; passwordByte < passwordBytes.Length; passwordByte++)
                    Marshal.WriteByte(blob, passwordByte, 0);
                Marshal.FreeCoTaskMem(blob);
            }
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }

    public bool TryRead(out string username, out string password)
    {
        username = string.Empty;
        password = string.Empty;
        // Both outputs are already empty when the entry is missing. Any other Win32 error throws.
        if (!CredRead(TargetName, CRED_TYPE_GENERIC, 0, out IntPtr ptr))
        {
            int lastError = Marshal.GetLastWin32Error();
            if (lastError == ERROR_NOT_FOUND) return false;
            throw new Win32Exception(lastError);
        }
        try
        {
            CREDENTIAL credential = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            username = credential.UserName ?? string.Empty;
            if (credential.CredentialBlob != IntPtr.Zero && credential.CredentialBlobSize > 0)
            {
                // An odd length cannot hold whole UTF-16 characters, and more than 2560 exceeds
                // what Write accepts. For example, 11 bytes is rejected, while 10 bytes decodes to
                // 5 characters.
                if (credential.CredentialBlobSize > 2560 || (credential.CredentialBlobSize & 1) != 0)
                    throw new InvalidDataException("Invalid credential data size.");
                int byteCount = checked((int)credential.CredentialBlobSize);
                byte[] passwordBytes = new byte[byteCount];
                try
                {
                    Marshal.Copy(credential.CredentialBlob, passwordBytes, 0, passwordBytes.Length);
                    password = Encoding.Unicode.GetString(passwordBytes);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(passwordBytes);
                    // Also wipes the buffer that CredRead allocated, before CredFree in the outer
                    // finally releases it.
                    for (int passwordByte = 0; passwordByte < byteCount; passwordByte++)
                        Marshal.WriteByte(credential.CredentialBlob, passwordByte, 0);
                }
            }
            return true;
        }
        finally { CredFree(ptr); }
    }

    public void Delete()
    {
        // Deleting an entry that does not exist is treated as success.
        if (!CredDelete(TargetName, CRED_TYPE_GENERIC, 0))
        {
            int lastError = Marshal.GetLastWin32Error();
            if (lastError == ERROR_NOT_FOUND) return;
            throw new Win32Exception(lastError);
        }
    }

    private const uint CRED_TYPE_GENERIC = 1;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;
    private const int ERROR_NOT_FOUND = 1168;

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite([In] ref CREDENTIAL credential, [In] uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, uint type, uint reservedFlag, out IntPtr credentialPtr);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    /// <summary>
    /// Field order and types mirror the Win32 CREDENTIALW layout. The Unicode CharSet makes the
    /// string fields marshal as UTF-16 pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string? TargetName;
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
}
