namespace CodexWatchdog.Core;

/// <summary>Builds deterministic, metadata-only diagnostic packages.</summary>
public static class CodexDiagnosticPackageFactory
{
    public const string ProtocolVersion = "cwd.diagnostic.package.v2";
    public const string MetadataOnly = "metadata_only";
    public const string PreliminaryAuthority = "preliminary_not_diagnosis";
    public const int MaxItems = 32;
    public const int MaxValueLength = 512;
    public static TimeSpan MaxAdjudicationAge { get; } = TimeSpan.FromMinutes(5);
    public static TimeSpan FutureTolerance { get; } = TimeSpan.FromSeconds(5);
    private static readonly string[] ProtectedFieldFragments = ["account_token","access_token","refresh_token","credential","cookie","profile","chat_body","conversation_body","message_body","prompt_text","response_body"];

    public static CodexDiagnosticPackage Create(string packageId, string targetId, int attempt, DateTimeOffset createdAt, ProblemEvidenceContract contract, ProblemAdjudicationResult adjudication, IEnumerable<CodexDiagnosticEvidenceFact> evidence, IEnumerable<string> verificationQuestionIds, IEnumerable<string> advisorySuggestionIds)
    {
        ArgumentNullException.ThrowIfNull(contract);
        ArgumentNullException.ThrowIfNull(adjudication);
        var normalizedEvidence = NormalizeEvidence(evidence, createdAt, contract.MaximumEvidenceAge);
        var required = NormalizeIds(contract.RequiredEvidenceIds, nameof(contract.RequiredEvidenceIds), false);
        var adjudicationIds = NormalizeIds(adjudication.EvidenceIds, nameof(adjudication.EvidenceIds), false);
        var packageIds = normalizedEvidence.Select(item => item.EvidenceId).ToArray();
        // All three id lists are ordinally sorted, so evidence must cover exactly the required
        // ids: one missing or extra fact fails, e.g. required {a,b} with evidence {a,b,c}.
        if (!required.SequenceEqual(adjudicationIds, StringComparer.Ordinal) || !required.SequenceEqual(packageIds, StringComparer.Ordinal))
            throw new ArgumentException("Diagnostic evidence must exactly match the adjudicated evidence contract.", nameof(evidence));
        var package = new CodexDiagnosticPackage { PackageId = packageId, TargetId = targetId, Attempt = attempt, CreatedAt = createdAt, ProblemId = contract.ProblemId, RuleVersion = contract.RuleVersion, RequiredEvidenceIds = required, MaximumEvidenceAgeSeconds = contract.MaximumEvidenceAge.TotalSeconds, PersistenceWindowSeconds = contract.PersistenceWindow.TotalSeconds, BaselineRequired = contract.BaselineRequired, PreliminaryState = adjudication.State, ReasonCode = adjudication.ReasonCode, EvaluatedAt = adjudication.EvaluatedAt, Evidence = normalizedEvidence, VerificationQuestionIds = NormalizeCatalogIds(verificationQuestionIds, CodexDiagnosticCatalog.VerificationQuestions, nameof(verificationQuestionIds), false), AdvisorySuggestionIds = NormalizeCatalogIds(advisorySuggestionIds, CodexDiagnosticCatalog.AdvisorySuggestions, nameof(advisorySuggestionIds), true) };
        Validate(package);
        // This check runs after Validate, so a package that fails validation reports that failure
        // even when the contract and adjudication disagree on ProblemId or RuleVersion.
        if (!string.Equals(contract.ProblemId, adjudication.ProblemId, StringComparison.Ordinal) || !string.Equals(contract.RuleVersion, adjudication.RuleVersion, StringComparison.Ordinal)) throw new ArgumentException("Diagnostic adjudication does not match its evidence contract.", "adjudication");
        return package;
    }

    public static void Validate(CodexDiagnosticPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (!string.Equals(package.ProtocolVersion, ProtocolVersion, StringComparison.Ordinal) || !IsSafeId(package.PackageId) || !IsSafeId(package.TargetId) || package.Attempt is < 1 or > 100 || !IsSafeId(package.ProblemId) || !IsSafeId(package.RuleVersion) || !IsSafeId(package.ReasonCode) || !string.Equals(package.ClassificationAuthority, PreliminaryAuthority, StringComparison.Ordinal) || !string.Equals(package.PrivacyBoundary, MetadataOnly, StringComparison.Ordinal))
            throw new ArgumentException("Diagnostic package correlation or authority is invalid.", nameof(package));
        if (package.PreliminaryState is not ProblemAdjudicationState.Suspected and not ProblemAdjudicationState.Confirmed)
            throw new ArgumentException("Only suspected or confirmed problems may open a diagnostic package.", nameof(package));
        // Adjudication may be at most 5 minutes older than the package and at most 5 seconds
        // newer, which allows small clock skew between the two timestamps.
        if (package.EvaluatedAt > package.CreatedAt + FutureTolerance || package.CreatedAt - package.EvaluatedAt > MaxAdjudicationAge)
            throw new ArgumentException("Diagnostic adjudication is stale or future-dated.", nameof(package));
        if (package.MaximumEvidenceAgeSeconds <= 0 || package.PersistenceWindowSeconds < 0)
            throw new ArgumentException("Diagnostic evidence contract timing is invalid.", nameof(package));
        var required = NormalizeIds(package.RequiredEvidenceIds, nameof(package.RequiredEvidenceIds), false);
        // Maximum age is rebuilt from stored seconds, so a package round-tripped through
        // serialization is checked against the same window it was created with.
        var evidence = NormalizeEvidence(package.Evidence, package.CreatedAt, TimeSpan.FromSeconds(package.MaximumEvidenceAgeSeconds));
        // Package.Evidence must already be in ordinal EvidenceId order and equal element-wise to
        // the re-normalized list, so a reordered but otherwise valid package is rejected.
        if (!package.RequiredEvidenceIds.SequenceEqual(required, StringComparer.Ordinal) || !package.Evidence.SequenceEqual(evidence) || !required.SequenceEqual(evidence.Select(item => item.EvidenceId), StringComparer.Ordinal))
            throw new ArgumentException("Diagnostic package evidence coverage or ordering is invalid.", nameof(package));
        var verification = NormalizeCatalogIds(package.VerificationQuestionIds, CodexDiagnosticCatalog.VerificationQuestions, nameof(package.VerificationQuestionIds), false);
        var advisories = NormalizeCatalogIds(package.AdvisorySuggestionIds, CodexDiagnosticCatalog.AdvisorySuggestions, nameof(package.AdvisorySuggestionIds), true);
        // Stored catalog ids must already be sorted and unique; at least one verification question
        // is required, while advisory suggestions may be empty.
        if (!package.VerificationQuestionIds.SequenceEqual(verification, StringComparer.Ordinal) || !package.AdvisorySuggestionIds.SequenceEqual(advisories, StringComparer.Ordinal))
            throw new ArgumentException("Diagnostic catalog references are not canonical.", nameof(package));
        var references = NormalizeFaultCaseReferences(package.FaultCaseReferences);
        if (!package.FaultCaseReferences.SequenceEqual(references))
            throw new ArgumentException("Built-in fault case references are not canonical.", nameof(package));
    }

    /// <summary>
    /// Allows only 1 to 128 ASCII letters, digits and the characters - _ . : with no whitespace or
    /// other punctuation.
    /// </summary>
    public static bool IsSafeId(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 128 && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' or '.' or ':');

    private static IReadOnlyList<CodexDiagnosticEvidenceFact> NormalizeEvidence(IEnumerable<CodexDiagnosticEvidenceFact> evidence, DateTimeOffset evaluatedAt, TimeSpan maximumAge)
    {
        if (evidence is null || maximumAge <= TimeSpan.Zero) throw new ArgumentException("Diagnostic evidence is invalid.", nameof(evidence));
        // Sorting before validation makes the result independent of input order, which lets Create
        // and Validate compare lists with SequenceEqual.
        var values = evidence.OrderBy(item => item.EvidenceId, StringComparer.Ordinal).ToArray();
        // Between 1 and 32 facts are allowed, and EvidenceIds must be unique under ordinal
        // comparison, so ids differing only by case count as distinct.
        if (values.Length is < 1 or > MaxItems || values.Select(item => item.EvidenceId).Distinct(StringComparer.Ordinal).Count() != values.Length)
            throw new ArgumentException("Diagnostic evidence count or identity is invalid.", nameof(evidence));
        foreach (var item in values)
        {
            // Freshness is measured against the package creation time: with a 60 s maximum age, a
            // fact observed 61 s before createdAt is stale, and one more than 5 s after it is
            // future-dated.
            if (!IsSafeId(item.EvidenceId) || !IsSafeMetadataField(item.SourceId) || !IsSafeMetadataField(item.FieldId) || (!string.IsNullOrEmpty(item.Unit) && !IsSafeId(item.Unit)) || string.IsNullOrEmpty(item.Value) || item.Value.Length > MaxValueLength || item.Value.Any(char.IsControl) || !Enum.IsDefined(item.Tier) || item.Tier == ProblemEvidenceTier.Unavailable || !Enum.IsDefined(item.Role) || !string.Equals(item.PrivacyBoundary, MetadataOnly, StringComparison.Ordinal) || item.ObservedAt > evaluatedAt + FutureTolerance || evaluatedAt - item.ObservedAt > maximumAge)
                throw new ArgumentException("Diagnostic evidence contains an unsafe or stale fact.", nameof(evidence));
        }
        return Array.AsReadOnly(values);
    }

    private static IReadOnlyList<string> NormalizeCatalogIds(IEnumerable<string> values, IReadOnlyDictionary<string, CodexDiagnosticCatalogItem> catalog, string parameterName, bool allowEmpty)
    {
        var normalized = NormalizeIds(values, parameterName, allowEmpty);
        if (normalized.Any(id => !catalog.ContainsKey(id))) throw new ArgumentException("Diagnostic catalog reference is unknown.", parameterName);
        return normalized;
    }

    private static IReadOnlyList<CodexFaultCaseReference> NormalizeFaultCaseReferences(IEnumerable<CodexFaultCaseReference> references)
    {
        ArgumentNullException.ThrowIfNull(references);
        var source = references.ToArray();
        // Null entries are rejected before sorting so that ordering by CaseId never dereferences a
        // null item.
        if (source.Any(item => item is null)) throw new ArgumentException("Built-in fault case references are invalid.", nameof(references));
        var values = source.OrderBy(item => item.CaseId, StringComparer.Ordinal).ToArray();
        // At most 8 references are allowed, each must pass the built-in catalog check, and CaseIds
        // must be unique.
        if (values.Length > 8 || values.Any(item => !BuiltinFaultLibraryCatalog.ValidateReference(item)) || values.Select(item => item.CaseId).Distinct(StringComparer.Ordinal).Count() != values.Length) throw new ArgumentException("Built-in fault case references are invalid.", nameof(references));
        return Array.AsReadOnly(values);
    }

    private static IReadOnlyList<string> NormalizeIds(IEnumerable<string> values, string parameterName, bool allowEmpty)
    {
        if (values is null) throw new ArgumentNullException(parameterName);
        var normalized = values.OrderBy(value => value, StringComparer.Ordinal).ToArray();
        // The && binds before ||, so emptiness is rejected only when allowEmpty is false, while
        // the other limits always apply.
        if (!allowEmpty && normalized.Length == 0 || normalized.Length > MaxItems || normalized.Any(id => !IsSafeId(id)) || normalized.Distinct(StringComparer.Ordinal).Count() != normalized.Length) throw new ArgumentException("Diagnostic identifier collection is invalid.", parameterName);
        return Array.AsReadOnly(normalized);
    }

    private static bool IsSafeMetadataField(string? value)
    {
        if (!IsSafeId(value)) return false;
        // The null-forgiving operator is sound here because IsSafeId has already rejected null.
        var normalized = value!.ToLowerInvariant();
        // Matching is a case-insensitive substring test, so ids such as "Session_Cookie_Count" are
        // refused even though they contain only safe characters.
        return !ProtectedFieldFragments.Any(fragment => normalized.Contains(fragment, StringComparison.Ordinal));
    }
}
