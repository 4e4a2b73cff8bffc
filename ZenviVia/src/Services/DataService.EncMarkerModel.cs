using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.Core;

namespace ZenviVia.Services {
    public partial class DataService {

        /// <summary>How a planned account source binding relates to what is
        /// already stored: a new "add", a "refresh" of the current binding, or a
        /// "migrate" that replaces an earlier one.</summary>
        private sealed partial record ConnectedDisposition {
            public string Kind {
                get => ent;
                init => ent = value;
            }

            public AccountSourceBindingRecord Planned {
                get => enu;
                init => enu = value;
            }

            public AccountSourceBindingRecord Current {
                get => enw;
                init => enw = value;
            }

            public AccountSourceBindingRecord Replaced {
                get => enx;
                init => enx = value;
            }

            /// <summary>
            /// An add has neither a current nor a replaced binding; only refresh sets Current and
            /// only migrate sets Replaced, so at most one of the two is ever non-null.
            /// </summary>
            public static ConnectedDisposition Add(AccountSourceBindingRecord planned)
                => new("add", planned, null, null);

            public static ConnectedDisposition Refresh(AccountSourceBindingRecord planned, AccountSourceBindingRecord current)
                => new("refresh", planned, current, null);

            public static ConnectedDisposition Migrate(AccountSourceBindingRecord planned, AccountSourceBindingRecord replaced)
                => new("migrate", planned, null, replaced);
        }

        /// <summary>Where a data file was read from: its full path plus the
        /// identities of its root, parent folder and the file itself.</summary>
        private sealed record DataReadLocation(string FullPath, EntryIdentity Root, EntryIdentity Parent, EntryIdentity File);

        /// <summary>Leaves the continuity state machine once when disposed.</summary>
        private sealed class ContinuityStateMachineLease : IDisposable {
            private DataService _owner;
            private bool _disposed;

            public ContinuityStateMachineLease(DataService owner) {
                _owner = owner;
            }

            /// <summary>
            /// The _disposed flag makes a second Dispose a no-op, so the owner's depth drops by
            /// exactly one per lease even when disposal repeats.
            /// </summary>
            public void Dispose() {
                if (!_disposed) {
                    _disposed = true;
                    _owner._continuityStateMachineDepth--;
                }
            }
        }

        private sealed record DemoChronologyAlignment(
            DateTime? AnchorDate, DateTime? AlignedThrough, int ShiftDays, int ValuesShifted, List<string> Errors);

        private sealed record DemoMealsReviewSnapshot(decimal GrossAmount, string ChronologyNeutralSourceFingerprint);

        /// <summary>
        /// Markerless defaults to false, so a journal built without it is treated as having a
        /// marker.
        /// </summary>
        private sealed record SetAsideJournal(string Operation, string Stash, string Source, string Phase, bool Markerless = false);

        /// <summary>The stored encryption marker: whether encryption is on, its
        /// mode, the migration state, and the wrapped data key with its salt.</summary>
        internal class EncMarker {
            internal const string EncryptingState = "encrypting";
            internal const string ReadyState = "ready";
            internal const string DecryptingState = "decrypting";

            /// <summary>
            /// Only "encrypting" and "decrypting" count as migrating, and the comparison is
            /// ordinal, so casing or any other state value reads as not migrating.
            /// </summary>
            internal static bool IsMigrating(string state)
                => string.Equals(state, EncryptingState, StringComparison.Ordinal)
                || string.Equals(state, DecryptingState, StringComparison.Ordinal);

            [JsonPropertyName("enabled")]
            public bool Enabled { get; set; }

            /// <summary>
            /// Unknown JSON members land here and are written back on serialization, so fields this
            /// class does not model survive a read-modify-write of the marker.
            /// </summary>
            [JsonExtensionData]
            public Dictionary<string, JsonElement>? Extra { get; set; }

            /// <summary>
            /// A marker that lacks mode deserializes with mode "os".
            /// </summary>
            [JsonPropertyName("mode")]
            public string Mode { get; set; } = "os";

            /// <summary>
            /// A marker that lacks migration_state deserializes as "ready", not as a migration in
            /// progress.
            /// </summary>
            [JsonPropertyName("migration_state")]
            public string MigrationState { get; set; } = ReadyState;

            [JsonPropertyName("wrapped_dek_b64")]
            public string WrappedDek { get; set; } = "";

            [JsonPropertyName("salt_b64")]
            public string SaltB64 { get; set; } = "";
        }

        private readonly record struct MarkerlessScan(string SealedStore, string UnreadableStore);

        public sealed partial record MovedAsideCopyNotFound(string Name, string Path) {
            /// <summary>
            /// These init-only flags default to false, so a record built from Name and Path alone
            /// claims neither case.
            /// </summary>
            public bool RecordedUnderAnotherKey { get; init; }

            public bool PresentButNotProven { get; init; }
        }
    }
}
