/*
 * Keeps an isolated Explore folder next to the home data folder, and provides the low-level
 * helpers that read and write data files under `_dataFolder`. Starting, stopping and syncing
 * Explore all run under `_exploreTransitionGate`. Before they create, fill, switch to or delete
 * the folder, they re-check that it is still physically apart from home, following links, and that
 * its owner marker names this home folder. `SetExploreFolderActive` drains pins and then, under
 * `_writeGate`, flips the active flag, bumps the generation counter and clears the encryption
 * state and caches, so the next operation reads the newly active folder. The data-file helpers
 * work through a data-write lease, staged financial saves and optional encryption, and receipt
 * uploads are checked for size, name and content signature.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

public partial class DataService
{
    // The folder the app usually works in, even while Explore is looking at an isolated one.
    public string HomeDataFolder => _homeDataFolder;
    public string ExploreDataFolder => _exploreDataFolder;
    public bool IsExploreFolderActive => _exploreFolderActive;
    /// <summary>
    /// An empty path means there is no isolated location. `ResolveExploreDataFolder` returns "" for
    /// exactly that case.
    /// </summary>
    public bool ExploreIsolationAvailable => _exploreDataFolder.Length > 0;

    /// <summary>Advances exactly once for every real switch of the Home/Explore active folder.
    /// Redundant assignment or applying the same leader value is not a folder event.</summary>
    public long ActiveFolderGeneration => Interlocked.Read(ref _activeFolderGeneration);

    /// <summary>
    /// True only when the owner marker matches this home folder and both the demo household file
    /// and the ready marker are present. The ready marker is written only after a successful load,
    /// so a half-built folder fails this check. Any I/O error counts as false.
    /// </summary>
    public bool ExploreFolderHoldsMarkedDemo()
    {
        if (!ExploreIsolationAvailable) return false;
        try
        {
            return ExploreFolderIsOwned()
                && File.Exists(Path.Combine(_exploreDataFolder, "demo-household.txt"))
                && File.Exists(Path.Combine(_exploreDataFolder, ExploreReadyFileName));
        }
        catch { return false; }
    }

    public bool ExploreFolderExists()
    {
        // The cached absence short-circuits the disk probe. This probe sets it, and it is cleared
        // on activation, on folder creation, and by `SyncExploreFolder` when Explore is allowed.
        if (!ExploreIsolationAvailable || _exploreFolderKnownAbsent) return false;
        try
        {
            bool exists = Directory.Exists(_exploreDataFolder);
            if (!exists) _exploreFolderKnownAbsent = true;
            return exists;
        }
        catch { return false; }
    }

    /// <summary>Whether BrimeMex is allowed to write into or remove the Explore folder.</summary>
    public bool ExploreFolderUsable
    {
        get
        {
            if (!ExploreIsolationAvailable) return false;
            try
            {
                // A missing folder is usable because Start creates it fresh.
                if (!Directory.Exists(_exploreDataFolder)) return true;
                // A link is a shortcut to elsewhere, so it can't be proof that BrimeMex made the folder.
                if ((File.GetAttributes(_exploreDataFolder) & FileAttributes.ReparsePoint) != 0) return false;
                // An existing folder may be adopted or removed only if it carries a matching owner
                // marker or is completely empty. Anything else could be someone's files.
                return ExploreFolderIsOwned() || !Directory.EnumerateFileSystemEntries(_exploreDataFolder).Any();
            }
            catch { return false; }
        }
    }

    // BrimeMex adopts only a folder that names this household root. A process crash may leave the intentionally
    // stopped Explore copy behind; Explore must not recursively treat that foreseeable residue as a user's folder.
    private bool ExploreFolderIsOwned()
    {
        try
        {
            // The first line starting with "home=" decides the result. For example, a marker line
            // "home=/srv/money/" matches a home of "/srv/money" once both are normalized. Matching
            // is case-insensitive on Windows and macOS.
            var marker = Path.Combine(_exploreDataFolder, ExploreOwnerFileName);
            if (!File.Exists(marker)) return false;
            foreach (var line in File.ReadLines(marker))
            {
                var value = line.Trim();
                if (value.StartsWith("home=", StringComparison.Ordinal))
                    return string.Equals(NormalizeFolderForCompare(value[5..]), NormalizeFolderForCompare(_homeDataFolder),
                        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            }
            // A marker with no home= line does not prove ownership.
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Makes relative forms and trailing separators irrelevant to comparison. Start writes the
    /// marker's home= value with this same normalization.
    /// </summary>
    private static string NormalizeFolderForCompare(string folder) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

    /// <summary>Makes the isolated folder match the Explore leader's desired state and generation.</summary>
    public void SyncExploreFolder(bool exploreAllowed, bool discardWhenNotExploring)
    {
        // Sharing this gate with Start and Stop keeps a sync from interleaving with building or
        // discarding the folder.
        lock (_exploreTransitionGate)
        {
            // Explore stays, or becomes, active only when it is allowed and the folder holds a
            // complete marked demo. When it is not yet active, the location must also still be
            // apart from home. If Explore is already active, the location check is left to
            // `SetExploreFolderActive`, which checks it on every activation.
            bool locationSafe = exploreAllowed && ExploreFolderHoldsMarkedDemo() &&
                (_exploreFolderActive || ExploreLocationStillSafe());
            if (locationSafe != _exploreFolderActive) SetExploreFolderActive(locationSafe);
            if (!locationSafe && discardWhenNotExploring)
            {
                // Clearing the cache forces a real probe, so a leftover folder that appeared since
                // the last negative check is found and removed.
                if (exploreAllowed) _exploreFolderKnownAbsent = false;
                // `locationSafe` is false here, so Explore has just been deactivated and
                // `DiscardExploreFolder` will not refuse for being active.
                if (ExploreFolderExists()) DiscardExploreFolder();
            }
        }
    }

    // Leaving Explore drains local calendar/share lease pins before the folder can be discarded.
    public bool StopExploreInIsolatedFolder()
    {
        lock (_exploreTransitionGate)
        {
            // Returns false without touching the folder when Explore is not active.
            if (!_exploreFolderActive) return false;
            // Deactivation has to come first, because `DiscardExploreFolder` refuses to remove the
            // active folder. The return value says whether the folder is gone.
            SetExploreFolderActive(false);
            return DiscardExploreFolder();
        }
    }

    /// <summary>
    /// Points this service at the Home or Explore folder.
    /// </summary>
    public void SetExploreFolderActive(bool active)
    {
        // These activation checks run before the no-op check, so re-activating an already active
        // folder still throws if its location has since become unsafe.
        if (active && !ExploreIsolationAvailable)
        {
            throw new InvalidOperationException("Explore needs its own folder, and none could be placed apart from the data folder.");
        }

        if (active && !ExploreLocationStillSafe())
        {
            throw new InvalidOperationException("The Explore folder now resolves into, or around, the data folder, so Explore won't use it.");
        }
        if (_exploreFolderActive == active) return;

        // The flag is tested again under `_writeGate` because another caller may have switched
        // folders while the pins were draining.
        DrainPinsThen(() =>
        {
            lock (_writeGate)
            {
                if (_exploreFolderActive == active) return;
                _exploreFolderActive = active;
                if (active) _exploreFolderKnownAbsent = false;
                // The generation advances only on a real change, which gives observers a cheap way
                // to detect folder switches.
                Interlocked.Increment(ref _activeFolderGeneration);
                // The folder being switched to may have a different encryption marker and key, and
                // the cached ledgers and SQLite read snapshots describe the old folder. All of it
                // is cleared together.
                ResetEncryptionStateForFolderSwitch();
                InvalidateLedgerCaches();
                InvalidateBusinessSqliteReadSnapshotCache();
                InvalidatePersonalSqliteReadSnapshotCache();
            }
        });
        _log?.LogInformation("Active data folder switched to the {Folder} folder", active ? "Explore" : "home");
    }

    /// <summary>
    /// Sets up a fresh isolated folder, loads the example household into it and switches to it. If the example
    /// household can't be fully set up, the isolated folder is left and discarded again.
    /// </summary>
    public DemoLoadResult StartExploreInIsolatedFolder(
        string? householdId = null, DateTime? asOf = null)
    {
        // Holds the gate for the whole build, so nothing can switch or discard the folder halfway
        // through.
        lock (_exploreTransitionGate)
        {
            if (!ExploreIsolationAvailable)
            {
                return new DemoLoadResult { Success = false,
                    Message = "Exploring needs a folder of its own, and none could be set up beside your data folder." };
            }
            if (_exploreFolderActive)
            {
                return new DemoLoadResult { Success = false, Message = "Already exploring example data." };
            }
            // Refuses before anything is deleted when foreign content sits at the Explore path.
            if (!ExploreFolderUsable)
            {
                return new DemoLoadResult { Success = false,
                    Message = "Something that BrimeMex didn't create is already at " + _exploreDataFolder +
                        ", so Explore won't use or remove it. Move it elsewhere to explore." };
            }

            // Find the source before destructively removing a previous visitor's copy.
            if (FindDemoSourceFolder(householdId) is null)
            {
                return new DemoLoadResult { Success = false, Message = "Could not locate the example data." };
            }
            // A link can move Explore between discovery and mutation. Re-check immediately before deleting/copying.
            if (!ExploreLocationStillSafe())
            {
                return new DemoLoadResult { Success = false,
                    Message = "The Explore folder now resolves into, or around, your data folder, so Explore won't use it." };
            }
            // A previous visitor's copy is a leftover to replace, not the folder the app normally works in.
            DiscardExploreFolder();
            // The owner marker is written right after creation, so every later ownership check
            // (usability, the marked-demo check, discard) accepts this folder.
            Directory.CreateDirectory(_exploreDataFolder);
            File.WriteAllText(Path.Combine(_exploreDataFolder, ExploreOwnerFileName),
                "BrimeMex Money Explore sandbox. Safe to delete while BrimeMex is closed.\n" +
                "home=" + NormalizeFolderForCompare(_homeDataFolder) + "\n");
            // Prevents a stale absence cache from hiding the folder just created.
            _exploreFolderKnownAbsent = false;

            // The switch happens before the load, so the active folder is the Explore one while
            // the demo household is loaded.
            SetExploreFolderActive(true);
            // The flag is reset in the finally block, so it never outlives the load, even when the
            // load throws.
            BuildingExploreOnThisThread = true;
            DemoLoadResult result;
            try
            {
                result = LoadDemoIntoDataFolder(householdId, asOf);
                // The ready marker is written only for a successful load that produced the
                // household file. It completes the three files that `ExploreFolderHoldsMarkedDemo`
                // requires.
                if (result.Success && File.Exists(Path.Combine(_exploreDataFolder, "demo-household.txt")))
                {
                    File.WriteAllText(Path.Combine(_exploreDataFolder, ExploreReadyFileName),
                        DateTime.UtcNow.ToString("O") + "\n");
                }
            }
            catch (Exception error)
            {
                // The exception detail goes only to the log. The caller gets a generic failure.
                _log?.LogWarning(error, "Explore demo load failed");
                result = new DemoLoadResult { Success = false, Message = "The example household couldn't be set up." };
            }
            finally
            {
                BuildingExploreOnThisThread = false;
            }
            // A reported success whose folder still fails the marked-demo check is treated as a
            // failure too. The service returns to home and the partial folder is removed.
            if (!result.Success || !ExploreFolderHoldsMarkedDemo())
            {
                // Deactivates before discarding, since `DiscardExploreFolder` refuses while the
                // folder is active.
                SetExploreFolderActive(false);
                DiscardExploreFolder();
                if (result.Success)
                {
                    // Turns success into failure, so a caller never sees success while the home
                    // folder is active.
                    result = new DemoLoadResult { Success = false, Message = "The example household couldn't be set up." };
                }
            }
            return result;
        }
    }

    /// <summary>Removes the isolated Explore folder outright. Stays put while it's the active folder.</summary>
    public bool DiscardExploreFolder()
    {
        // Returns true when the folder is gone, including when it was already absent. Returns
        // false when the removal was refused or failed.
        if (!ExploreIsolationAvailable) return false;
        if (_exploreFolderActive) return false;
        try
        {
            if (!Directory.Exists(_exploreDataFolder))
            {
                _exploreFolderKnownAbsent = true;
                return true;
            }
            // Each refusal guards the recursive delete below. It is refused when the location
            // overlaps home, when the folder itself is a link, or when its owner marker does not
            // name this home folder.
            if (!ExploreLocationStillSafe()) return false;
            if ((File.GetAttributes(_exploreDataFolder) & FileAttributes.ReparsePoint) != 0) return false;
            if (!ExploreFolderIsOwned()) return false;

            // The lease is held until the method returns. The location and ownership checks are
            // repeated after acquiring it, because the folder may have changed while waiting.
            using var lease = AcquireFolderMutex("DataWrite", null, "Another BrimeMex Money window is still using the example household. Try again in a moment.", _exploreDataFolder, null);
            if (!ExploreLocationStillSafe() || !ExploreFolderIsOwned()) return false;
            var ready = Path.Combine(_exploreDataFolder, ExploreReadyFileName);
            // The ready marker is deleted first, so if the recursive delete stops partway, what
            // remains no longer passes `ExploreFolderHoldsMarkedDemo`.
            if (File.Exists(ready)) File.Delete(ready);
            Directory.Delete(_exploreDataFolder, recursive: true);
            _exploreFolderKnownAbsent = true;
            return true;
        }
        catch (Exception error)
        {
            // On failure the absence cache is left as it was, and false is returned.
            _log?.LogWarning(error, "Could not remove the Explore folder");
            return false;
        }
    }

    private void ResetEncryptionStateForFolderSwitch()
    {
        // Heavy I/O such as migration and recovery must not run inside _encGate. Merely clear the cached key and
        // marker state; the next operation rereads the new folder's marker and prompts if needed.
        lock (_encGate)
        {
            // Zeroes the key bytes before dropping the reference, so the previous folder's key
            // does not stay readable in the array.
            if (_dek is not null) CryptographicOperations.ZeroMemory(_dek);
            _dek = null;
            _encMode = EncMode.Off;
            _encMarkerFingerprint = "";
            _encMigrationPending = false;
            _encInitialized = false;
        }
    }

    /// <summary>
    /// Where Explore keeps its own copy, next to the data folder by default, or in the folder given by
    /// <paramref name="overrideFolder"/> when one is. Returns
    /// <c>""</c> when the data folder has no usable parent and nothing is overridden.
    /// </summary>
    public static string ResolveExploreDataFolder(string homeDataFolder, string? overrideFolder)
    {
        try
        {
            // For example, a home of "/srv/money/" becomes "/srv/money", giving parent "/srv" and
            // name "money". The default is then "/srv/money" plus `ExploreFolderSuffix` inside
            // "/srv".
            var home = Path.TrimEndingDirectorySeparator(Path.GetFullPath(homeDataFolder));
            string folder;
            if (!string.IsNullOrWhiteSpace(overrideFolder))
            {
                folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(overrideFolder));
            }
            else
            {
                var parent = Path.GetDirectoryName(home);
                var name = Path.GetFileName(home);
                // A root folder such as "/" has no parent or name, so there is nowhere beside it
                // to put a copy.
                if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(name)) return "";
                folder = Path.Combine(parent, name + ExploreFolderSuffix);
            }
            // Any overlap with home, including one reached through links, makes isolation
            // unavailable. An exception does the same.
            return LocationsOverlap(folder, home) ? "" : folder;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Re-checked right before Explore actually uses the folder, not just when it was chosen: a symlink can start
    /// pointing somewhere else between the two, and the whole of the Explore folder is deleted whenever it's
    /// discarded.
    /// </summary>
    private bool ExploreLocationStillSafe() =>
        ExploreIsolationAvailable && !LocationsOverlap(_exploreDataFolder, _homeDataFolder);

    private static bool LocationsOverlap(string a, string b)
    {
        // The textual check runs first. After that, if either path cannot be resolved to a
        // physical location, it counts as overlapping, so doubt always means unsafe.
        if (PathsOverlap(a, b)) return true;
        var physicalA = ResolveThroughLinks(a);
        var physicalB = ResolveThroughLinks(b);
        return physicalA is null || physicalB is null || PathsOverlap(physicalA, physicalB);
    }

    internal static string? ResolveThroughLinks(string path, int depth = 0)
    {
        // Each recursive link resolution adds one to the depth. More than 32 levels, such as a
        // link cycle, gives null, and `LocationsOverlap` treats null as overlap.
        if (depth > 32) return null; // a cycle never satisfies the safety pre-check
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root)) return null;
        // Walks the path one component at a time from its root. For example, in "/a/b/c" where
        // "/a/b" links to "/x", the result is "/x/c".
        var parts = full[root.Length..].Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        var rebuilt = root;
        for (int index = 0; index < parts.Length; index++)
        {
            var candidate = Path.Combine(rebuilt, parts[index]);
            FileSystemInfo info = new DirectoryInfo(candidate);
            // Each component is tried as a directory and then as a file. A dangling link reports
            // that it does not exist but still has a `LinkTarget`, so it goes on to resolution
            // instead of counting as missing.
            if (!info.Exists)
            {
                info = new FileInfo(candidate);
                if (!info.Exists && info.LinkTarget is null)
                    return Path.Combine(new[] { rebuilt }.Concat(parts[index..]).ToArray());
            }
            if (info.LinkTarget is not null || (info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                // A symlink can target a file or a nested directory.
                var target = info.ResolveLinkTarget(returnFinalTarget: true);
                // A link whose target cannot be determined makes the whole path unresolvable.
                if (target is null) return null;
                var resolvedTarget = ResolveThroughLinks(target.FullName, depth + 1);
                if (resolvedTarget is null) return null;
                candidate = resolvedTarget;
            }
            rebuilt = candidate;
        }
        return rebuilt;
    }

    // Unrelated paths that merely share a name prefix must not count as overlapping; this only guards
    // against one folder actually sitting inside the other (either direction).
    private static bool PathsOverlap(string a, string b)
    {
        // The separator appended to each path means "/data" and "/data-explore" do not overlap.
        // "/data/sub" inside "/data" does, and so do equal paths.
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var fa = Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)) + Path.DirectorySeparatorChar;
        var fb = Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)) + Path.DirectorySeparatorChar;
        return fa.StartsWith(fb, comparison) || fb.StartsWith(fa, comparison);
    }

    private string DataPath(string fileName) => Path.Combine(_dataFolder, fileName);

    /// <summary>
    /// Runs under the lease and first recovers any interrupted financial write.
    /// </summary>
    public bool DataFileExists(string fileName)
    {
        using var lease = AcquireDataWriteLease();
        RecoverFinancialWrite();
        // During a financial save, a file missing from disk is recorded in `_financialBefore` as
        // empty, since `TryAdd` keeps only the first value recorded for a name.
        if (_financialBefore is not null && !File.Exists(DataPath(fileName)))
            _financialBefore.TryAdd(fileName, string.Empty);
        // A file staged in the current financial save counts as existing even before it reaches
        // disk.
        return (_financialStage?.ContainsKey(fileName) ?? false) || File.Exists(DataPath(fileName));
    }

    /// <summary>
    /// Called with "delete" and the file name just before `DeleteDataFile` removes an existing
    /// file.
    /// </summary>
    public Action<string, string>? DataFileMutationCheckpoint { get; set; }

    public DateTime DataFileLastWrite(string fileName)
    {
        RecoverFinancialWrite();
        var path = DataPath(fileName);
        // A missing file reports `DateTime.MinValue` instead of throwing.
        return File.Exists(path) ? FileLastWriteTime(path) : DateTime.MinValue;
    }

    private long DataFileStoredLength(string fileName)
    {
        using var lease = AcquireDataWriteLease();
        var path = DataPath(fileName);
        // A missing file reports length zero.
        return File.Exists(path) ? new FileInfo(path).Length : 0L;
    }

    private string DataFileStoredHash(string fileName)
    {
        using var lease = AcquireDataWriteLease();
        var path = DataPath(fileName);
        // Unlike the length, a hash of a missing file throws instead of returning a placeholder.
        if (!File.Exists(path))
            throw new FileNotFoundException("The stored data file is no longer available.", path);
        return DurableFile.ComputeSha256HexShared(path);
    }

    public void InvalidateExpenseReceiptBindingsForReplacement()
    {
        // The caller must already hold the lease. This method does not take one itself.
        if (!OwnsDataWriteLease)
            throw new InvalidOperationException("Receipt identity replacement requires the data-folder lease.");
        File.Delete(DataPath(ExpenseReceiptBindingFile));
    }

    public void DeleteDataFile(string fileName)
    {
        WithDataWriteLock(() =>
        {
            // Deletions cannot be staged, so they are refused while a financial save is collecting
            // staged text.
            if (_financialStage is not null)
                throw new InvalidOperationException("File deletion is not supported inside a financial save.");
            var path = DataPath(fileName);
            // Deleting a file that is not there does nothing, and the checkpoint is not called.
            if (!File.Exists(path)) return;
            RefusePendingBusinessCorrectionBeforeMutation();
            DataFileMutationCheckpoint?.Invoke("delete", fileName);
            File.Delete(path);
            MarkPersonalSqliteShadowDirty(fileName);
        });
    }

    private void PreserveDataFileCopy(string fileName, string copyFileName)
    {
        WithDataWriteLock(() =>
        {
            if (_financialStage is not null)
                throw new InvalidOperationException("A set-aside copy is not supported inside a financial save.");
            // Both names must reach their targets without passing through a link inside the data
            // folder.
            if (!IsLinkFreeDataPath(fileName) || !IsLinkFreeDataPath(copyFileName))
                throw new InvalidOperationException("BrimeMex will not set a file aside through a link in the data folder.");
            var source = DataPath(fileName);
            var copy = DataPath(copyFileName);
            if (!File.Exists(source))
                throw new FileNotFoundException("The file to set aside is no longer available.", source);
            var bytes = DurableFile.ReadAllBytesShared(source);
            if (File.Exists(copy))
            {
                // An identical copy already set aside makes the call succeed without writing. A
                // different one is never overwritten. The source file itself is left in place.
                if (DurableFile.ReadAllBytesShared(copy).AsSpan().SequenceEqual(bytes)) return;
                throw new IOException("A different file is already set aside under that name, so nothing was moved.");
            }
            RefusePendingBusinessCorrectionBeforeMutation();
            WriteRawAtomic(copyFileName, bytes, false);
        });
    }

    public IEnumerable<string> EnumerateDataFiles(string searchPattern)
    {
        // Lists top-level file names only. A missing folder yields an empty sequence.
        if (!Directory.Exists(_dataFolder)) return Array.Empty<string>();
        return Directory.EnumerateFiles(_dataFolder, searchPattern).Select(path => Path.GetFileName(path));
    }

    public IEnumerable<string> EnumerateDataFilesRecursive(string subfolder)
    {
        if (!IsLinkFreeDataPath(subfolder)) return Array.Empty<string>();
        var folder = Path.Combine(_dataFolder, subfolder);
        if (!Directory.Exists(folder)) return Array.Empty<string>();
        // Reparse points are skipped, so the walk never follows links below the subfolder.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            IgnoreInaccessible = false
        };
        var dataRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_dataFolder)) + Path.DirectorySeparatorChar;
        // Keeps only paths under the data root and returns them relative to it with forward
        // slashes, for example "receipts/x/a.pdf".
        return Directory.EnumerateFiles(folder, "*", options)
            .Where(path => Path.GetFullPath(path).StartsWith(dataRoot, StringComparison.OrdinalIgnoreCase))
            .Select(path => Path.GetRelativePath(_dataFolder, path).Replace('\\', '/'));
    }

    private bool IsLinkFreeDataPath(string relativePath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_dataFolder));
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        // Rejects names that escape the data folder, such as "../other", and an empty name that
        // resolves to the root itself.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
        var current = root;
        foreach (var part in Path.GetRelativePath(root, full)
                     .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(current);
            }
            catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
            {
                // Once a component is missing, nothing below it exists to be a link, so the path
                // counts as link-free.
                return true;
            }
            // An existing component that is a link or other reparse point makes the whole path
            // unacceptable.
            if ((attributes & FileAttributes.ReparsePoint) != 0) return false;
        }
        return true;
    }

    /// <summary>
    /// Invoked with the file name before `ReadDataText` takes the lease.
    /// </summary>
    public Action<string>? BeforeDataFileRead { get; set; }

    public string ReadDataText(string fileName)
    {
        BeforeDataFileRead?.Invoke(fileName);
        using var lease = AcquireDataWriteLease();
        var readSignature = EnsureEncryptionInit(true, false, null, true);
        // The generation is captured before recovery. If a financial write changes it, the read
        // signature from before is no longer passed on.
        long readGeneration = Volatile.Read(ref _financialReadGeneration);
        RecoverFinancialWrite();
        // During a financial save, staged text takes priority over what is on disk.
        if (_financialStage is not null && _financialStage.TryGetValue(fileName, out var staged)) return staged;
        if (!File.Exists(DataPath(fileName)) && IsMissingContainedDataFile(fileName))
        {
            // A missing file returns "" only after the locked-read refusal has had its chance to
            // throw. The signature is passed only when the generation is unchanged.
            RefuseLockedEmptyRead(fileName, false,
                readGeneration == Volatile.Read(ref _financialReadGeneration) ? readSignature : null, true);
            _financialBefore?.TryAdd(fileName, string.Empty);
            return string.Empty;
        }
        var stored = ReadContainedDataBytes(fileName);
        // Stored empty content goes through the same refusal check as a missing file.
        if (stored.Length == 0) RefuseLockedEmptyRead(fileName, false);
        RefuseMarkerlessSealedText(fileName, stored);
        // Decrypts when needed and removes at most one leading byte-order mark before recording
        // the text as its pre-save value.
        var text = StripBom(Encoding.UTF8.GetString(MaybeDecrypt(stored, fileName, null)));
        _financialBefore?.TryAdd(fileName, text);
        return text;
    }

    public static string StripBom(string text) =>
        text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;

    public string[] ReadDataLines(string fileName)
    {
        var text = ReadDataText(fileName);
        if (text.Length == 0) return Array.Empty<string>();
        // CRLF and lone CR both become LF. A trailing newline would otherwise leave one empty last
        // element, which is dropped, so "a\r\nb\r\n" gives ["a","b"] while "a\n\n" keeps ["a",""].
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        return lines.Length > 0 && lines[^1].Length == 0 ? lines[..^1] : lines;
    }

    public void WriteDataText(string fileName, string content)
    {
        WithDataWriteLock(() =>
        {
            // These refusals run before anything is staged or written.
            RefuseUnkeyedGatewayWrite();
            RefusePendingBusinessCorrectionBeforeMutation();
            // `PreserveTransactionIdsBeforeWrite` runs only for "transactions.csv", and only when
            // `_transactionFloorInPhoneJournal` is false.
            if (fileName == "transactions.csv" && !_transactionFloorInPhoneJournal)
                PreserveTransactionIdsBeforeWrite(content);
            // Inside a financial save the text is only staged and nothing reaches disk here.
            if (StageFinancialText(fileName, content)) return;
            // Outside a save, the file is replaced atomically, encrypted if needed, and the SQLite
            // shadow is marked dirty.
            WriteRawAtomic(fileName, MaybeEncrypt(Encoding.UTF8.GetBytes(content)), true);
            MarkPersonalSqliteShadowDirty(fileName);
        });
    }

    public void WriteDataLines(string fileName, IEnumerable<string> lines)
    {
        var list = lines.ToList();
        // Joins with the platform newline plus a final newline. An empty list writes "", which
        // `ReadDataLines` reads back as no lines.
        WriteDataText(fileName, list.Count == 0
            ? string.Empty
            : string.Join(Environment.NewLine, list) + Environment.NewLine);
    }

    public void AppendDataText(string fileName, string content)
    {
        WithDataWriteLock(() =>
        {
            RefusePendingBusinessCorrectionBeforeMutation();
            // The read and the write happen inside one `WithDataWriteLock` call, and
            // `WriteDataText` enters it again.
            WriteDataText(fileName, ReadDataText(fileName) + content);
        });
    }

    public byte[] ReadDataBytes(string fileName) => ReadDataBytes(fileName, false);

    private void RefuseLockedEmptyRead(string fileName, bool binary, string? markerlessReadSignature = null,
        bool provenAbsent = false)
    {
        // Text files are checked only when their name is an app-owned markerless text name. Binary
        // reads are always checked.
        if (!binary && !IsAppOwnedMarkerlessTextName(fileName)) return;
        EnsureEncryptionInit(false, false, markerlessReadSignature, provenAbsent);
        // Throws only when encryption is on but no key is loaded, so the empty content cannot be
        // trusted to mean the file is empty.
        if (_encMode == EncMode.Off || _dek is not null) return;
        if (binary) throw new LockedBinaryReadRefusedException(fileName);
        throw new LockedDataReadRefusedException(fileName);
    }

    private void RefuseMarkerlessSealedText(string fileName, byte[] stored)
    {
        // Acts only when no encryption marker is present but the bytes might be an encrypted
        // envelope.
        if (!string.Equals(EncMarkerFingerprint(), MarkerAbsentFingerprint, StringComparison.Ordinal)
            || !AesGcmEnvelope.MayBeEnvelope(stored)) return;
        // When the mode is Off, the markerless Off state is re-proven by content before refusing
        // the read.
        if (_encMode == EncMode.Off) ReproveMarkerlessOffByContent(null, false);
        throw new MarkerlessSealedTextReadException(fileName);
    }

    private static (string FileName, string ContentType) ValidateExpenseReceiptUpload(
        string originalName, byte[] bytes)
    {
        // The size must be between 1 and 15,728,640 bytes, which is 15 × 1024 × 1024.
        if (bytes.Length is <= 0 or > 15_728_640) throw new ArgumentException(
            "Choose a nonempty PDF, PNG or JPEG file up to 15 MiB.");
        // Keeps only the last path segment, treating both kinds of slash as separators. For
        // example, "C:\scans\r.pdf" gives "r.pdf".
        var safeName = (originalName ?? "").Replace('\\','/').Split('/').Last();
        if (!ValidExpenseReceiptName(safeName)) throw new ArgumentException("Choose a file with a shorter, ordinary file name.");
        // The extension chooses the content type. An unknown extension gives "", which fails the
        // signature check below.
        string contentType = Path.GetExtension(safeName).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            _ => ""
        };
        // The leading bytes must match a fixed signature for the type chosen by the extension, so
        // a renamed file of another kind is rejected.
        bool valid = contentType switch
        {
            "application/pdf" => bytes.Length >= 5 && bytes.AsSpan(0, 5).SequenceEqual("%PDF-"u8),
            "image/png" => bytes.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }),
            "image/jpeg" => bytes.Length >= 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255,
            _ => false
        };
        if (!valid) throw new ArgumentException("The file does not match a supported PDF, PNG or JPEG document.");
        return (safeName, contentType);
    }

    /// <summary>
    /// Names must be non-blank, at most 240 characters, and free of control characters and the
    /// listed reserved characters.
    /// </summary>
    private static bool ValidExpenseReceiptName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name.Length <= 240 &&
        !name.Any(c => char.IsControl(c) || "<>:\"|?*\\/".Contains(c));
}
