/*
 * Static helpers for a partial data service: builders for fingerprint and key strings
 * (transactions, mileage trips, investment lots, merchants, roles), field parsers that throw
 * InvalidDataException or ArgumentException on bad input, text clipping and redaction, HTML money
 * rows, and matching of imported accounts to existing ones. Several private helpers take a small
 * struct by ref that holds shared state, such as a field dictionary, a client map, a proof list, a
 * seed or a running hash. A caller can therefore call them repeatedly against the same
 * collections. A nested record counts what still refers to an account and turns the non-zero
 * counts into readable phrases.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Runtime.InteropServices;
using ZenviVia.Core;

namespace ZenviVia.Services
{
	public partial class DataService
	{
		// Every transaction is Business or Personal for the switch.
		internal static string Bucket(Transaction t)
		{
			// Only an exact "Personal", ignoring case, counts as personal. Null, blank, padded
			// values like " Personal" and anything else fall to Business.
			return string.Equals(t.Usage, "Personal", StringComparison.OrdinalIgnoreCase)
				? "Personal" : "Business";
		}
		// Normalization for the fingerprint key: trim + lowercase (invariant culture), so case and
		// surrounding-whitespace variants of the same value share one key.
		internal static string TransactionFingerprintPart(string value)
		{
			// Null becomes an empty string, so missing parts still produce a key with empty
			// segments.
			return (value ?? "").Trim().ToLowerInvariant();
		}

		/// <summary>
		/// Joins the date, the miles and the normalized start, end and purpose with "|". The date
		/// is used as given. Miles are rounded to one decimal, so 12.34 and 12.26 both become
		/// "12.3" and produce the same key.
		/// </summary>
		internal static string SemanticFingerprint(string date, decimal miles, string start, string end, string purpose)
		{
			return $"{date}|{miles.ToString("0.0", CultureInfo.InvariantCulture)}|{TransactionFingerprintPart(start)}|{TransactionFingerprintPart(end)}|{TransactionFingerprintPart(purpose)}";
		}

		internal static decimal ParseDecimalOrZero(string s)
		{
			decimal d;
			// NumberStyles.Any accepts signs, thousands separators, parentheses and surrounding
			// whitespace, so "1,234.5" gives 1234.5 and "(5)" gives -5. Null or unparseable text
			// gives 0.
			return s != null && decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0m;
		}

		internal static decimal CapEstimatedBusinessUsePct(ZenviVia.Core.BusinessAsset a)
		{
			// The percentage is clamped to 0–100 before use. Cost 1000 at 150% gives 1000.00, and
			// cost 999.99 at 33% gives 329.9967, rounded to 330.00.
			decimal pct = Math.Clamp(a.BusinessUsePct, 0m, 100m);
			return Math.Round(a.Cost * pct / 100m, 2);
		}

		internal static string ReadinessLabel(ScheduleCTaxReadinessStatus s)
		{
			// Any enum value not listed falls to the NOT STARTED label.
			switch (s) { case ScheduleCTaxReadinessStatus.Ready: return "READY WITHIN SUPPORTED SCOPE"; case ScheduleCTaxReadinessStatus.PreparerReview: return "PREPARER REVIEW REQUIRED"; case ScheduleCTaxReadinessStatus.NeedsWork: return "OWNER INPUT REQUIRED"; default: return "NOT STARTED"; }
		}

		internal static void AppendMoneyRow(StringBuilder sb, string label, decimal value, bool total = false)
		{
			// A total row gets the "total" class on both the row and the amount cell. The label is
			// HTML-encoded. The amount uses the current culture's currency format with no
			// decimals.
			string k = total ? " class=\"total\"" : ""; string c = total ? "num total" : "num";
			sb.AppendLine("<tr" + k + "><td>" + System.Net.WebUtility.HtmlEncode(label) + "</td><td class=\"" + c + "\">" + value.ToString("C0") + "</td></tr>");
		}

		private static string FieldText(string field, ref RecordFields a)
		{
			// The dictionary is cast to the read-only interface so GetValueOrDefault can be used.
			// A missing field reads as empty text, which the parsers below then reject.
			return ((IReadOnlyDictionary<string, string>)a.values).GetValueOrDefault(field, "");
		}
		private static System.DateTime FieldDate(string field, ref RecordFields a)
		{
			System.DateTime dt;
			// Only the exact yyyy-MM-dd form is accepted, so an empty or missing field also
			// throws.
			if (!System.DateTime.TryParseExact(FieldText(field, ref a), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt)) {
				throw new System.IO.InvalidDataException("Enter a valid date.");
			}
			return dt;
		}
		private static decimal FieldDecimal(string field, int scale, [Optional] [DefaultParameterValue(false)] bool allowZero, ref RecordFields a)
		{
			decimal d;
			// AllowDecimalPoint alone rejects signs, thousands separators and whitespace, so "-1"
			// fails to parse. Zero passes only with allowZero. With scale 2, "12.345" rounds to
			// 12.34 and is rejected, while "12.50" and "1.0" at scale 0 pass, because rounding
			// leaves the value numerically equal.
			if (!decimal.TryParse(FieldText(field, ref a), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out d) || (allowZero ? d < 0 : d <= 0) || decimal.Round(d, scale) != d) {
				throw new System.IO.InvalidDataException(field + " must be positive with at most " + scale + " decimal places.");
			}
			return d;
		}

		private static void FillParity(string id, string name, string details, string email, System.DateTime created, System.DateTime updated, [Optional] [DefaultParameterValue(null)] string importedNotes, ref ClientParityState a)
		{
			// Clients are keyed by their normalized cleaned name. A name whose key is blank is
			// skipped silently.
			string clean = CleanParityString(name);
			string key = InvoiceNormalization.NormalizeClientKey(clean);
			if (string.IsNullOrWhiteSpace(key)) {
				return;
			}
			ZenviVia.Core.InvoiceClient existing;
			if (!a.clientsByKey.TryGetValue(key, out existing)) {
				a.clientsByKey[key] = new ZenviVia.Core.InvoiceClient {
					Id = CanonicalClientParityId(clean, id), Name = clean, Details = details ?? "", Email = email ?? "",
					ImportedNotes = importedNotes ?? "", CreatedAtUtc = created, UpdatedAtUtc = updated
				};
			} else {
				// Keep the first name spelling; fill blank details/email and merge imported notes.
				if (string.IsNullOrWhiteSpace(existing.Details) && !string.IsNullOrWhiteSpace(details)) existing.Details = details;
				// For a repeat key, the first record's Id, name and timestamps stay. Only an empty
				// Email or Details is filled, and notes from every occurrence are merged.
				if (string.IsNullOrWhiteSpace(existing.Email)   && !string.IsNullOrWhiteSpace(email))   existing.Email   = email;
				existing.ImportedNotes = InvoiceNormalization.MergeImportedClientNotes(
					existing.ImportedNotes, importedNotes);
			}
		}

		internal static string TruncateText(string value)
		{
			if (value == null) value = "";
			// Caps at 4096 UTF-16 characters, with no trimming.
			return value.Length > 4096 ? value.Substring(0, 4096) : value;
		}

		internal static string MerchantKey(string s)
		{
			if (string.IsNullOrEmpty(s)) return "";
			// Reduces a statement description to at most two words for grouping. Example: "Joes
			// Grill #4471 Payment TX". The "#4471" is removed, then the trailing two-letter "tx",
			// then the filler word "payment", leaving "joes grill".
			string t = System.Text.RegularExpressions.Regex.Replace(s.ToLowerInvariant(), @"\b\d{1,2}[/-]\d{1,2}([/-]\d{2,4})?\b", " ");
			t = System.Text.RegularExpressions.Regex.Replace(t, @"#\d+", " ");
			t = System.Text.RegularExpressions.Regex.Replace(t, @"\bstore\s*\d+\b", " ");
			t = System.Text.RegularExpressions.Regex.Replace(t, @"\b\d{4,}\b", " ");
			// The $ anchor means this removes only a two-letter token at the very end, such as a
			// state code. It runs before filler and punctuation cleanup, so a code followed by
			// other text stays.
			t = System.Text.RegularExpressions.Regex.Replace(t, @"\b[a-z]{2}\b$", "");
			// Strip money / statement / bank filler words that carry no merchant identity.
			t = System.Text.RegularExpressions.Regex.Replace(t, @"\b(payment|pmt|inc|llc|corp|ltd|co|recurring|autopay|online|web|electronic|deposit|transfer|conf|mobile|epay|chrg|debit)\b", " ");
			t = System.Text.RegularExpressions.Regex.Replace(t, @"[^a-z\s]", " ");
			t = System.Text.RegularExpressions.Regex.Replace(t, @"\s+", " ").Trim();
			// Words under three letters are dropped before the first two are kept, so short or
			// all-numeric descriptions can give an empty key.
			var keep = System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(t.Split(' ', System.StringSplitOptions.RemoveEmptyEntries), w => w.Length >= 3), 2);
			return string.Join(" ", keep);
		}

		internal static string FormatPercent(string s)
		{
			// " 12.5 % " becomes "12.5%". Every trailing % is stripped before one is added back,
			// and blank input stays blank.
			s = (s ?? "").Trim().TrimEnd('%').Trim();
			return string.IsNullOrWhiteSpace(s) ? "" : s + "%";
		}

		internal static bool IsPortableDataFile(string name)
		{
			// Matches the extension ignoring case, and a name with no extension gives an empty
			// string, so it is rejected.
			string ext = Path.GetExtension(name).ToLowerInvariant();
			return ext == ".csv" || ext == ".md" || ext == ".txt" || ext == ".json" || ext == ".png";
		}

		internal static bool IsPortableExportFile(string name)
		{
			string ext = Path.GetExtension(name).ToLowerInvariant();
			return ext == ".csv" || ext == ".md" || ext == ".txt" || ext == ".json" || ext == ".png";
		}

		internal static bool IsSetAsideFolder(string folder)
		{
			// A prefix match ignoring case; null is never a set-aside folder.
			return folder != null && folder.StartsWith(SetAsidePlainPrefix, StringComparison.OrdinalIgnoreCase);
		}

		private static SetAsideFolder ToSetAsideFolder(ref SetAsideFolderEntry a)
		{
			System.DateTime created;
			try {
				created = Directory.GetCreationTimeUtc(a.dir);
			} catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException) {
				created = System.DateTime.MinValue;
			}
			return new SetAsideFolder(a.name, a.dir, created, false, true, true, false, false);
		}

		internal static bool IsEncryptionConfigEntry((string, string, bool) e)
		{
			// Matches only when the third element is false and the name equals the config file
			// name, ignoring case.
			return !e.Item3 && string.Equals(e.Item2, "data-encryption.json", StringComparison.OrdinalIgnoreCase);
		}

		private static void AddMoveProof(string entry, ref MoveProof a)
		{
			string fingerprint = FileFingerprintOrEmpty(entry);
			// An empty fingerprint means the file could not be read. The method throws before
			// anything is added, so the proof list holds only entries that have a fingerprint.
			if (fingerprint.Length == 0) {
				throw new InvalidOperationException("BrimeMex can't verify " + entry + ", so nothing was moved. Restore its permissions, then retry.");
			}
			a.proof.Add((entry, fingerprint));
		}

		internal static string LotFingerprint(string ticker, System.DateTime date, decimal shares, decimal price)
		{
			// The ticker is trimmed and upper-cased. Shares keep up to six decimals with trailing
			// zeros dropped (10.500000 gives "10.5"). Price always has four decimals (12.3 gives
			// "12.3000").
			return $"{(ticker ?? "").Trim().ToUpperInvariant()}|{date:yyyy-MM-dd}|{shares.ToString("0.######", CultureInfo.InvariantCulture)}|{price.ToString("0.0000", CultureInfo.InvariantCulture)}";
		}

		private static void EnsureTripPeriodOpen(ref TripPeriodCheck a)
		{
			// A null closed-through date means no period is closed. Otherwise a trip dated on or
			// before that date is rejected.
			if (a.closedThrough != null && a.tripDate <= ParseLocalDate(a.closedThrough)) {
				throw new PhoneSetAsidePeriodException(SetAsideClosedMessage("Mileage trips", a.closedThrough));
			}
		}

		internal static void ValidateRecordText(string value, int min, int max)
		{
			// Length is counted in UTF-16 characters. Leading or trailing whitespace and any
			// control character are rejected.
			if (value == null || value.Length < min || value.Length > max || value != value.Trim() || value.Any(char.IsControl)) {
				throw new ArgumentException("Invalid record text.");
			}
			// Because the encoder throws on invalid input, an unpaired surrogate fails here. Its
			// exception also derives from ArgumentException.
			new UTF8Encoding(false, true).GetByteCount(value);
		}

		private static string PickOption(int slot, string[] options, ref PhraseSeed a)
		{
			// Adding the slot to the shared seed gives each slot its own starting point in its
			// option list for the same seed.
			return options[Mod(a.seed + slot, options.Length)];
		}

		private static string PhraseSlot(MomentumSignal s, int slot, ref PhraseSeed a)
		{
			return PhraseFact(s, a.seed + slot);
		}

		private static string PickSeededOption(string[] o, ref OptionSeed a)
		{
			return o[Mod(a.seed, o.Length)];
		}

		internal static string SimplifiTypeToAccountType(string simplifiType)
		{
			// Null or any unlisted type falls to "Reference".
			switch (simplifiType) {
			case "Cash & Checking":
			case "Savings":
			case "Brokerage":
				return "Liquid";
			case "Retirement":
			case "Other Investments":
				return "Retirement";
			case "Real Estate":
				return "Real Estate";
			case "Home Loan":
			case "Other Liabilities":
				return "Loan";
			case "Credit Cards":
				return "Credit Card";
			default:
				return "Reference";
			}
		}

		private int ResolveSimplifiAccount(string simplifiName, string simplifiType, ref SimplifiAccountIndex a)
		{
			int id;
			// Matches in order: exact name, then a stand-alone four-digit run, then a unique fuzzy
			// name match. An account is created only if all three miss.
			if (a.byNameExact.TryGetValue(simplifiName, out id)) {
				return id;
			}
			// The lookarounds reject digits inside longer numbers, so "Card 12345" yields no
			// last-four, while "Checking 1234" yields "1234".
			Match last4 = Regex.Match(simplifiName, "(?<![0-9])\\d{4}(?![0-9])");
			if (last4.Success && a.byLast4.TryGetValue(last4.Value, out id)) {
				return id;
			}
			int? match = AccountNameMatcher.TryFindUniqueMatch(simplifiName, a.nameCandidates);
			if (match.HasValue) {
				return match.Value;
			}
			int created = CreateAccount(simplifiName, SimplifiTypeToAccountType(simplifiType), "(from Simplifi history)", "", "", last4.Success ? last4.Value : "", "Auto-created from Simplifi per-account history backfill. Type bucket: " + simplifiType + ".", true);
			a.accounts = LoadAccounts();
			// The reloaded list and the new name entries are written back through the ref struct.
			// A later row with the same name then hits the exact match instead of creating another
			// account.
			a.byNameExact[simplifiName] = created;
			a.nameCandidates.Add((created, simplifiName));
			return created;
		}

		internal static string RoleKey(Partner p)
		{
			return (p.Role ?? "").Trim().ToLowerInvariant();
		}

		private static void AppendLengthPrefixed(string value, ref LengthPrefixedDigest a)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			Span<byte> prefix = stackalloc byte[8];
			// An 8-byte big-endian length comes before each value, so ("ab","c") and ("a","bc")
			// hash differently even though their concatenated bytes are equal.
			System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(prefix, bytes.Length);
			a.digest.AppendData(prefix);
			a.digest.AppendData(bytes);
		}

		internal static string NormalizeOrganizerAnswer(string value, params string[] allowed)
		{
			return ZenviVia.Core.TaxOrganizerAnswer.Normalize(value, allowed);
		}

		internal static string ClipText(string value, int max)
		{
			string text = (value ?? "").Trim();
			return text.Length > max ? text.Substring(0, max) : text;
		}

		internal static string RedactedClip(string value, int length)
		{
			// Redaction runs before clipping, so the length limit applies to the redacted text.
			string text = RedactTaxIdentifiers((value ?? "").Trim());
			return text.Length > length ? text.Substring(0, length) : text;
		}

		internal static string RedactedNoteClip(string value, int length)
		{
			string text = RedactTaxIdentifiers((value ?? "").Trim());
			return text.Length > length ? text.Substring(0, length) : text;
		}

		internal static string ClipTrimmed(string value, int length)
		{
			string text = (value ?? "").Trim();
			return text.Length > length ? text.Substring(0, length) : text;
		}

		public sealed partial record AccountRemovalAssessment(int AccountId, string AccountName, bool Exists, bool Closed, int CatalogRows, int Transactions, int BalanceRows, int Holdings, int EquityGrants, int StatementPeriods, bool HasLoanRow, bool HasCreditCardRow, int BalanceTransfers, int LinkedGoals, int BankMappings, int SourceBindings, int OfxBindings, bool HasImportReservation, int PendingPhoneProposals, int PendingSourceMutations, int UnreadableRecords)
		{
			/// <summary>
			/// An account is empty only when it exists, has exactly one catalog row, and every
			/// other count and flag is zero or false.
			/// </summary>
			public bool IsEmpty =>
				Exists && CatalogRows == 1 && Transactions == 0 && BalanceRows == 0 && Holdings == 0 && EquityGrants == 0 && StatementPeriods == 0 && !HasLoanRow && !HasCreditCardRow && BalanceTransfers == 0 && LinkedGoals == 0 && BankMappings == 0 && SourceBindings == 0 && OfxBindings == 0 && !HasImportReservation && PendingPhoneProposals == 0 && PendingSourceMutations == 0 && UnreadableRecords == 0;

			public IReadOnlyList<string> Attachments
			{
				get
				{
					List<string> list = new List<string>();
					// Phrases follow this fixed order. Source and OFX bindings share one phrase,
					// and a nonexistent account can report no phrases yet still not be empty.
					if (CatalogRows > 1) list.Add($"a duplicated entry in accounts.csv ({CatalogRows} rows share this id)");
					if (Transactions > 0) list.Add(Counted(Transactions, "transaction"));
					if (BalanceRows > 0) list.Add(Counted(BalanceRows, "balance record"));
					if (Holdings > 0) list.Add(Counted(Holdings, "holding"));
					if (EquityGrants > 0) list.Add(Counted(EquityGrants, "equity grant") + " (with " + (EquityGrants == 1 ? "its" : "their") + " vests and sales)");
					if (StatementPeriods > 0) list.Add(Counted(StatementPeriods, "reconciled statement"));
					if (HasLoanRow) list.Add("loan terms");
					if (HasCreditCardRow) list.Add("a credit-card record");
					if (BalanceTransfers > 0) list.Add(Counted(BalanceTransfers, "balance transfer"));
					if (LinkedGoals > 0) list.Add(Counted(LinkedGoals, "goal") + " tracking it");
					if (BankMappings > 0) list.Add("a saved import route");
					if (SourceBindings > 0 || OfxBindings > 0) list.Add("reviewed import history");
					if (HasImportReservation) list.Add("an import in progress");
					if (PendingPhoneProposals > 0) list.Add(Counted(PendingPhoneProposals, "phone balance update") + " awaiting review");
					if (PendingSourceMutations > 0) list.Add("an account merge or split in progress");
					if (UnreadableRecords > 0) list.Add(Counted(UnreadableRecords, "stored record") + " BrimeMex could not read");
					return list;
				}
			}

			private static string Counted(int count, string noun)
			{
				// Formatted with current-culture grouping and plural "s" except for exactly one,
				// e.g. 1200 gives "1,200 transactions".
				return $"{count:N0} {noun}{(count == 1 ? "" : "s")}";
			}
		}

		// The captured state the ref-parameter helpers above read and write.
		private struct RecordFields { public Dictionary<string, string> values; }
		private struct ClientParityState { public Dictionary<string, ZenviVia.Core.InvoiceClient> clientsByKey; }
		private struct SetAsideFolderEntry { public string name; public string dir; }
		private struct MoveProof { public List<(string Entry, string Fingerprint)> proof; }
		private struct TripPeriodCheck { public string closedThrough; public System.DateTime tripDate; }
		private struct PhraseSeed { public int seed; }
		private struct OptionSeed { public int seed; }
		/// <summary>
		/// byLast4 is keyed by the four-digit string. nameCandidates pairs an account id with its
		/// name for the fuzzy match.
		/// </summary>
		private struct SimplifiAccountIndex { public List<Account> accounts; public Dictionary<string, int> byNameExact; public Dictionary<string, int> byLast4; public List<(int Id, string RealName)> nameCandidates; }
		/// <summary>
		/// One running hash that successive AppendLengthPrefixed calls feed in order.
		/// </summary>
		private struct LengthPrefixedDigest { public System.Security.Cryptography.IncrementalHash digest; }
	}
}
