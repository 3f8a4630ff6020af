/*
 * Windows-only file custody helpers built directly on Win32 calls. DirectoryChain checks that a
 * path is canonical on a fixed NTFS drive, then opens and holds a handle on every directory from
 * the drive root down, recording the deepest one's volume and file index as an Identity. Native
 * wraps the raw calls: it opens files and directories without following reparse points and refuses
 * hard-linked files and type mismatches. It also reads the current user's SID and
 * LocalApplicationData path, creates a directory with a fixed two-entry DACL, and checks that a
 * handle's owner and DACL match either that private policy or a looser rule for a parent
 * directory. Failures are reported as IOException, with the Win32 error attached where one is
 * read.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace IxlaLix.Tactics.Bootstrap
{
    internal static class AlphaQaJournalFiles
    {
        /// <summary>
        /// Identifies a file system object by the volume serial and 64-bit file index from
        /// GetFileInformationByHandle, rather than by the path used to reach it.
        /// </summary>
        internal readonly struct Identity
        {
            private readonly uint volume, indexHigh, indexLow;
            internal Identity(Native.FileInfo info)
            { volume = info.Volume; indexHigh = info.IndexHigh; indexLow = info.IndexLow; }
            /// <summary>
            /// Fixed-width, 24-digit uppercase hex of volume, high index and low index; for
            /// example, volume 0x1A, high 0 and low 0x2F give 0000001A000000000000002F.
            /// </summary>
            internal string Canonical => string.Format(
                CultureInfo.InvariantCulture, "{0:X8}{1:X8}{2:X8}", volume, indexHigh, indexLow);
            /// <summary>
            /// Compares all three fields; it is a plain internal method, not an override of
            /// object.Equals, so default equality in collections does not call it.
            /// </summary>
            internal bool Equals(Identity other)
            {
                return volume == other.volume && indexHigh == other.indexHigh &&
                       indexLow == other.indexLow;
            }
        }

        /// <summary>
        /// Holds an open handle on each directory of a path from the drive root down until Dispose;
        /// Last is the identity of the deepest directory pinned.
        /// </summary>
        internal sealed class DirectoryChain : IDisposable
        {
            private readonly System.Collections.Generic.List<SafeFileHandle> handles =
                new System.Collections.Generic.List<SafeFileHandle>();
            internal Identity Last { get; private set; }
            /// <summary>
            /// Validation runs before any handle is opened: the process must run on Windows NT, and
            /// the path must be rooted and already equal to its own full path, so forms such as
            /// C:\a\..\b are refused rather than normalized.
            /// </summary>
            internal static DirectoryChain Open(string path)
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT ||
                    !Path.IsPathRooted(path) || path != Path.GetFullPath(path))
                    throw new IOException("Pix custody requires a canonical local Windows path.");
                string root = Path.GetPathRoot(path);
                // The root must be exactly a drive letter, a colon and a backslash, which refuses
                // UNC and device roots; any later colon, as in C:\dir\file:name, is also refused.
                if (root.Length != 3 || root[1] != ':' || root[2] != '\\' ||
                    path.IndexOf(':', 2) >= 0)
                    throw new IOException("Pix custody requires a local drive.");
                var drive = new DriveInfo(root);
                // Only fixed drives formatted NTFS are accepted; the format name is compared
                // case-insensitively.
                if (drive.DriveType != DriveType.Fixed ||
                    !string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Pix custody requires local fixed NTFS storage.");
                var chain = new DirectoryChain();
                // Pins the root, then each component in turn: C:\A\B opens C:\, C:\A and C:\A\B,
                // leaving Last as B's identity. If any open fails, the handles already taken are
                // released before the exception propagates.
                try {
                    chain.Pin(root);
                    string current = root;
                    foreach (string part in path.Substring(root.Length)
                                .Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                    { current = Path.Combine(current, part); chain.Pin(current); }
                    return chain;
                } catch { chain.Dispose(); throw; }
            }
            /// <summary>
            /// The handle is added only after OpenDirectory succeeds, so a failed open leaves
            /// nothing to release for that component, and Last always describes the most recent
            /// successful pin.
            /// </summary>
            private void Pin(string path)
            {
                Native.FileInfo info;
                SafeFileHandle handle = Native.OpenDirectory(path, out info);
                handles.Add(handle);
                Last = new Identity(info);
            }
            public void Dispose()
            {
                // Releases handles in reverse of opening order, deepest directory first.
                for (int i = handles.Count - 1; i >= 0; i--) handles[i].Dispose();
            }
        }

        internal static class Native
        {
            internal const uint Read = 0x80000000, Write = 0x40000000;
            internal const uint CreateNew = 1, OpenExisting = 3, OpenAlways = 4, Replace = 1;
            internal const uint WriteThrough = 8;
            /// <summary>CreateFileW share mode FILE_SHARE_READ: others may read, not write or delete.</summary>
            internal const uint FileShareReadOnly = 1;
            private const uint FileAllAccess = 0x1F01FF;
            private const uint ReadControl = 0x00020000;
            /// <summary>
            /// Requests the owner and DACL together from GetSecurityInfo.
            /// </summary>
            private const uint OwnerAndDacl = 5;
            private const ushort DaclProtected = 0x1000;
            /// <summary>
            /// Well-known SIDs for local SYSTEM, built-in Administrators and OWNER RIGHTS, compared
            /// as strings against the output of ReadSid.
            /// </summary>
            private const string SystemSid = "S-1-5-18";
            private const string AdministratorsSid = "S-1-5-32-544";
            private const string OwnerRightsSid = "S-1-3-4";
            /// <summary>
            /// Access bits that, when granted on the profile parent by an entry that applies to it,
            /// are allowed only for the user and the three principals above.
            /// </summary>
            private const uint ParentMutations = 0x500D0156;
            /// <summary>
            /// Value GetFileAttributesW returns on failure.
            /// </summary>
            private const uint InvalidAttributes = 0xFFFFFFFF;
            private const uint OpenReparsePoint = 0x00200000;
            private const uint BackupSemantics = 0x02000000;
            /// <summary>
            /// Layout must match the native security attributes record; Length is filled with its
            /// marshaled size and Inherit is left at zero.
            /// </summary>
            private struct SecurityAttributes
            {
                internal int Length; internal IntPtr Descriptor; internal int Inherit;
            }
            /// <summary>
            /// Sequential layout mirrors the record GetFileInformationByHandle fills, so the order
            /// and count of fields must not change; Links is the hard-link count and
            /// IndexHigh/IndexLow the file index.
            /// </summary>
            internal struct FileInfo
            {
                internal uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh;
                internal uint WriteLow, WriteHigh, Volume, SizeHigh, SizeLow, Links;
                internal uint IndexHigh, IndexLow;
            }
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern SafeFileHandle CreateFileW(
                string name, uint access, uint share, IntPtr security, uint disposition,
                uint flags, IntPtr template);
            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool GetFileInformationByHandle(
                SafeFileHandle handle, out FileInfo info);
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern bool MoveFileExW(string source, string destination, uint flags);
            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(
                string text, uint revision, out IntPtr descriptor, IntPtr size);
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern bool CreateDirectoryW(
                string path, ref SecurityAttributes attributes);
            [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
            [DllImport("shell32.dll")]
            private static extern int SHGetKnownFolderPath(
                in Guid folder, uint flags, IntPtr token, out IntPtr path);
            [DllImport("kernel32.dll")]private static extern IntPtr GetCurrentProcess();
            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool OpenProcessToken(
                IntPtr process, uint access, out SafeFileHandle token);
            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool GetTokenInformation(
                SafeFileHandle token, int informationClass, IntPtr information,
                int length, out int actualLength);
            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern bool ConvertSidToStringSidW(IntPtr sid, out IntPtr text);
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern uint GetFileAttributesW(string path);
            [DllImport("advapi32.dll")]
            private static extern uint GetSecurityInfo(
                SafeFileHandle handle, uint objectType, uint securityInfo, out IntPtr owner,
                IntPtr group, out IntPtr dacl, IntPtr sacl, out IntPtr descriptor);
            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool GetSecurityDescriptorControl(
                IntPtr descriptor, out ushort control, out uint revision);
            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool GetAce(IntPtr acl, uint index, out IntPtr ace);
            /// <summary>
            /// Reads the last Win32 error at the moment it is called, so it must run directly after
            /// the failing call and before any other call that could overwrite that error.
            /// </summary>
            internal static IOException Error(string message) =>
                new IOException(message, new Win32Exception(Marshal.GetLastWin32Error()));
            /// <summary>
            /// Opens without following a reparse point and admits only files whose link count is
            /// exactly 1; a file with a second hard link is closed and refused, because its
            /// contents could also be reached through another name.
            /// </summary>
            internal static SafeFileHandle OpenFile(
                string path, uint access, uint share, uint disposition)
            {
                FileInfo info;
                var handle = Open(
                    path, access, share, disposition, OpenReparsePoint, false, out info);
                if (info.Links == 1) return handle;
                handle.Dispose(); throw new IOException("Linked Pix journal files are not admitted.");
            }
            internal static SafeFileHandle OpenDirectory(string path, out FileInfo info)
            {
                // Disposition 3 equals OpenExisting, so a missing directory fails instead of being
                // created; BackupSemantics is what lets CreateFileW return a directory handle.
                return Open(path, 0x80, 3, 3, OpenReparsePoint | BackupSemantics, true, out info);
            }
            private static SafeFileHandle Open(
                string path, uint access, uint share, uint disposition, uint flags,
                bool directory, out FileInfo info)
            {
                var handle = CreateFileW(
                    path, access, share, IntPtr.Zero, disposition, flags, IntPtr.Zero);
                // The error is built before Dispose, so the captured Win32 code is the one from
                // CreateFileW.
                if (handle.IsInvalid) { var error = Error("Pix journal handle unavailable."); handle.Dispose(); throw error; }
                // Refuses the handle if its information cannot be read, if attribute bit 0x400 is
                // set, or if its directory bit disagrees with the directory argument, so a file
                // never passes as a directory or the reverse.
                if (!GetFileInformationByHandle(handle, out info) ||
                    (info.Attributes & 0x400) != 0 ||
                    directory != ((info.Attributes & 0x10) != 0))
                {
                    handle.Dispose();
                    throw new IOException("Unexpected Pix journal path type.");
                }
                return handle;
            }
            internal static (string Root, string Sid) ReadLocalAppDataProfile()
            {
                SafeFileHandle token;
                if (!OpenProcessToken(GetCurrentProcess(), 8, out token))
                    throw Error("Cannot read the current Windows profile token.");
                using (token) {
                    // The first GetTokenInformation call passes no buffer only to learn the size;
                    // it must fail with error 122 and report a size above one pointer and at most
                    // 4096 bytes, otherwise the identity is rejected.
                    int required; GetTokenInformation(token, 1, IntPtr.Zero, 0, out required);
                    if (Marshal.GetLastWin32Error() != 122 || required <= IntPtr.Size || required > 4096)
                        throw Error("Cannot bound the current Windows profile identity.");
                    var buffer = Marshal.AllocHGlobal(required);
                    try {
                        int actual;
                        if (!GetTokenInformation(token, 1, buffer, required, out actual))
                            throw Error("Cannot read the current Windows profile identity.");
                        // The record begins with a pointer to the SID, and that pointer leads into
                        // buffer, so the SID is converted to text here, before buffer is freed.
                        string sid = ReadSid(Marshal.ReadIntPtr(buffer));
                        // Resolves the LocalApplicationData known folder with flag 0x4000; the
                        // returned string is freed with FreeCoTaskMem in the finally below, even
                        // when validation throws.
                        var folder = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
                        IntPtr path;
                        int result = SHGetKnownFolderPath(in folder, 0x4000, IntPtr.Zero, out path);
                        try {
                            if (result != 0 || path == IntPtr.Zero) {
                                throw new IOException(
                                    "Cannot read Windows LocalApplicationData.", result);
                            }
                            string root = Marshal.PtrToStringUni(path);
                            // The path must be non-empty and already equal to its full form,
                            // matching the canonical-path rule that DirectoryChain.Open enforces.
                            if (string.IsNullOrEmpty(root) || root != Path.GetFullPath(root))
                            {
                                throw new IOException(
                                    "The Windows LocalApplicationData path is unavailable or noncanonical.");
                            }
                            return (root, sid);
                        }
                        finally {
                            if (path != IntPtr.Zero) Marshal.FreeCoTaskMem(path);
                        }
                    } finally { Marshal.FreeHGlobal(buffer); }
                }
            }
            /// <summary>
            /// Any readable attributes mean the path exists; only error 2 means it does not, and
            /// every other failure throws rather than being read as absent.
            /// </summary>
            internal static bool ExistsAtPinnedParent(string path)
            {
                if (GetFileAttributesW(path) != InvalidAttributes) return true;
                if (Marshal.GetLastWin32Error() == 2) return false;
                throw Error("Cannot establish whether the Crossroads custody path exists.");
            }
            /// <summary>
            /// Like OpenDirectory, but adds ReadControl so the owner and DACL can be read;
            /// 0x02200000 is OpenReparsePoint | BackupSemantics. The directory's Identity is also
            /// returned.
            /// </summary>
            internal static SafeFileHandle OpenPolicyDirectory(string path, out Identity identity)
            {
                FileInfo info; var handle = Open(
                    path, ReadControl | 0x80, 3, 3, 0x02200000, true, out info);
                identity = new Identity(info); return handle;
            }
            /// <summary>
            /// Private files and directories must match the two-entry policy; the profile parent
            /// check only limits who may change the parent. The directory flag is consulted only in
            /// private mode.
            /// </summary>
            internal static void RequirePrivateFile(SafeFileHandle handle, string userSid)
            {
                RequirePolicy(handle, userSid, true, false);
            }
            internal static void RequirePrivateDirectory(SafeFileHandle handle, string userSid)
            {
                RequirePolicy(handle, userSid, true, true);
            }
            internal static void RequireProfileParent(SafeFileHandle handle, string userSid)
            {
                RequirePolicy(handle, userSid, false, true);
            }
            /// <summary>
            /// Demands a successful read, a non-null DACL and an owner whose SID string equals
            /// userSid; a null DACL is refused. Private directories must also have a protected
            /// DACL, so that nothing is inherited from above.
            /// </summary>
            private static void RequirePolicy(
                SafeFileHandle handle, string userSid, bool privateStorage, bool directory)
            {
                IntPtr owner, dacl, descriptor;
                uint result = GetSecurityInfo(
                    handle, 1, OwnerAndDacl, out owner, IntPtr.Zero, out dacl, IntPtr.Zero,
                    out descriptor);
                // owner and dacl point into descriptor, so freeing descriptor in the finally
                // releases all three, and they are not freed separately.
                try {
                    ushort control; uint revision; int count;
                    bool owner_right = false, system_right = false;
                    if (result != 0 || descriptor == IntPtr.Zero || dacl == IntPtr.Zero ||
                        ReadSid(owner) != userSid ||
                        !GetSecurityDescriptorControl(descriptor, out control, out revision))
                        throw new IOException("Crossroads custody requires an inspectable DACL owned by the Windows profile.");
                    if (privateStorage && directory && (control & DaclProtected) == 0)
                        throw new IOException("The Crossroads directory DACL must be protected.");
                    // The ACE count is the unsigned 16-bit field at offset 4 of the ACL header;
                    // private storage needs exactly two entries.
                    count = (ushort)Marshal.ReadInt16(dacl, 4);
                    if (privateStorage && count != 2)
                        throw new IOException("The Crossroads custody DACL differs from the private policy.");
                    for (uint index = 0; index < count; index++) {
                        IntPtr ace;
                        if (!GetAce(dacl, index, out ace) || ace == IntPtr.Zero)
                            throw Error("Cannot read the custody DACL.");
                        // ACE header: type at byte 0, flags at byte 1 and size at offset 2; the
                        // access mask follows at offset 4 and the SID at offset 8.
                        byte type = Marshal.ReadByte(ace), ace_flags = Marshal.ReadByte(ace, 1);
                        // On a parent, type 1 entries are skipped. Every entry that remains must
                        // be type 0 and at least 16 bytes long, which is room for the 4-byte
                        // header, the 4-byte mask and the smallest 8-byte SID, so the reads at
                        // offsets 4 and 8 stay inside the entry.
                        if (!privateStorage && type == 1) continue;
                        if (type != 0 || (ushort)Marshal.ReadInt16(ace, 2) < 16)
                            throw new IOException("Unsupported access rule in Crossroads custody.");
                        uint mask = (uint)Marshal.ReadInt32(ace, 4);
                        string sid = ReadSid(IntPtr.Add(ace, 8));
                        if (!privateStorage) {
                            // An entry with flag 8 clear that grants any ParentMutations bit must
                            // belong to the user, SYSTEM, Administrators or OWNER RIGHTS; entries
                            // with flag 8 set are not checked.
                            if ((ace_flags & 8) == 0 && (mask & ParentMutations) != 0 &&
                                sid != userSid && sid != SystemSid && sid != AdministratorsSid &&
                                sid != OwnerRightsSid)
                                throw new IOException(
                                    "An untrusted principal can change the Windows custody parent.");
                        }
                        else {
                            // Each private entry must grant exactly FileAllAccess, with flags 3 on
                            // directories and 16 on files.
                            if (mask != FileAllAccess || (directory ? ace_flags != 3 : ace_flags != 16))
                                throw new IOException(
                                    "The Crossroads custody DACL has unexpected rights or inheritance.");
                            // Each trustee is accepted only once: a second OWNER RIGHTS or SYSTEM
                            // entry, or any other SID, throws. With exactly two entries, this
                            // forces one entry of each.
                            if (sid == OwnerRightsSid && !owner_right) owner_right = true;
                            else if (sid == SystemSid && !system_right) system_right = true;
                            else throw new IOException(
                                "The Crossroads custody DACL has an unexpected trustee.");
                        }
                    }
                    if (privateStorage && (!owner_right || !system_right))
                        throw new IOException("The Crossroads custody DACL lacks its private principals.");
                }
                finally { if (descriptor != IntPtr.Zero) LocalFree(descriptor); }
            }

            /// <summary>
            /// Converts a binary SID to its S-1-... string form; a null pointer or a failed
            /// conversion throws, and the native text is freed with LocalFree after it is copied.
            /// </summary>
            private static string ReadSid(IntPtr sid)
            {
                IntPtr text;
                if (
                    sid == IntPtr.Zero ||
                    !ConvertSidToStringSidW(sid, out text)
                )
                    throw Error("Cannot inspect a Windows custody identity.");
                try { return Marshal.PtrToStringUni(text); } finally { LocalFree(text); }
            }
            internal static void CreatePrivateDirectory(string path)
            {
                // SDDL for a protected DACL that gives full access to OWNER RIGHTS and SYSTEM,
                // inherited by files and subdirectories; this is the two-entry shape the private
                // checks in RequirePolicy look for.
                const string Sddl = "D:P(A;OICI;FA;;;OW)(A;OICI;FA;;;SY)";
                IntPtr descriptor;
                if (!ConvertStringSecurityDescriptorToSecurityDescriptorW(
                        Sddl, 1, out descriptor, IntPtr.Zero))
                    throw Error("Cannot prepare the private fixture directory.");
                try {
                    var attributes = new SecurityAttributes {
                        Length = Marshal.SizeOf<SecurityAttributes>(),
                        Descriptor = descriptor
                    };
                    // CreateDirectoryW fails if the path already exists, so an existing directory
                    // is never adopted; the descriptor is freed either way.
                    if (!CreateDirectoryW(path, ref attributes))
                        throw Error("Cannot create the private fixture directory.");
                } finally { LocalFree(descriptor); }
            }
        }
    }
}
