/*
 * Decides whether the data folder can be treated as plain, unencrypted financial records, and
 * keeps a per-scope cache of the markerless signature. Candidate names come from the data root,
 * the gateway-owned list, and each text subtree plus the captured-PDF folder, filtered by name
 * rules that drop journal files. MarkerSafetyTree walks a subtree only after every folder on its
 * path probes as a real directory. RefuseUnsafePlaintextWrite and ProveFolderStateForRawWrite move
 * the instance to EncMode.Error when a completed check finds the folder not plain.
 * RefuseUnsafeJournalsBeforeNewKey checks pending journals before a key is made, and the signature
 * memo is reused only while its owner, folder and read generation still match.
 */
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
        public Action? MarkerlessSignatureComputing { get; set; }

        /// <summary>Starts a current-thread scope in which the markerless signature
        /// of this instance may be reused.</summary>
        public IDisposable BeginRequestSignatureScope()
        {
                // The memo already in place is handed to the returned scope, and the new memo is
                // bound to this instance, so a scope opened by another DataService does not feed
                // this one.
                var previous = RequestSignatureMemo.Value;
                RequestSignatureMemo.Value = new MarkerlessSignatureMemo(this);
                return new SignatureScope(previous);
        }

        /// <summary>Observes the encryption state without saving a receipt or
        /// creating a new key.</summary>
        private void ObserveEncryptionState()
        {
                EnsureEncryptionInit(resumeMigration: false);
        }
        // Request-scope signature memo helpers.
        private MarkerlessSignatureMemo? CurrentSignatureMemo()
        {
                // A memo set up by a different instance gives null here, so callers compute the
                // signature rather than borrow another instance's value.
                var memo = RequestSignatureMemo.Value;
                return memo is not null && ReferenceEquals(memo.Owner, this)
                        ? memo
                        : null;
        }

        /// <summary>Uses the per-scope memo only when it still identifies this
        /// instance, folder, and financial-read generation snapshot.</summary>
        private string RequestMarkerlessSignature()
        {
                var memo = CurrentSignatureMemo();
                if (memo is null) return MarkerlessSignature();
                // Folder and generation are read before taking the gate; if the generation has
                // moved, e.g. from 5 to 6, a memo stored at 5 misses and the signature is
                // recomputed.
                var folder = _dataFolder;
                var generation = Volatile.Read(ref _financialReadGeneration);
                lock (memo.Gate)
                {
                        if (memo.Signature is not null &&
                            memo.Generation == generation &&
                            string.Equals(memo.Folder, folder, StringComparison.Ordinal))
                                return memo.Signature;
                }
                // This method does not store the recomputed value; storing happens only through
                // RememberRequestSignature.
                return MarkerlessSignature();
        }

        /// <summary>Stores a signature together with the folder and read generation
        /// it describes.</summary>
        private void RememberRequestSignature(
                string? signature,
                string folder,
                long generation)
        {
                // A null signature or a missing memo leaves any stored value untouched.
                if (signature is null) return;
                if (CurrentSignatureMemo() is not { } memo) return;
                // All three fields are written under the same gate the reader uses, so a reader
                // never pairs a signature with another folder or generation.
                lock (memo.Gate)
                {
                        memo.Signature = signature;
                        memo.Folder = folder;
                        memo.Generation = generation;
                }
        }
        public Action<bool>? MarkerSafetyScanStarting { get; set; }

        /// <summary>The linked financial record that blocks the encryption change,
        /// or <c>null</c> when none was found.</summary>
        public string? EncryptionBlockedLinkedRecord
        {
                // The getter refreshes the encryption state first, without resuming migration,
                // before returning the recorded link.
                get { ObserveEncryptionState(); return _markerSafetyLinkedRecord; }
        }
        private static bool IsMarkerSafetyTextName(string name)
        {
                // Backslashes are normalized so both separator styles follow one rule set. A name
                // without a slash is a root file: 'notes.md' or 'a.csv' passes, while 'a.txt'
                // passes only if it is the invoice store or a gateway-owned name.
                var relative = name.Replace('\\', '/');
                if (!relative.Contains('/'))
                        return relative.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ||
                                relative.EndsWith(".md", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(relative, InvoiceStoreFileName,
                                        StringComparison.OrdinalIgnoreCase) ||
                                GatewayOwnedNamedFiles.Contains(relative, StringComparer.OrdinalIgnoreCase);
                // && binds tighter than ||, so a path passes if it is under a text subtree and not
                // clutter, or under the captured-PDF folder with the sidecar suffix and not
                // clutter; a file in that folder without the suffix fails.
                return MarkerSafetyTextSubtrees.Any(tree => relative.StartsWith(
                    tree + "/", StringComparison.OrdinalIgnoreCase)) &&
                    !IsGatewaySubtreeClutter(relative) ||
                    relative.StartsWith(CapturedPdfFolder + "/",
                        StringComparison.OrdinalIgnoreCase) &&
                    relative.EndsWith(CapturedPdfSidecarSuffix,
                        StringComparison.OrdinalIgnoreCase) &&
                    !IsGatewaySubtreeClutter(relative);
        }
        /// <summary>
        /// The staging test is grouped by &amp;&amp;, so '_staging/x.committed' is a journal while
        /// '_staging/x.tmp' is not; root names have no slash and can only match the three named
        /// files.
        /// </summary>
        private static bool IsMarkerSafetyJournal(string name) =>
                string.Equals(name, FinancialIntentFile, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, BusinessCorrectionPendingFile, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, AccountSourceRestoreIncompleteMarkerFile,
                                StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("_staging/", StringComparison.OrdinalIgnoreCase) &&
                                name.EndsWith(".committed", StringComparison.OrdinalIgnoreCase);
        private IEnumerable<string> MarkerSafetyCandidates(bool allowUnreadable)
        {
                // A missing data folder yields no candidates rather than throwing.
                if (!Directory.Exists(_dataFolder)) yield break;
                foreach (var entry in Directory.EnumerateFileSystemEntries(_dataFolder))
                {
                        var name = Path.GetFileName(entry);
                        if (IsMarkerSafetyTextName(name) && !IsMarkerSafetyJournal(name))
                                yield return name;
                }
                // Gateway-owned names are yielded whether or not they exist, and one present at
                // the root is also yielded by the loop above, so the sequence can repeat a name.
                foreach (var name in GatewayOwnedNamedFiles)
                        if (!IsMarkerSafetyJournal(name))
                                yield return name;
                // Subtree paths carry a slash, so they are judged by the subtree branch of the
                // name rule; for the captured-PDF folder that keeps only sidecar files.
                foreach (var tree in MarkerSafetyTextSubtrees.Append(CapturedPdfFolder))
                        foreach (var relative in MarkerSafetyTree(tree, allowUnreadable))
                                if (IsMarkerSafetyTextName(relative) &&
                                    !IsMarkerSafetyJournal(relative))
                                        yield return relative;
        }
        private IEnumerable<string> MarkerSafetyTree(
                string tree,
                bool allowUnreadable)
        {
                // As an iterator, none of the probing or throwing below runs until the caller
                // enumerates.
                var dataRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_dataFolder));
                var path = dataRoot;
                // Each folder from the root to the subtree is probed in turn, e.g. 'a/b' checks
                // root/a then root/a/b, so a link or obstruction at any level is seen before
                // descending.
                foreach (var segment in tree.Split('/'))
                {
                        path = Path.Combine(path, segment);
                        var parentKind = PathProbe.Probe(path);
                        // An absent folder, link or reparse point at any level ends the walk with
                        // no entries.
                        if (parentKind == PathKind.Absent) yield break;
                        if (parentKind is PathKind.Symbolic or PathKind.Reparse)
                                yield break;
                        if (parentKind != PathKind.Directory)
                        {
                                // Only when the caller allows unreadable state may a plain file
                                // sitting where the folder should be end the walk quietly;
                                // otherwise a file throws InvalidOperationException and any other
                                // kind an IOException.
                                if (allowUnreadable && parentKind == PathKind.File &&
                                        IsPlainMarkerSafetyFolderObstruction(path))
                                        yield break;
                                if (parentKind == PathKind.File)
                                        throw new InvalidOperationException(
                                                "BrimeMex cannot prove that '" +
                                                Path.GetRelativePath(dataRoot, path) +
                                                "' is a financial-record folder because a file occupies that path. Nothing from this write was replaced. Keep the file unchanged and resolve the folder obstruction before trying again.");
                                throw new IOException(
                                        "BrimeMex cannot safely inspect a financial-record folder. Keep the data folder unchanged.");
                        }
                }
                // Depth-first walk with an explicit stack; only entries probing as Directory are
                // descended into, so links inside the tree are yielded as entries rather than
                // followed.
                var pending = new Stack<string>();
                pending.Push(path);
                while (pending.TryPop(out var directory))
                        // Unauthorized directories, races, I/O, and invalid paths are
                        // unknown state, not authority to ignore possible plaintext.
                        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
                        {
                                var relative = Path.GetRelativePath(dataRoot, entry)
                                        .Replace('\\', '/');
                                var entryKind = PathProbe.Probe(entry);
                                // An entry that vanished between listing and probing is skipped;
                                // files and links alike are returned as root-relative slash paths.
                                if (entryKind == PathKind.Directory) pending.Push(entry);
                                else if (entryKind != PathKind.Absent)
                                        yield return relative;
                        }
        }

        private static bool IsPlainMarkerSafetyFolderObstruction(string path)
        {
                // The result is true only when the first byte read is not 1 and the path still
                // probes as a file after the read; the share flags let others keep writing or
                // deleting meanwhile.
                if (PathProbe.Probe(path) != PathKind.File) return false;
                using var stream = File.Open(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                return stream.ReadByte() != 1 &&
                        PathProbe.Probe(path) == PathKind.File;
        }

        /// <summary>Replaces framework path/link failures with one actionable local
        /// inspection refusal. Parent symlinks or reparse points fail outright.</summary>
        private void ProveMarkerSafetyParents(string relative)
        {
                // The target is resolved against the root and must start with the root plus a
                // separator, compared ignoring case, so '../x' or the root itself fails.
                var dataRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_dataFolder));
                var fullPath = Path.GetFullPath(Path.Combine(dataRoot, relative));
                if (!fullPath.StartsWith(
                        dataRoot + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                        throw new IOException(
                                "A financial-record path is outside the data folder.");
                var directory = Path.GetDirectoryName(fullPath)!;
                var current = dataRoot;
                // Every folder from the root down to the file's parent must probe as Directory; a
                // direct child of the root gives '.' from GetRelativePath, which is skipped, so
                // nothing is probed for it.
                foreach (var segment in Path.GetRelativePath(dataRoot, directory)
                        .Split(Path.DirectorySeparatorChar))
                {
                        if (segment == ".") continue;
                        current = Path.Combine(current, segment);
                        if (PathProbe.Probe(current) != PathKind.Directory)
                                throw new IOException(
                                        "A financial-record folder changed or cannot be inspected. Keep the data folder unchanged.");
                }
        }

        private void RefuseUnsafePlaintextWrite()
        {
                // Only Off mode is checked; a failed plain proof switches the instance to Error
                // before throwing, and that change is kept after the throw.
                if (_encMode == EncMode.Off && !MarkerSafetyStoresArePlain(false))
                {
                        _encMode = EncMode.Error;
                        // A linked record noted during the check gets the more specific link
                        // message.
                        if (_markerSafetyLinkedRecord is { } linkedRecord)
                                throw LinkedFinancialRecordRefusal(linkedRecord);
                        throw new InvalidOperationException(
                                "BrimeMex cannot prove that these financial records are unencrypted. Nothing from this save was written. Keep the data folder unchanged and restore its matching encryption information or an openable backup.");
                }
        }

        /// <summary>Inspects the exact posture needed before an unsynchronized
        /// raw export or Git push. Unknown filesystem state is never Plain.</summary>
        public RawWriteFolderState ProveFolderStateForRawWrite()
        {
                // The lease is held until the method returns, covering the init, the reprove and
                // the scan.
                using var _ = AcquireDataWriteLease();
                EnsureEncryptionInit();
                // ReproveMarkerlessOffByContent may move the mode away from Off, which is why the
                // mode is tested again next.
                if (_encMode == EncMode.Off)
                        ReproveMarkerlessOffByContent();
                // Any mode other than Off, Error included, is answered from the marker: Encrypted
                // only when it reads as enabled.
                if (_encMode != EncMode.Off)
                        return ReadEncMarker() is { Enabled: true }
                                ? RawWriteFolderState.Encrypted
                                : RawWriteFolderState.Unencrypted;
                // An inspection that cannot run gives NotProvenPlain but leaves the mode as it is;
                // only a completed check that finds the folder not plain sets Error below.
                try
                {
                        if (MarkerSafetyStoresArePlain(false))
                                return RawWriteFolderState.Plain;
                }
                catch (MarkerSafetyInspectionUnavailableException)
                {
                        return RawWriteFolderState.NotProvenPlain;
                }
                catch (InvalidOperationException)
                {
                        return RawWriteFolderState.NotProvenPlain;
                }
                _encMode = EncMode.Error;
                return RawWriteFolderState.NotProvenPlain;
        }

        /// <summary>
        /// This only builds the exception; callers throw it.
        /// </summary>
        private static InvalidOperationException LinkedFinancialRecordRefusal(
                string relative) =>
                new(
                        "The financial record '" + relative +
                        "' is a link. Remove the link and keep its original target unchanged, then try again. Nothing from this save was replaced.");

        /// <summary>Refuses to create a new key while a pending business correction
        /// or its receipt cannot be verified.</summary>
        private void RefuseUnsafeJournalsBeforeNewKey()
        {
                // Import journals are checked first and outside the try, so their exceptions are
                // not rewrapped by the catch below.
                RefuseUnsafeCommittedImportJournalsBeforeNewKey();
                try
                {
                        var raw = ReadPlainNewKeyMember(BusinessCorrectionPendingFile);
                        // No pending correction means nothing to verify.
                        if (raw is null) return;
                        var intent = ParseBusinessCorrectionIntent(raw);
                        // A missing business record hashes as empty text. It must match either the
                        // before or the after hash, so a correction is accepted whether or not it
                        // has already reached the record.
                        var currentRecord = BusinessCorrectionHash(
                                ReadPlainNewKeyMember(BusinessRecordFile(intent.Kind)) ?? "");
                        if (currentRecord != intent.BeforeHash && currentRecord != intent.AfterHash)
                                throw new InvalidDataException("The business record disagrees with its pending correction.");
                        // An absent receipt is allowed; a present one must pass validation and
                        // serialize, through the same JSON context, to exactly the text of the
                        // receipt held by the intent.
                        var receipt = ReadPlainNewKeyMember(BusinessCorrectionReceiptFile(
                                intent.Receipt.RequestId));
                        if (receipt is not null)
                        {
                                var actual = JsonSerializer.Deserialize<BusinessCorrectionReceipt>(
                                        receipt, BusinessCorrectionJsonContext.Default.BusinessCorrectionReceipt);
                                ValidateBusinessCorrectionReceipt(actual);
                                if (JsonSerializer.Serialize(
                                        actual,
                                        BusinessCorrectionJsonContext.Default.BusinessCorrectionReceipt) !=
                                        JsonSerializer.Serialize(
                                                intent.Receipt,
                                                BusinessCorrectionJsonContext.Default.BusinessCorrectionReceipt))
                                        throw new InvalidDataException("The correction history disagrees with the pending change.");
                        }
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or
                        UnauthorizedAccessException or JsonException or System.Security.SecurityException or
                        ArgumentException or NotSupportedException)
                {
                        // The listed I/O, parse and argument failures become one
                        // InvalidOperationException with the cause kept as inner exception; other
                        // exception types pass through unchanged.
                        throw new InvalidOperationException(
                                "BrimeMex cannot verify the pending business correction before creating a new encryption key. Nothing from this enable was written. Keep the data folder and pending correction unchanged and restore their matching encryption information or an openable backup.",
                                ex);
                }
        }
}
