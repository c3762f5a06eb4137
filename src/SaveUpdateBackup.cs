/*
 * Makes one verified, read-only snapshot of a save directory for each build and keeps it under a
 * per-user backup folder. Ensure scans the save tree within size and count limits. It then locks
 * every source file against sharing, copies the files into a uniquely named partial folder, and
 * checks the copies and sources again. Next it writes a read-only manifest, re-verifies the whole
 * partial folder and renames it into place. A snapshot that already exists is checked against its
 * manifest instead of being rebuilt. Any failure, including a reparse point found on a path,
 * becomes one IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrateVo;

/// <summary>Maintains immutable recovery points for save data before upgrades mutate save-local state.</summary>
internal static class SaveUpdateBackup
{
    /// <summary>
    /// Fixed cap of 8 MiB on the serialized manifest, checked both when writing and before
    /// deserializing.
    /// </summary>
    private const int ManifestBytes = 8388608;
    /// <summary>
    /// The values from here to MaxEntries are the defaults for Limits: 8192 files, 256 MiB per
    /// file, 2 GiB in total and 32768 entries.
    /// </summary>
    private const int MaxFiles = 8192;
    private const long MaxFileBytes = 268435456L;
    private const long MaxTotalBytes = 2147483648L;
    private const int MaxEntries = 32768;
    private const int MaxDepth = 64;

    /// <summary>
    /// Root folder for every snapshot; each save gets a hash-named subfolder beneath it, and each
    /// build gets a folder inside that.
    /// </summary>
    internal static string BackupBase => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StrainONator", "SaveBackups");

    /// <summary>
    /// Uses the module version id as the build identity, so a rebuilt assembly gets a fresh
    /// snapshot folder. The returned path is discarded.
    /// </summary>
    internal static void Ensure(string folder) => Ensure(folder, BackupBase, typeof(SaveUpdateBackup).Assembly.ManifestModule.ModuleVersionId);

    /// <summary>
    /// Returns the published or already existing snapshot path, or null when the save folder is
    /// missing or holds no files.
    /// </summary>
    internal static string? Ensure(string folder, string backupBase, Guid build, Limits? limits = null, Hooks? hooks = null)
    {
        var root = Normalize(folder);
        var parent = Normalize(backupBase);
        try
        {
            limits ??= new Limits();
            if (build == Guid.Empty || limits.Files < 1 || limits.FileBytes < 1 || limits.TotalBytes < 1 || limits.Entries < 1) throw new InvalidDataException(ModText.T("Invalid update-backup identity or bounds."));
            // Rejects nesting in either direction, so a scan of the save never walks into its own
            // backups and the backup tree never contains the save.
            if (Within(root, parent) || Within(parent, root)) throw new InvalidDataException(ModText.T("The backup directory must be outside the game-save tree."));
            SafeAncestors(root);
            SafeAncestors(parent);

            if (File.Exists(root)) throw new InvalidDataException(ModText.T("The loaded save path is not a directory."));
            if (!Directory.Exists(root)) return null;
            // Upper-casing before hashing makes paths that differ only in case share one key,
            // giving a 64-character hex folder name.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant())));
            var destination = Path.Combine(parent, key, build.ToString("N"));
            SafeAncestors(destination);
            // An existing snapshot is never overwritten; if it fails verification, Verify throws
            // and the whole call fails.
            if (Directory.Exists(destination)) { Verify(destination, root, build, limits); return destination; }
            if (File.Exists(destination)) throw new InvalidDataException(ModText.T("The backup publication path is occupied by a file."));

            var inventory = Scan(root, limits);
            // A tree with only empty directories produces no snapshot.
            if (inventory.Files.Length == 0) return null;
            hooks?.AfterInventory?.Invoke();

            List<FileStream> locks = new();
            try
            {
                foreach (var entry in inventory.Files)
                {
                    var source = Resolve(root, entry.Path); SafeAncestors(source);
                    // FileShare.None blocks other processes from writing to these files; every
                    // lock is held until the finally block.
                    var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.None);
                    locks.Add(stream);
                    // Records compare by value, so a change in length, write time or attributes
                    // between the scan and the lock aborts the capture.
                    if (Observe(root, new FileInfo(source)) != entry) throw new IOException(ModText.T("A source file changed before it could be locked: ") + entry.Path);
                }
                // Rescanning after locking catches files added or removed after the first scan.
                if (!Same(inventory, Scan(root, limits))) throw new IOException(ModText.T("The source save changed during capture."));

                var staging = Path.GetDirectoryName(destination)!;
                Directory.CreateDirectory(staging); SafeAncestors(staging);
                // The random GUID keeps concurrent or repeated attempts from sharing one partial
                // folder.
                var partial = Path.Combine(staging, ".partial-" + build.ToString("N") + "-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(partial);
                var payload = Path.Combine(partial, "files");
                Directory.CreateDirectory(payload);
                // Directories are created first so empty ones are kept and each file's parent
                // exists.
                foreach (var directory in inventory.Directories) Directory.CreateDirectory(Resolve(payload, directory));

                List<FileEntry> manifest = new();
                // locks was filled in inventory.Files order, so index i refers to the same file in
                // both.
                for (int i = 0; i < locks.Count; i++)
                {
                    var entry = inventory.Files[i];
                    var target = Resolve(payload, entry.Path);
                    using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
                    {
                        // Flush(true) pushes the copy to disk before it is reopened for checking.
                        locks[i].CopyTo(output); output.Flush(true);
                    }
                    // The lock stream sits at its end after CopyTo, so it is rewound before the
                    // source is hashed.
                    locks[i].Position = 0;
                    var expected = Hash(locks[i]);
                    using (var verify = OpenRead(target)) if (verify.Length != entry.Length || Hash(verify) != expected) throw new IOException(ModText.T("Copied save file did not verify: ") + entry.Path);
                    // Verify later requires this ReadOnly flag on every payload file.
                    File.SetAttributes(target, File.GetAttributes(target) | FileAttributes.ReadOnly);
                    manifest.Add(new(entry.Path, entry.Length, expected));
                    hooks?.AfterCopy?.Invoke(entry.Path);
                }

                hooks?.BeforePublish?.Invoke();
                // A second rescan and rehash after all copies detect source changes that happened
                // while copying.
                if (!Same(inventory, Scan(root, limits))) throw new IOException(ModText.T("The source save changed during capture."));
                for (int i = 0; i < locks.Count; i++)
                {
                    locks[i].Position = 0;
                    if (Hash(locks[i]) != manifest[i].Sha256)
                        throw new IOException(ModText.T("Source bytes changed during capture: ") + manifest[i].Path);
                }

                var document = new Manifest(1, root, build, inventory.Directories, manifest.ToArray());
                var manifestPath = Path.Combine(partial, "manifest.json");
                var bytes = JsonSerializer.SerializeToUtf8Bytes(document);
                if (bytes.Length > ManifestBytes) throw new InvalidDataException(ModText.T("The backup manifest exceeds its size bound."));
                using (var stream = new FileStream(manifestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(bytes); stream.Flush(true); }
                // Replaces all attributes with ReadOnly; Verify rejects a manifest without it.
                File.SetAttributes(manifestPath, FileAttributes.ReadOnly);
                // Runs the same check used for existing snapshots, so only a folder that would
                // pass later gets published.
                Verify(partial, root, build, limits);
                if (!Same(inventory, Scan(root, limits))) throw new IOException(ModText.T("The source save changed before publication."));
                // The rename is the publication step; until it runs, no folder exists at the
                // destination path.
                SafeAncestors(staging); Directory.Move(partial, destination);
                return destination;
            }
            finally
            {
                // Source locks are released on success and on failure alike.
                foreach (var stream in locks) stream.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Wraps every exception, including validation errors, and adds both paths and the
            // inner message for the user.
            throw new IOException(
                ModText.T("SON update backup could not be verified. Loading/saving is stopped to protect this save. ") +
                ModText.T("Close programs using the save, check disk space/access, and retry. Do not delete checkpoints or restore only a sidecar. ") +
                ModText.T("Save: ") + root + ModText.T("; backups: ") + parent + ". " + ex.Message, ex);
        }
    }

    private static void Verify(string snapshot, string source, Guid build, Limits limits)
    {
        SafeAncestors(snapshot);
        // Reading three entries is enough to tell exactly two entries apart from more.
        var entries = Directory.EnumerateFileSystemEntries(snapshot).Take(3).ToArray();
        if (entries.Length != 2 || !entries.Contains(Path.Combine(snapshot, "manifest.json"), StringComparer.OrdinalIgnoreCase) || !entries.Contains(Path.Combine(snapshot, "files"), StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException(ModText.T("An existing backup is incomplete or contains unexpected entries."));
        var manifestPath = Path.Combine(snapshot, "manifest.json");
        SafeAncestors(manifestPath);
        if ((File.GetAttributes(manifestPath) & FileAttributes.ReadOnly) == 0)
            throw new InvalidDataException(ModText.T("The completed backup manifest is not read-only."));
        Manifest manifest;
        using (var stream = OpenRead(manifestPath))
        {
            // The length is checked before deserializing so an oversized manifest is never parsed.
            if (stream.Length > ManifestBytes) throw new InvalidDataException(ModText.T("Oversized backup manifest."));
            manifest = JsonSerializer.Deserialize<Manifest>(stream) ?? throw new InvalidDataException(ModText.T("Empty backup manifest."));
        }
        // The manifest must name this source path (case-insensitive) and this build, and list
        // between 1 and limits.Files files.
        if (manifest.Format != 1 || !string.Equals(manifest.Source, source, StringComparison.OrdinalIgnoreCase) || manifest.Build != build ||
            manifest.Files == null || manifest.Directories == null || manifest.Files.Length < 1 || manifest.Files.Length > limits.Files || manifest.Files.Length + manifest.Directories.Length > limits.Entries)
            throw new InvalidDataException(ModText.T("The backup identity/manifest does not match this slot and build."));
        var payload = Path.Combine(snapshot, "files");
        var inventory = Scan(payload, limits);
        // Scan sorts its output ordinally, and the manifest was built from a sorted scan, so the
        // entries can be compared index by index.
        if (!inventory.Directories.SequenceEqual(manifest.Directories, StringComparer.Ordinal) || inventory.Files.Length != manifest.Files.Length)
            throw new InvalidDataException(ModText.T("Backup files/directories differ from the verified manifest."));
        for (int i = 0; i < manifest.Files.Length; i++)
        {
            var expected = manifest.Files[i];
            // Requires 64 upper-case hex characters, matching what Convert.ToHexString produces
            // for a SHA-256 hash.
            if (expected == null || expected.Path != inventory.Files[i].Path || expected.Length != inventory.Files[i].Length || (inventory.Files[i].Attributes & FileAttributes.ReadOnly) == 0 || expected.Sha256 == null || expected.Sha256.Length != 64 || expected.Sha256.Any(c => c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))))
                throw new InvalidDataException(ModText.T("Invalid backup file manifest."));
            using var stream = OpenRead(Resolve(payload, expected.Path));
            if (stream.Length != expected.Length || Hash(stream) != expected.Sha256) throw new InvalidDataException(ModText.T("Backup bytes failed verification: ") + expected.Path);
        }
    }

    private static Inventory Scan(string root, Limits limits)
    {
        SafeAncestors(root);
        var directories = new List<string>();
        var files = new List<Observed>();
        // The stack gives a depth-first walk; the order does not matter because both lists are
        // sorted at the end.
        var queue = new Stack<(string Path, int Depth)>(); queue.Push((root, 0));
        long total = 0;
        while (queue.Count > 0)
        {
            var item = queue.Pop(); SafeAncestors(item.Path);
            foreach (var candidate in new DirectoryInfo(item.Path).EnumerateFileSystemInfos())
            {
                if ((candidate.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException(ModText.T("Reparse points are not safe to snapshot: ") + candidate.FullName);
                // The count is checked before each addition, so the candidate that would exceed
                // Entries throws.
                if (files.Count + directories.Count >= limits.Entries) throw new InvalidDataException(ModText.T("The save exceeds the backup entry limit."));
                // Resolve is called only for its checks; it throws on names with ':' or on paths
                // that escape the root.
                var relative = Path.GetRelativePath(root, candidate.FullName); Resolve(root, relative);
                if ((candidate.Attributes & FileAttributes.Directory) != 0)
                {
                    // Items found directly in the root have depth 0, so nesting deeper than 64
                    // directory levels throws.
                    if (item.Depth >= MaxDepth) throw new InvalidDataException(ModText.T("The save exceeds the backup directory depth limit."));
                    directories.Add(relative); queue.Push((candidate.FullName, item.Depth + 1));
                }
                else
                {
                    var observed = Observe(root, new FileInfo(candidate.FullName));
                    // The total is tested by subtraction to avoid overflow. For example, a 2 GiB
                    // limit with 1.9 GiB already counted leaves about 0.1 GiB, so a 200 MiB file
                    // throws.
                    if (files.Count >= limits.Files || observed.Length > limits.FileBytes || observed.Length > limits.TotalBytes - total)
                        throw new InvalidDataException(ModText.T("The save exceeds the backup file-count/size limits."));
                    total += observed.Length; files.Add(observed);
                }
            }
        }
        return new(directories.OrderBy(p => p, StringComparer.Ordinal).ToArray(), files.OrderBy(p => p.Path, StringComparer.Ordinal).ToArray());
    }

    private static Observed Observe(string root, FileInfo file)
    {
        // Refresh discards cached metadata, so the comparison in Ensure sees the file's state at
        // that moment.
        file.Refresh();
        if ((file.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new InvalidDataException(ModText.T("Unsafe source file: ") + file.FullName);
        return new(Path.GetRelativePath(root, file.FullName), file.Length, file.LastWriteTimeUtc.Ticks, file.Attributes);
    }
    private static bool Same(Inventory a, Inventory b) => a.Directories.SequenceEqual(b.Directories, StringComparer.Ordinal) && a.Files.SequenceEqual(b.Files);
    private static FileStream OpenRead(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    private static string Hash(Stream stream) { using var sha = SHA256.Create(); return Convert.ToHexString(sha.ComputeHash(stream)); }
    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    /// <summary>
    /// The separator is appended so that "C:\Save2" does not count as inside "C:\Save".
    /// </summary>
    private static bool Within(string path, string root) => path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    private static string Resolve(string root, string relative)
    {
        // Rejects empty, overlong, rooted, colon-bearing, or dot/empty-segment paths before any
        // combine happens.
        if (string.IsNullOrWhiteSpace(relative) || relative.Length > 1024 || Path.IsPathRooted(relative) || relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(p => p is "" or "." or "..") || relative.Contains(':'))
            throw new InvalidDataException(ModText.T("Unsafe relative backup path."));
        var result = Path.GetFullPath(Path.Combine(root, relative));
        // Also rejects a path that resolves to the root itself, since every entry must name
        // something beneath it.
        if (!Within(result, root) || result.Equals(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(ModText.T("Backup path escaped its root."));
        return result;
    }
    private static void SafeAncestors(string path)
    {
        // Walks from the full path up to the drive root. Components that do not exist yet are
        // skipped, so planned destinations pass the check.
        for (string? cursor = Path.GetFullPath(path); !string.IsNullOrEmpty(cursor); cursor = Path.GetDirectoryName(cursor))
        {
            try { if ((File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException(ModText.T("Reparse-point paths are not safe for save backups: ") + cursor); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Every value must be at least 1, or Ensure throws.
    /// </summary>
    internal sealed record Limits(int Files = MaxFiles, long FileBytes = MaxFileBytes, long TotalBytes = MaxTotalBytes, int Entries = MaxEntries);
    /// <summary>
    /// Callbacks invoked after the scan, after each file copy, and before the final source checks.
    /// </summary>
    internal sealed record Hooks(Action? AfterInventory = null, Action<string>? AfterCopy = null, Action? BeforePublish = null);
    private sealed record FileEntry(string Path, long Length, string Sha256);
    private sealed record Manifest(int Format, string Source, Guid Build, string[] Directories, FileEntry[] Files);
    private sealed record Observed(string Path, long Length, long Written, FileAttributes Attributes);
    private sealed record Inventory(string[] Directories, Observed[] Files);
}
