/*
 * Deletes every non-directory entry under a staging directory as one batch, and resolves, creates,
 * pins and identifies directories, all through raw Win32 file calls. RemoveStagedProgramFiles pins
 * the root with Hold, walks the tree lazily with ProgramLeaves, and marks each leaf for
 * delete-on-close through its own exclusive handle. Nothing is actually removed until the finally
 * block closes those handles, so any failure first cancels every mark and restores cleared
 * read-only attributes. Subdirectories themselves are left in place. Errors carry "operation" and
 * "path" entries in Exception.Data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

public static class InstallDirectory {
    /// <summary>
    /// Sequential Unicode layout of the Win32 find-data record; the 260- and 14-character name
    /// buffers are inline fixed-size strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FindData {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
        public uint SizeHigh, SizeLow, Reserved0, Reserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string AlternateName;
    }

    /// <summary>
    /// Pack = 4 keeps each 64-bit time field at the 4-byte offset the native record uses for its
    /// split time values; default packing would pad them to 8 bytes and shift every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct Information {
        public uint Attributes;
        public long Creation, Access, Write;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    /// <summary>
    /// Only Attributes is ever set; zero time fields ask the system to leave those timestamps
    /// unchanged.
    /// </summary>
    private struct BasicInformation {
        public long Creation, Access, Write, Change;
        public uint Attributes;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Information information);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateDirectory(string path, IntPtr security);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint length, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int kind, ref byte disposition, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int kind, ref BasicInformation information, uint size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindFirstFile(string pattern, out FindData data);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextFile(IntPtr search, out FindData data);
    [DllImport("kernel32.dll")]
    private static extern bool FindClose(IntPtr search);

    /// <summary>
    /// Rollback state for one leaf. OriginalAttributes stays 0 unless read-only was actually
    /// cleared, and Marked is set only after the delete mark succeeds, so rollback touches only
    /// steps that really happened.
    /// </summary>
    private sealed class PendingRemoval {
        public string Path;
        public SafeFileHandle Handle;
        public SafeFileHandle AttributeHandle;
        public uint OriginalAttributes;
        public bool Marked;
    }

    /// <summary>
    /// Tags the exception in place with the failed step and path and returns that same object, so
    /// callers can write "throw CleanupError(...)".
    /// </summary>
    private static Exception CleanupError(Exception error, string operation, string path) {
        error.Data["operation"] = operation;
        error.Data["path"] = path;
        return error;
    }

    private static Exception NativeCleanupError(int code, string operation, string path) {
        return CleanupError(new Win32Exception(code), operation, path);
    }

    /// <summary>
    /// A zero Attributes field means "no change" to the system, so 0 is sent as 128, the plain
    /// "normal" value. For example, a file whose only attribute is read-only (1) becomes 1 &amp; ~1
    /// = 0, and 128 is sent instead.
    /// </summary>
    private static void SetAttributes(SafeFileHandle handle, uint attributes) {
        var basic = new BasicInformation { Attributes = attributes == 0 ? 128 : attributes };
        if (!SetFileInformationByHandle(handle, 0, ref basic, (uint)Marshal.SizeOf(basic))) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Lazy iterator, so each path is found only after the caller has processed the previous one.
    /// It descends only into entries whose 0x410 bits equal 0x10, meaning directories without a
    /// reparse point; everything else, including reparse points, is yielded without being followed.
    /// </summary>
    private static IEnumerable<string> ProgramLeaves(string directory) {
        var data = new FindData();
        var search = FindFirstFile(directory + "\\*", out data);
        if (search == new IntPtr(-1)) {
            var code = Marshal.GetLastWin32Error();
            // A missing search target yields nothing instead of failing.
            if (code == 2) yield break;
            throw NativeCleanupError(code, "enumerate-program-files", directory);
        }
        try {
            do {
                if (data.Name == "." || data.Name == "..") continue;
                var child = directory + "\\" + data.Name;
                if ((data.Attributes & 0x410) == 0x10) foreach (var path in ProgramLeaves(child)) yield return path;
                else yield return child;
            } while (FindNextFile(search, out data));
            // Ending the loop is normal only when the last error is 18; any other error from
            // FindNextFile aborts the walk.
            var last = Marshal.GetLastWin32Error();
            if (last != 18) throw NativeCleanupError(last, "enumerate-program-files", directory);
        } finally {
            // Runs when the walk ends or when the caller's foreach is disposed after an exception,
            // so the search handle is never left open.
            FindClose(search);
        }
    }

    public static void RemoveStagedProgramFiles(string directory) {
        // Adds the extended-length prefix, so "\\server\share\x" becomes "\\?\UNC\server\share\x"
        // and "C:\x" becomes "\\?\C:\x"; paths that already carry "\\?\" are kept.
        if (!directory.StartsWith("\\\\?\\", StringComparison.Ordinal))
            directory = directory.StartsWith("\\\\", StringComparison.Ordinal)
                ? "\\\\?\\UNC\\" + directory.Substring(2)
                : "\\\\?\\" + directory;
        SafeFileHandle root;
        // The root handle stays open until every leaf handle is closed; it shares only read and
        // write, so other opens that ask for delete access fail meanwhile.
        try { root = Hold(directory); }
        catch (Exception error) { throw CleanupError(error, "hold-staging-directory", directory); }
        using (root) {
            List<PendingRemoval> removals = new List<PendingRemoval>();
            try {
                foreach (var path in ProgramLeaves(directory)) {
                    // The entry is added before any handle is opened, so the finally block can
                    // close a partly set-up entry.
                    var entry = new PendingRemoval { Path = path };
                    removals.Add(entry);
                    // Share mode 0 keeps the file exclusive, and the flags open a reparse point
                    // itself rather than its target.
                    entry.Handle = CreateFile(path, 0x00010000 | 0x00000080, 0, IntPtr.Zero, 3, 0x00200000 | 0x02000000, IntPtr.Zero);
                    if (entry.Handle.IsInvalid) throw NativeCleanupError(Marshal.GetLastWin32Error(), "open-delete-handle", path);
                    Information file;
                    if (!GetFileInformationByHandle(entry.Handle, out file)) throw NativeCleanupError(Marshal.GetLastWin32Error(), "read-attributes", path);
                    // The entry is checked again through the open handle, because the path could
                    // have become a directory after enumeration.
                    if ((file.Attributes & 0x410) == 0x10) throw CleanupError(new IOException("Program entry became a directory."), "validate-program-entry", path);
                    if ((file.Attributes & 1) != 0) {
                        entry.AttributeHandle = CreateFile(path, 0x00000100, 7, IntPtr.Zero, 3, 0x00200000 | 0x02000000, IntPtr.Zero);
                        if (entry.AttributeHandle.IsInvalid) throw NativeCleanupError(Marshal.GetLastWin32Error(), "open-attribute-handle", path);
                        try { SetAttributes(entry.AttributeHandle, file.Attributes & ~1u); }
                        catch (Exception error) { throw CleanupError(error, "clear-readonly-attribute", path); }
                        entry.OriginalAttributes = file.Attributes;
                    }
                    // Setting the disposition byte to 1 only marks the file; deletion happens when
                    // the handle is disposed in the finally block.
                    byte disposition = 1;
                    if (!SetFileInformationByHandle(entry.Handle, 4, ref disposition, 1)) throw NativeCleanupError(Marshal.GetLastWin32Error(), "mark-deletion", path);
                    entry.Marked = true;
                }
            } catch (Exception error) {
                // Catches enumeration errors as well as per-file errors. The original error is
                // kept first in the list, and later rollback errors are appended after it.
                var errors = new List<Exception> { error };
                var deletionCancelled = true;
                var attributesRestored = true;
                // Deletion marks are cancelled before attributes are restored, and a failed cancel
                // is recorded without stopping the loop.
                foreach (var entry in removals) {
                    if (!entry.Marked) continue;
                    byte disposition = 0;
                    if (!SetFileInformationByHandle(entry.Handle, 4, ref disposition, 1)) {
                        errors.Add(NativeCleanupError(Marshal.GetLastWin32Error(), "cancel-deletion", entry.Path));
                        deletionCancelled = false;
                    }
                }
                foreach (var entry in removals) {
                    if (entry.OriginalAttributes == 0) continue;
                    try { SetAttributes(entry.AttributeHandle, entry.OriginalAttributes); }
                    catch (Exception restore) { errors.Add(CleanupError(restore, "restore-attributes", entry.Path)); attributesRestored = false; }
                }
                var aggregate = new AggregateException("Program cleanup failed before commit.", errors);
                aggregate.Data["deletionCancellation"] = deletionCancelled ? "succeeded" : "failed";
                aggregate.Data["attributeRestoration"] = attributesRestored ? "succeeded" : "failed";
                throw aggregate;
            } finally {
                // On success, these disposals are what delete the marked files; on failure, they
                // only release handles whose marks were cancelled.
                foreach (var entry in removals) {
                    if (entry.AttributeHandle != null) entry.AttributeHandle.Dispose();
                    if (entry.Handle != null) entry.Handle.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Climbs toward the root until some ancestor opens, resolves that ancestor's final path, then
    /// appends the missing names again. For "C:\a\new\x" where only C:\a exists, it pushes "x" and
    /// then "new", and pops them back in the order new, x.
    /// </summary>
    public static string CanonicalPath(string path) {
        var components = new Stack<string>();
        var cursor = Path.GetFullPath(path);
        while (true) {
            using (var anchor = CreateFile(cursor, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero)) {
                if (!anchor.IsInvalid) {
                    var buffer = new StringBuilder(32768);
                    var length = GetFinalPathNameByHandle(anchor, buffer, (uint)buffer.Capacity, 0);
                    // A returned length that is zero or not smaller than the buffer counts as
                    // failure.
                    if (length == 0 || length >= buffer.Capacity) throw new Win32Exception(Marshal.GetLastWin32Error());
                    var resolved = buffer.ToString();
                    // The "\\?\" and "\\?\UNC\" prefixes are stripped so the result uses ordinary
                    // path form.
                    if (resolved.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)) resolved = "\\\\" + resolved.Substring(8);
                    else if (resolved.StartsWith("\\\\?\\", StringComparison.Ordinal)) resolved = resolved.Substring(4);
                    while (components.Count > 0) resolved = Path.Combine(resolved, components.Pop());
                    return resolved;
                }
                var error = Marshal.GetLastWin32Error();
                // Only "not found" errors (2 and 3) move the search up a level; any other error,
                // or running out of parents, throws.
                if (error != 2 && error != 3) throw new Win32Exception(error);
                var parent = Path.GetDirectoryName(cursor);
                if (string.IsNullOrEmpty(parent)) throw new Win32Exception(error);
                components.Push(Path.GetFileName(cursor));
                cursor = parent;
            }
        }
    }

    public static void Create(string path) {
        if (!CreateDirectory(path, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public static SafeFileHandle Hold(string path) {
        return Hold(path, 0);
    }

    public static SafeFileHandle HoldForProgramCleanup(string path) {
        return Hold(path, 1);
    }

    /// <summary>
    /// Opens with share mode 3 and does not follow reparse points. The handle is disposed before
    /// any throw, so only a validated directory handle is ever returned to the caller.
    /// </summary>
    private static SafeFileHandle Hold(string path, uint access) {
        var handle = CreateFile(path, access, 3, IntPtr.Zero, 3, 0x00200000 | 0x02000000, IntPtr.Zero);
        if (handle.IsInvalid) {
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new Win32Exception(error);
        }
        Information information;
        // A failed information query is reported as the same InvalidOperationException as a wrong
        // entry type.
        if (!GetFileInformationByHandle(handle, out information) || (information.Attributes & 0x410) != 0x10) {
            handle.Dispose();
            throw new InvalidOperationException("Expected a directory without a reparse point: " + path);
        }
        return handle;
    }

    /// <summary>
    /// Builds the key from the volume serial and the file index, each as 8 hex digits; for example,
    /// volume 0x1234ABCD with index 0:5 gives "1234ABCD:0000000000000005".
    /// </summary>
    public static string Identity(SafeFileHandle handle) {
        Information information;
        if (!GetFileInformationByHandle(handle, out information)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return information.Volume.ToString("X8") + ":" + information.IndexHigh.ToString("X8") + information.IndexLow.ToString("X8");
    }
}
