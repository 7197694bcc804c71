/*
 * Loads a fault-case library and its source documents from embedded assembly resources once, on
 * first use, and checks them strictly before exposing any of it. Load reads the JSON manifest and
 * confirms every object has exactly the expected property names. It then deserializes the
 * manifest, checks the identity constants and validates each case through ValidateAndCreate, Rules
 * and TextItems. Each source document must hash to its recorded SHA-256. Any failure throws, and
 * because Lazy caches a factory exception, Current, ReadSourceDocument, TryFind and
 * ValidateReference then rethrow it on every call. ValidateReference checks a caller-supplied case
 * reference against the loaded case and its signal rules.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CodexWatchdog.Core;

public static class BuiltinFaultLibraryCatalog
{
    public const string SchemaVersion = "cwd.builtin-fault-library.v1";
    public const string LibraryVersion = "0.3.3.3";
    public const string ProductVersion = "0.3.5";
    public const string CandidateAuthority = "candidate_not_diagnosis";
    public const string SignalSourceId = "cwd.builtin-fault-signal";

    /// <summary>
    /// Size and count ceilings enforced during Load; resources outside 1..limit bytes, or rule and
    /// text lists longer than these, are rejected.
    /// </summary>
    private const int MaxManifestBytes = 262144;
    private const int MaxDocumentBytes = 524288;
    private const int MaxRules = 32;
    private const int MaxTextItems = 16;
    /// <summary>
    /// No BOM is emitted, and throwOnInvalidBytes makes GetString throw instead of substituting
    /// replacement characters for malformed UTF-8.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Exact property-name sets for the manifest root, each case and each signal rule, compared
    /// ordinally by HasExactProperties.
    /// </summary>
    private static readonly IReadOnlySet<string> RootProperties = Set("schema_version", "library_version",
        "product_version", "published_at", "cases");
    private static readonly IReadOnlySet<string> CaseProperties = Set("case_id", "revision", "title", "scope",
        "status", "source_kind", "source_reference", "source_sha256", "source_document", "authority",
        "match_eligible", "max_signal_age_seconds", "required_signals", "corroborating_signals",
        "minimum_corroborating_signals", "exclusion_signals", "advisory_steps", "verification_steps", "limitations");
    private static readonly IReadOnlySet<string> RuleProperties = Set("signal_id", "expected_value");
    /// <summary>
    /// ExecutionAndPublication runs Load at most once even under concurrent first access.
    /// </summary>
    private static readonly Lazy<LoadedLibrary> Loaded = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Pairs the public snapshot with a map from case id to decoded source document text.
    /// </summary>
    private sealed record LoadedLibrary(BuiltinFaultLibrarySnapshot Library, IReadOnlyDictionary<string, string> Documents);

    public static BuiltinFaultLibrarySnapshot Current => Loaded.Value.Library;

    /// <summary>
    /// Lookup is ordinal and case-sensitive; an unknown id throws KeyNotFoundException rather than
    /// returning null.
    /// </summary>
    public static string ReadSourceDocument(string caseId)
    {
        if (!Loaded.Value.Documents.TryGetValue(caseId, out var document))
            throw new KeyNotFoundException("Unknown built-in fault case: " + caseId);
        return document;
    }

    public static bool TryFind(string caseId, out BuiltinFaultCase faultCase)
    {
        // Returns false and leaves faultCase null when no id matches; Load guarantees at most one
        // case per id.
        faultCase = Current.Cases.FirstOrDefault(item => string.Equals(item.CaseId, caseId, StringComparison.Ordinal))!;
        return faultCase is not null;
    }

    /// <summary>
    /// A reference is valid only if it matches the current case exactly and its matched signals
    /// satisfy that case's rules; null or unknown references return false.
    /// </summary>
    public static bool ValidateReference(CodexFaultCaseReference? reference)
    {
        if (reference is null || !TryFind(reference.CaseId, out var faultCase))
            return false;
        // Revision, library version, source hash and authority must all match exactly, and a case
        // with MatchEligible false never validates.
        if (reference.Revision != faultCase.Revision || !string.Equals(reference.LibraryVersion, LibraryVersion, StringComparison.Ordinal)
            || !string.Equals(reference.SourceSha256, faultCase.SourceSha256, StringComparison.Ordinal)
            || !string.Equals(reference.Authority, CandidateAuthority, StringComparison.Ordinal)
            || !faultCase.MatchEligible || reference.MatchedSignalIds is null)
            return false;

        var matched = reference.MatchedSignalIds.ToArray();
        // Matched ids must be non-empty, safe, unique and already in ordinal ascending order; for
        // example ["b","a"] fails even though both ids may be allowed.
        if (matched.Length == 0 || matched.Any(id => !CodexDiagnosticPackageFactory.IsSafeId(id))
            || matched.Distinct(StringComparer.Ordinal).Count() != matched.Length
            || !matched.SequenceEqual(matched.Order(StringComparer.Ordinal), StringComparer.Ordinal))
            return false;

        // Only required and corroborating ids may appear; exclusion ids are always rejected
        // because Load keeps them disjoint from the other two lists. Only ids are compared here;
        // ExpectedValue is not consulted.
        var allowed = faultCase.RequiredSignals.Concat(faultCase.CorroboratingSignals)
            .Select(rule => rule.SignalId).ToHashSet(StringComparer.Ordinal);
        var definedRequired = faultCase.RequiredSignals.Select(rule => rule.SignalId).ToArray();
        var corroboratingMatches = faultCase.CorroboratingSignals.Count(rule => matched.Contains(rule.SignalId, StringComparer.Ordinal));
        // Example: required [r1], corroborating [c1,c2], minimum 1. [c1,r1] passes with one
        // corroborating match; [r1] fails because 0 < 1; [c1,x] fails on x.
        return matched.All(allowed.Contains)
            && definedRequired.All(id => matched.Contains(id, StringComparer.Ordinal))
            && corroboratingMatches >= faultCase.MinimumCorroboratingSignals;
    }

    private static LoadedLibrary Load()
    {
        var manifest = ReadResource("builtin-fault-library.v1.json", MaxManifestBytes);
        using var json = JsonDocument.Parse(manifest);
        // Shape is checked on the raw document before deserializing, so extra, missing or
        // duplicated properties are rejected. The || order ensures HasExactProperties passes
        // before GetProperty is called.
        if (!HasExactProperties(json.RootElement, RootProperties) || json.RootElement.GetProperty("cases").ValueKind != JsonValueKind.Array
            || json.RootElement.GetProperty("cases").EnumerateArray().Any(element =>
                !HasExactProperties(element, CaseProperties)
                || element.GetProperty("required_signals").EnumerateArray().Any(rule => !HasExactProperties(rule, RuleProperties))
                || element.GetProperty("corroborating_signals").EnumerateArray().Any(rule => !HasExactProperties(rule, RuleProperties))
                || element.GetProperty("exclusion_signals").EnumerateArray().Any(rule => !HasExactProperties(rule, RuleProperties))))
            throw new InvalidDataException("Built-in fault library schema is invalid.");
        var raw = JsonSerializer.Deserialize<RawLibrary>(manifest, WatchdogJson.Options)
                  ?? throw new InvalidDataException("Built-in fault library is unavailable.");
        // Identity must equal the compiled constants; a default PublishedAt or a case count
        // outside 1..64 is rejected.
        if (!string.Equals(raw.SchemaVersion, SchemaVersion, StringComparison.Ordinal)
            || !string.Equals(raw.LibraryVersion, LibraryVersion, StringComparison.Ordinal)
            || !string.Equals(raw.ProductVersion, ProductVersion, StringComparison.Ordinal)
            || raw.PublishedAt == default || raw.Cases is not { Length: > 0 and <= 64 })
            throw new InvalidDataException("Built-in fault library identity is invalid.");
        var cases = new List<BuiltinFaultCase>(raw.Cases.Length);
        var documents = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in raw.Cases)
        {
            var faultCase = ValidateAndCreate(item);
            // Each case's document is read from the resource whose name matches its
            // source_document file name.
            var bytes = ReadResource(faultCase.SourceDocument, MaxDocumentBytes);
            // Convert.ToHexString yields uppercase hex, which is the only form SafeSha256 accepts,
            // so an ordinal comparison is sufficient.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), faultCase.SourceSha256, StringComparison.Ordinal))
                throw new InvalidDataException("Built-in fault source hash mismatch: " + faultCase.CaseId);
            var document = StrictUtf8.GetString(bytes);
            // Decoding already threw on malformed bytes; an empty result or an embedded NUL is
            // also refused.
            if (document.Length == 0 || document.Any(character => character == '\0'))
                throw new InvalidDataException("Built-in fault source is invalid: " + faultCase.CaseId);
            cases.Add(faultCase);
            documents.Add(faultCase.CaseId, document);
        }
        // Case ids must be unique and stored in ordinal ascending order, the same rule applied to
        // signal ids.
        if (cases.Select(item => item.CaseId).Distinct(StringComparer.Ordinal).Count() != cases.Count
            || !cases.Select(item => item.CaseId)
                .SequenceEqual(cases.Select(item => item.CaseId).Order(StringComparer.Ordinal), StringComparer.Ordinal))
            throw new InvalidDataException("Built-in fault case order or identity is invalid.");
        // The cases array and documents dictionary are wrapped read-only, so callers cannot change
        // the cached library.
        return new LoadedLibrary(new BuiltinFaultLibrarySnapshot(raw.SchemaVersion, raw.LibraryVersion, raw.ProductVersion,
            raw.PublishedAt, Array.AsReadOnly(cases.ToArray())), new ReadOnlyDictionary<string, string>(documents));
    }

    /// <summary>
    /// Deserialization targets that mirror the manifest before validation; none of these records is
    /// exposed.
    /// </summary>
    private sealed record RawLibrary(string SchemaVersion, string LibraryVersion, string ProductVersion,
        DateTimeOffset PublishedAt, RawCase[] Cases);

    private sealed record RawCase(string CaseId, int Revision, string Title, string Scope, string Status,
        string SourceKind, string SourceReference, string SourceSha256, string SourceDocument, string Authority,
        bool MatchEligible, int MaxSignalAgeSeconds, RawRule[] RequiredSignals, RawRule[] CorroboratingSignals,
        int MinimumCorroboratingSignals, RawRule[] ExclusionSignals, string[] AdvisorySteps, string[] VerificationSteps,
        string[] Limitations);

    private sealed record RawRule(string SignalId, string ExpectedValue);

    /// <summary>
    /// Validates one raw case and converts it; any bad field throws InvalidDataException.
    /// </summary>
    private static BuiltinFaultCase ValidateAndCreate(RawCase item)
    {
        // Revision must be in 1..1000, max_signal_age_seconds in 1..86400, and authority must
        // equal CandidateAuthority.
        if (item is null || !CodexDiagnosticPackageFactory.IsSafeId(item.CaseId)
            || item.Revision is < 1 or > 1000 || !SafeText(item.Title, 256)
            || !CodexDiagnosticPackageFactory.IsSafeId(item.Scope) || !CodexDiagnosticPackageFactory.IsSafeId(item.Status)
            || !CodexDiagnosticPackageFactory.IsSafeId(item.SourceKind)
            || !CodexDiagnosticPackageFactory.IsSafeId(item.SourceReference)
            || !SafeSha256(item.SourceSha256) || !SafeFileName(item.SourceDocument)
            || !string.Equals(item.Authority, CandidateAuthority, StringComparison.Ordinal)
            || item.MaxSignalAgeSeconds is < 1 or > 86400)
            throw new InvalidDataException("Built-in fault case metadata is invalid.");
        // Only required signals must be non-empty; corroborating and exclusion lists may be empty
        // but not null.
        var required = Rules(item.RequiredSignals, true);
        var corroborating = Rules(item.CorroboratingSignals, false);
        var exclusions = Rules(item.ExclusionSignals, false);
        // A signal id may appear in only one of the three lists. The minimum must lie in
        // 0..corroborating count; for example, two corroborating rules with a minimum of 3 are
        // rejected.
        var all = required.Concat(corroborating).Concat(exclusions).Select(rule => rule.SignalId).ToArray();
        if (all.Distinct(StringComparer.Ordinal).Count() != all.Length || item.MinimumCorroboratingSignals < 0
            || item.MinimumCorroboratingSignals > corroborating.Count)
            throw new InvalidDataException("Built-in fault rules are ambiguous: " + item.CaseId);
        return new BuiltinFaultCase(item.CaseId, item.Revision, item.Title, item.Scope, item.Status,
            item.SourceKind, item.SourceReference, item.SourceSha256, item.SourceDocument, item.Authority,
            item.MatchEligible, item.MaxSignalAgeSeconds, required, corroborating, item.MinimumCorroboratingSignals,
            exclusions, TextItems(item.AdvisorySteps, "advisory"), TextItems(item.VerificationSteps, "verification"),
            TextItems(item.Limitations, "limitation"));
    }

    /// <summary>
    /// Each rule needs a safe id and an expected value of exactly "present" or "absent"; ids must
    /// be unique and ordinally sorted, with at most MaxRules entries.
    /// </summary>
    private static IReadOnlyList<BuiltinFaultSignalRule> Rules(RawRule[]? values, bool requireNonEmpty)
    {
        if (values is null || values.Length > MaxRules || (requireNonEmpty && values.Length == 0)
            || values.Any(value => value is null || !CodexDiagnosticPackageFactory.IsSafeId(value.SignalId)
                || value.ExpectedValue is not ("present" or "absent"))
            || values.Select(value => value.SignalId).Distinct(StringComparer.Ordinal).Count() != values.Length
            || !values.Select(value => value.SignalId).SequenceEqual(values.Select(value => value.SignalId).Order(StringComparer.Ordinal), StringComparer.Ordinal))
            throw new InvalidDataException("Built-in fault signal rules are invalid.");
        return Array.AsReadOnly(values.Select(value => new BuiltinFaultSignalRule(value.SignalId, value.ExpectedValue)).ToArray());
    }

    private static IReadOnlyList<string> TextItems(string[]? values, string kind)
    {
        // Each list needs 1..16 items, and every item must be non-blank, at most 768 characters
        // and free of control characters.
        if (values is null || values.Length is < 1 or > MaxTextItems || values.Any(value => !SafeText(value, 768)))
            throw new InvalidDataException("Built-in fault " + kind + " text is invalid.");
        return Array.AsReadOnly(values.ToArray());
    }

    private static byte[] ReadResource(string fileName, int maximumBytes)
    {
        // Manifest resource names carry a namespace-style prefix, so resources are matched by
        // suffix; zero or multiple matches are both errors.
        var suffix = ".Resources.FaultLibrary." + fileName;
        var assembly = typeof(BuiltinFaultLibraryCatalog).Assembly;
        var names = assembly.GetManifestResourceNames().Where(name => name.EndsWith(suffix, StringComparison.Ordinal)).ToArray();
        if (names.Length != 1)
            throw new InvalidDataException("Built-in fault resource is missing or ambiguous: " + fileName);
        using var stream = assembly.GetManifestResourceStream(names[0])
                           ?? throw new InvalidDataException("Built-in fault resource is unavailable: " + fileName);
        // Stream.Length is checked before copying, so an empty or oversized resource is never
        // buffered.
        if (stream.Length <= 0 || stream.Length > maximumBytes)
            throw new InvalidDataException("Built-in fault resource size is invalid: " + fileName);
        // The checked cast cannot overflow given the byte ceilings above; the MemoryStream is
        // pre-sized to the exact length.
        using var memory = new MemoryStream(checked((int)stream.Length));
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// JsonDocument keeps duplicate property names, so the distinct check catches repeats. Equal
    /// counts plus membership then mean the names are exactly the expected set.
    /// </summary>
    private static bool HasExactProperties(JsonElement element, IReadOnlySet<string> expected)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return false;
        var names = element.EnumerateObject().Select(property => property.Name).ToArray();
        return names.Length == expected.Count && names.Distinct(StringComparer.Ordinal).Count() == names.Length
               && names.All(expected.Contains);
    }

    /// <summary>
    /// Rejects null, blank, overlong or control-character text.
    /// </summary>
    private static bool SafeText(string value, int maximumLength)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= maximumLength
           && !value.Any(char.IsControl);

    /// <summary>
    /// Exactly 64 uppercase hex digits; lowercase digests fail.
    /// </summary>
    private static bool SafeSha256(string value)
        => value is not null && value.Length == 64
           && value.All(character => character is >= '0' and <= '9' or >= 'A' and <= 'F');

    /// <summary>
    /// Path.GetFileName must return the value unchanged, which excludes directory separators; only
    /// ASCII letters, digits, '-', '.' and '_' are allowed, up to 128 characters.
    /// </summary>
    private static bool SafeFileName(string value)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= 128
           && string.Equals(Path.GetFileName(value), value, StringComparison.Ordinal)
           && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');

    /// <summary>
    /// Sets use ordinal comparison, matching the case-sensitive property checks.
    /// </summary>
    private static IReadOnlySet<string> Set(params string[] values) => new HashSet<string>(values, StringComparer.Ordinal);
}
