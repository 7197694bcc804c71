/*
 * Installs, rolls back and uninstalls the components of a validated manifest through an injected
 * runtime, and records progress in a journal that the state store saves around each runtime call.
 * InitializeAsync first checks the manifest and any saved journal. It then runs a preflight pass
 * (prepare, detect, verify components that already match) and an install pass over the rest,
 * undoing changed components through FailAndRollbackAsync when a step fails. RollbackAsync and
 * UninstallAsync share LoadMatchingAsync and walk components in reverse manifest order. The
 * journal is immutable: SetEntry and WithRunState return updated copies that the caller must
 * reassign and then save.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public sealed class CwdBootstrapCoordinator
{
    private readonly ICwdBootstrapRuntime _runtime;
    private readonly ICwdBootstrapStateStore _stateStore;
    /// <summary>
    /// Stamps each entry, the journal's UpdatedAt and new run ids.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Runtime and store are required. A null time provider falls back to the system clock.
    /// </summary>
    public CwdBootstrapCoordinator(
        ICwdBootstrapRuntime runtime,
        ICwdBootstrapStateStore stateStore,
        TimeProvider? timeProvider = null)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Returns Unknown with no journal when the manifest is invalid, the saved state is invalid, or
    /// the saved journal belongs to a different manifest. Otherwise the result carries the saved
    /// journal. Pass elevated = true to allow components that need elevation.
    /// </summary>
    public async Task<CwdBootstrapRunResult> InitializeAsync(
        CwdBootstrapManifestEnvelope envelope,
        bool elevated,
        CancellationToken cancellationToken)
    {
        // Manifest validation comes first, so an invalid envelope never reaches the state store.
        if (!CwdBootstrapManifestPolicy.TryValidate(envelope, out var manifestReason))
        {
            return Unknown(manifestReason);
        }

        var state = await _stateStore.LoadAsync(cancellationToken);
        if (!state.Valid)
        {
            // An empty or whitespace reason from the store becomes the generic fallback.
            return Unknown(BlankTo(state.Reason, "cwd_bootstrap_state_unknown"));
        }

        // A missing journal means there was no prior run. A journal with a different manifest id,
        // version, hash or component order is never resumed.
        if (state.Journal is not null && !MatchesEnvelopeAndComponents(state.Journal, envelope))
        {
            return Unknown("cwd_bootstrap_state_manifest_mismatch");
        }

        // Resuming keeps the prior run id and entries, including rollback tokens that
        // ExistingToken carries into each later SetEntry.
        var journal = CreateOrResumeJournal(envelope, state.Journal);
        var preflight = new List<PreflightComponent>();
        // Holds only components whose install reported Changed with a valid shape, in install
        // order. These are the only components FailAndRollbackAsync undoes.
        var changed = new List<(CwdBootstrapComponent Component, string RollbackToken)>();
        try
        {
            foreach (var component in envelope.Manifest.Components)
            {
                // Preparation must be available, report the manifest's own payload hash and give a
                // safe reason. A failure here stops the run before this run has made any install
                // call.
                var preparation = await _runtime.PrepareAsync(component, cancellationToken);
                if (!ValidPreparation(preparation, component))
                {
                    journal = SetEntry(journal, component.ComponentId, CwdBootstrapComponentState.Failed, "", "", ExistingToken(journal, component.ComponentId), "cwd_bootstrap_preparation_invalid", CwdBootstrapRunState.FailedRolledBack);
                    await _stateStore.SaveAsync(journal, cancellationToken);
                    return Result(journal, "cwd_bootstrap_preparation_invalid");
                }

                // Detection must be consistent: an installed component needs a valid version and
                // hash, and an absent one needs both empty.
                var detection = await _runtime.DetectAsync(component, cancellationToken);
                if (!ValidDetection(detection))
                {
                    journal = SetEntry(journal, component.ComponentId, CwdBootstrapComponentState.Failed, "", "", ExistingToken(journal, component.ComponentId), "cwd_bootstrap_detection_invalid", CwdBootstrapRunState.FailedRolledBack);
                    await _stateStore.SaveAsync(journal, cancellationToken);
                    return Result(journal, "cwd_bootstrap_detection_invalid");
                }

                // Exact requires installation plus ordinal equality of version and hash. For
                // example, an installed 1.2.0 against a manifest 1.2.1 is not exact and becomes
                // "upgrade_pending".
                var exact = detection.Installed &&
                    string.Equals(detection.Version, component.Version, StringComparison.Ordinal) &&
                    string.Equals(detection.PayloadSha256, component.PayloadSha256, StringComparison.Ordinal);
                if (exact)
                {
                    // An exact component is verified in place and is never reinstalled. A failed
                    // check of it fails the run.
                    var verification = await _runtime.VerifyAsync(component, cancellationToken);
                    if (!ValidVerification(verification) || !verification.Verified)
                    {
                        journal = SetEntry(journal, component.ComponentId, CwdBootstrapComponentState.Failed, detection.Version, detection.PayloadSha256, ExistingToken(journal, component.ComponentId), "cwd_bootstrap_existing_verification_failed", CwdBootstrapRunState.FailedRolledBack);
                        await _stateStore.SaveAsync(journal, cancellationToken);
                        return Result(journal, "cwd_bootstrap_existing_verification_failed");
                    }

                    journal = SetEntry(journal, component.ComponentId, CwdBootstrapComponentState.Verified, detection.Version, detection.PayloadSha256, ExistingToken(journal, component.ComponentId), "verified", CwdBootstrapRunState.Pending);
                }
                else
                {
                    journal = SetEntry(journal, component.ComponentId, CwdBootstrapComponentState.Pending, detection.Version, detection.PayloadSha256, ExistingToken(journal, component.ComponentId), detection.Installed ? "upgrade_pending" : "install_pending", CwdBootstrapRunState.Pending);
                }

                // The stored detection later tells the install pass whether to upgrade or install.
                preflight.Add(new PreflightComponent(component, detection, exact));
            }

            // Saves the preflight result, with every component now Verified or Pending, before any
            // install begins.
            await _stateStore.SaveAsync(journal, cancellationToken);
            // Only non-exact elevated components count, so an already exact elevated component
            // never forces elevation.
            var elevationRequired = preflight.Where(item => !item.Exact && item.Component.Permission == CwdBootstrapPermission.Elevated).Select(item => item.Component.ComponentId).ToArray();
            // The journal is saved as NeedsElevation before returning, so an elevated rerun
            // resumes the same run id and the same entries.
            if (!elevated && elevationRequired.Length > 0)
            {
                journal = WithRunState(journal, CwdBootstrapRunState.NeedsElevation);
                await _stateStore.SaveAsync(journal, cancellationToken);
                return new CwdBootstrapRunResult(CwdBootstrapRunState.NeedsElevation, "cwd_bootstrap_elevation_required", journal, elevationRequired);
            }

            // The install pass runs in manifest order over non-exact components only.
            foreach (var item in preflight.Where(item => !item.Exact))
            {
                // The Installing entry is saved before the runtime call. If the process dies
                // mid-install, the journal still shows which component was in flight.
                journal = SetEntry(journal, item.Component.ComponentId, CwdBootstrapComponentState.Installing, item.Detection.Version, item.Detection.PayloadSha256, ExistingToken(journal, item.Component.ComponentId), item.Detection.Installed ? "upgrading" : "installing", CwdBootstrapRunState.Pending);
                await _stateStore.SaveAsync(journal, cancellationToken);
                // The detected Installed flag tells the runtime whether this is an upgrade.
                var mutation = await _runtime.InstallOrUpgradeAsync(item.Component, item.Detection.Installed, cancellationToken);
                // A mutation that claims Changed must carry a safe rollback token. Changed is
                // recorded before Succeeded is checked, so a failed install that still altered the
                // component is rolled back.
                var validMutation = ValidInstallMutationShape(mutation);
                if (validMutation && mutation.Changed)
                {
                    changed.Add((item.Component, mutation.RollbackToken));
                }

                if (!validMutation || !mutation.Succeeded)
                {
                    // Rollback uses CancellationToken.None so the caller's token cannot cut the
                    // undo short.
                    return await FailAndRollbackAsync(journal, item.Component.ComponentId, "cwd_bootstrap_install_failed", changed, CancellationToken.None);
                }

                // Installed and then Verifying are saved as separate steps, so an interruption
                // shows whether verification had started. The new rollback token replaces the old
                // one here.
                journal = SetEntry(journal, item.Component.ComponentId, CwdBootstrapComponentState.Installed, item.Component.Version, item.Component.PayloadSha256, mutation.RollbackToken, item.Detection.Installed ? "upgraded" : "installed", CwdBootstrapRunState.Pending);
                await _stateStore.SaveAsync(journal, cancellationToken);
                journal = SetEntry(journal, item.Component.ComponentId, CwdBootstrapComponentState.Verifying, item.Component.Version, item.Component.PayloadSha256, mutation.RollbackToken, "verifying", CwdBootstrapRunState.Pending);
                await _stateStore.SaveAsync(journal, cancellationToken);
                var verification = await _runtime.VerifyAsync(item.Component, cancellationToken);
                if (!ValidVerification(verification) || !verification.Verified)
                {
                    return await FailAndRollbackAsync(journal, item.Component.ComponentId, "cwd_bootstrap_verification_failed", changed, CancellationToken.None);
                }

                journal = SetEntry(journal, item.Component.ComponentId, CwdBootstrapComponentState.Verified, item.Component.Version, item.Component.PayloadSha256, mutation.RollbackToken, "verified", CwdBootstrapRunState.Pending);
                await _stateStore.SaveAsync(journal, cancellationToken);
            }

            // Completed is reached only after every non-exact component has been verified.
            journal = WithRunState(journal, CwdBootstrapRunState.Completed);
            await _stateStore.SaveAsync(journal, cancellationToken);
            return Result(journal, "cwd_bootstrap_completed");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without rollback, so the journal stays at its last saved
            // state, for example an entry left Installing.
            throw;
        }
        catch (Exception)
        {
            // Any other runtime or store exception undoes the changed components. The empty
            // component id means no entry is marked Failed.
            return await FailAndRollbackAsync(journal, "", "cwd_bootstrap_runtime_exception", changed, CancellationToken.None);
        }
    }

    /// <summary>
    /// Needs a saved journal that matches the manifest. Without one it returns Unknown with the
    /// store's reason.
    /// </summary>
    public async Task<CwdBootstrapRunResult> RollbackAsync(CwdBootstrapManifestEnvelope envelope, CancellationToken cancellationToken)
    {
        var state = await LoadMatchingAsync(envelope, cancellationToken);
        if (!state.Valid || state.Journal is null)
        {
            return Unknown(state.Reason);
        }

        var journal = state.Journal;
        // Starts true and becomes false on any failed undo, which turns the final run state into
        // Unknown instead of RolledBack.
        var succeeded = true;
        // Components are walked in reverse manifest order to undo dependents first. Only Installed
        // or Verified entries with a token are undone. Entries left in Installing or Verifying state
        // by an interrupted run are skipped.
        foreach (var component in envelope.Manifest.Components.Reverse())
        {
            var entry = FindEntry(journal, component.ComponentId);
            if (entry is null || (entry.State != CwdBootstrapComponentState.Installed && entry.State != CwdBootstrapComponentState.Verified))
            {
                continue;
            }

            if (string.IsNullOrEmpty(entry.RollbackToken))
            {
                continue;
            }

            // While RollingBack, the entry keeps its detected values and token. Both detected
            // fields are cleared once the attempt ends.
            journal = SetEntry(journal, component.ComponentId, CwdBootstrapComponentState.RollingBack, entry.DetectedVersion, entry.DetectedPayloadSha256, entry.RollbackToken, "rolling_back", CwdBootstrapRunState.Pending);
            await _stateStore.SaveAsync(journal, cancellationToken);
            var rolledBack = false;
            try
            {
                var result = await _runtime.RollbackAsync(component, entry.RollbackToken, cancellationToken);
                // Success requires a well-formed result that reports Succeeded. A thrown exception
                // counts as failure, but cancellation propagates.
                rolledBack = ValidGeneralMutation(result) && result.Succeeded;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                rolledBack = false;
            }

            // A failed component does not stop the loop. The remaining components are still
            // attempted.
            succeeded &= rolledBack;
            // The rollback token stays on the entry whether the undo succeeded or not.
            journal = SetEntry(journal, component.ComponentId, rolledBack ? CwdBootstrapComponentState.RolledBack : CwdBootstrapComponentState.Unknown, "", "", entry.RollbackToken, rolledBack ? "rolled_back" : "rollback_failed", CwdBootstrapRunState.Pending);
            await _stateStore.SaveAsync(journal, cancellationToken);
        }

        journal = WithRunState(journal, succeeded ? CwdBootstrapRunState.RolledBack : CwdBootstrapRunState.Unknown);
        await _stateStore.SaveAsync(journal, cancellationToken);
        return Result(journal, succeeded ? "cwd_bootstrap_rolled_back" : "cwd_bootstrap_rollback_unknown");
    }

    /// <summary>
    /// Works without a saved journal, building a fresh one in memory. Detection runs for every
    /// component before anything is removed, and any invalid detection returns Unknown without
    /// saving.
    /// </summary>
    public async Task<CwdBootstrapRunResult> UninstallAsync(CwdBootstrapManifestEnvelope envelope, bool elevated, CancellationToken cancellationToken)
    {
        var state = await LoadMatchingAsync(envelope, cancellationToken);
        if (!state.Valid)
        {
            return Unknown(state.Reason);
        }

        // The fresh journal is saved only once a step changes it. If nothing is installed, the
        // only save is the final Uninstalled state.
        var journal = state.Journal ?? CreateOrResumeJournal(envelope, null);
        var installed = new List<CwdBootstrapComponent>();
        foreach (var component in envelope.Manifest.Components)
        {
            var detection = await _runtime.DetectAsync(component, cancellationToken);
            if (!ValidDetection(detection))
            {
                return Unknown("cwd_bootstrap_detection_invalid");
            }

            if (detection.Installed)
            {
                installed.Add(component);
            }
        }

        // Only installed elevated components need elevation. Unlike InitializeAsync, this early
        // return does not save the journal.
        var elevationRequired = installed.Where(item => item.Permission == CwdBootstrapPermission.Elevated).Select(item => item.ComponentId).ToArray();
        if (!elevated && elevationRequired.Length > 0)
        {
            return new CwdBootstrapRunResult(CwdBootstrapRunState.NeedsElevation, "cwd_bootstrap_elevation_required", journal, elevationRequired);
        }

        var succeeded = true;
        // Installed components are removed in reverse manifest order.
        foreach (var component in installed.AsEnumerable().Reverse())
        {
            journal = SetEntry(journal, component.ComponentId, CwdBootstrapComponentState.Uninstalling, component.Version, component.PayloadSha256, ExistingToken(journal, component.ComponentId), "uninstalling", CwdBootstrapRunState.Pending);
            await _stateStore.SaveAsync(journal, cancellationToken);
            var uninstalled = false;
            try
            {
                var result = await _runtime.UninstallAsync(component, cancellationToken);
                uninstalled = ValidGeneralMutation(result) && result.Succeeded;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                uninstalled = false;
            }

            succeeded &= uninstalled;
            // The rollback token is cleared after every attempt, including a failed one.
            journal = SetEntry(journal, component.ComponentId, uninstalled ? CwdBootstrapComponentState.Uninstalled : CwdBootstrapComponentState.Unknown, "", "", "", uninstalled ? "uninstalled" : "uninstall_failed", CwdBootstrapRunState.Pending);
            await _stateStore.SaveAsync(journal, cancellationToken);
        }

        journal = WithRunState(journal, succeeded ? CwdBootstrapRunState.Uninstalled : CwdBootstrapRunState.Unknown);
        await _stateStore.SaveAsync(journal, cancellationToken);
        return Result(journal, succeeded ? "cwd_bootstrap_uninstalled" : "cwd_bootstrap_uninstall_unknown");
    }

    /// <summary>
    /// Marks the failing component Failed when an id is given, then undoes changed components
    /// newest first. Each undo goes from RollingBack to RolledBack, or to Unknown on failure. The
    /// run state stays FailedRolledBack whatever the undo outcomes, so per-component failures show
    /// only in the entries. Returns the original failure reason.
    /// </summary>
    private async Task<CwdBootstrapRunResult> FailAndRollbackAsync(
        CwdBootstrapJournal journal,
        string failedComponentId,
        string failureReason,
        IReadOnlyList<(CwdBootstrapComponent Component, string RollbackToken)> changed,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrEmpty(failedComponentId))
        {
            var entry = FindEntry(journal, failedComponentId);
            // Keeps the entry's existing detected values and token. A missing entry yields empty
            // strings.
            journal = SetEntry(journal, failedComponentId, CwdBootstrapComponentState.Failed, entry?.DetectedVersion ?? "", entry?.DetectedPayloadSha256 ?? "", entry?.RollbackToken ?? "", failureReason, CwdBootstrapRunState.FailedRolledBack);
            await _stateStore.SaveAsync(journal, cancellationToken);
        }

        foreach (var item in changed.Reverse())
        {
            var current = FindEntry(journal, item.Component.ComponentId);
            // Prefers the journal's detected values and falls back to the manifest's version and
            // hash.
            journal = SetEntry(journal, item.Component.ComponentId, CwdBootstrapComponentState.RollingBack, current?.DetectedVersion ?? item.Component.Version, current?.DetectedPayloadSha256 ?? item.Component.PayloadSha256, item.RollbackToken, "rolling_back", CwdBootstrapRunState.FailedRolledBack);
            await _stateStore.SaveAsync(journal, cancellationToken);
            var rolledBack = false;
            try
            {
                var result = await _runtime.RollbackAsync(item.Component, item.RollbackToken, cancellationToken);
                rolledBack = ValidGeneralMutation(result) && result.Succeeded;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                rolledBack = false;
            }

            journal = SetEntry(journal, item.Component.ComponentId, rolledBack ? CwdBootstrapComponentState.RolledBack : CwdBootstrapComponentState.Unknown, "", "", item.RollbackToken, rolledBack ? "rolled_back" : "rollback_failed", CwdBootstrapRunState.FailedRolledBack);
            await _stateStore.SaveAsync(journal, cancellationToken);
        }

        journal = WithRunState(journal, CwdBootstrapRunState.FailedRolledBack);
        await _stateStore.SaveAsync(journal, cancellationToken);
        return Result(journal, failureReason);
    }

    /// <summary>
    /// Passes the store result through unchanged when it is invalid or has no journal. A journal
    /// for another manifest becomes an invalid result with a mismatch reason.
    /// </summary>
    private async Task<CwdBootstrapStateLoadResult> LoadMatchingAsync(CwdBootstrapManifestEnvelope envelope, CancellationToken cancellationToken)
    {
        if (!CwdBootstrapManifestPolicy.TryValidate(envelope, out var manifestReason))
        {
            return new CwdBootstrapStateLoadResult(false, manifestReason, null);
        }

        var state = await _stateStore.LoadAsync(cancellationToken);
        if (!state.Valid || state.Journal is null)
        {
            return state;
        }

        return MatchesEnvelopeAndComponents(state.Journal, envelope)
            ? state
            : new CwdBootstrapStateLoadResult(false, "cwd_bootstrap_state_manifest_mismatch", null);
    }

    /// <summary>
    /// Entries follow manifest order. A prior entry with the same id is reused as is, and any other
    /// component gets a fresh Pending entry. The run state resets to Pending even when resuming
    /// NeedsElevation. ToDictionary throws if the prior journal repeats a component id. A new run
    /// id is built from the current UTC time down to milliseconds.
    /// </summary>
    private CwdBootstrapJournal CreateOrResumeJournal(CwdBootstrapManifestEnvelope envelope, CwdBootstrapJournal? existing)
    {
        var now = _timeProvider.GetUtcNow();
        var prior = existing?.Entries.ToDictionary(entry => entry.ComponentId, StringComparer.Ordinal) ??
            new Dictionary<string, CwdBootstrapJournalEntry>(StringComparer.Ordinal);
        var entries = envelope.Manifest.Components.Select(component =>
            prior.TryGetValue(component.ComponentId, out var entry)
                ? entry
                : new CwdBootstrapJournalEntry(component.ComponentId, CwdBootstrapComponentState.Pending, "", "", "", "pending", now)).ToArray();
        return new CwdBootstrapJournal(
            envelope.Manifest.ManifestId,
            envelope.Manifest.ManifestVersion,
            envelope.ManifestSha256,
            existing?.RunId ?? $"run-{now:yyyyMMddHHmmssfff}",
            CwdBootstrapRunState.Pending,
            entries,
            now);
    }

    /// <summary>
    /// Replaces the entry whose id matches with a new one stamped now, and sets the run state on
    /// every call. If no entry matches, the entries stay the same but the state and UpdatedAt still
    /// change.
    /// </summary>
    private CwdBootstrapJournal SetEntry(
        CwdBootstrapJournal journal,
        string componentId,
        CwdBootstrapComponentState state,
        string detectedVersion,
        string detectedSha256,
        string rollbackToken,
        string reason,
        CwdBootstrapRunState runState)
    {
        var updated = new CwdBootstrapJournalEntry(componentId, state, detectedVersion, detectedSha256, rollbackToken, reason, _timeProvider.GetUtcNow());
        return journal with
        {
            State = runState,
            Entries = journal.Entries.Select(entry => string.Equals(entry.ComponentId, componentId, StringComparison.Ordinal) ? updated : entry).ToArray(),
            UpdatedAt = _timeProvider.GetUtcNow()
        };
    }

    /// <summary>
    /// Changes only the run state and timestamp and leaves the entries untouched.
    /// </summary>
    private CwdBootstrapJournal WithRunState(CwdBootstrapJournal journal, CwdBootstrapRunState state)
    {
        return journal with { State = state, UpdatedAt = _timeProvider.GetUtcNow() };
    }

    /// <summary>
    /// The component comparison is order-sensitive: the same ids in a different order do not match.
    /// </summary>
    private static bool MatchesEnvelopeAndComponents(CwdBootstrapJournal journal, CwdBootstrapManifestEnvelope envelope)
    {
        return string.Equals(journal.ManifestId, envelope.Manifest.ManifestId, StringComparison.Ordinal) &&
            string.Equals(journal.ManifestVersion, envelope.Manifest.ManifestVersion, StringComparison.Ordinal) &&
            string.Equals(journal.ManifestSha256, envelope.ManifestSha256, StringComparison.Ordinal) &&
            journal.Entries.Select(entry => entry.ComponentId).SequenceEqual(envelope.Manifest.Components.Select(component => component.ComponentId), StringComparer.Ordinal);
    }

    private static bool ValidPreparation(CwdBootstrapPreparation preparation, CwdBootstrapComponent component)
    {
        return preparation.Available &&
            string.Equals(preparation.PayloadSha256, component.PayloadSha256, StringComparison.Ordinal) &&
            SafeReason(preparation.Reason);
    }

    /// <summary>
    /// For example, Installed = false with a version "1.0" is rejected, as is Installed = true with
    /// an empty hash.
    /// </summary>
    private static bool ValidDetection(CwdBootstrapDetection detection)
    {
        if (!SafeReason(detection.Reason))
        {
            return false;
        }

        return detection.Installed
            ? CwdBootstrapManifestPolicy.IsVersion(detection.Version) && CwdBootstrapManifestPolicy.IsSha256(detection.PayloadSha256)
            : string.IsNullOrEmpty(detection.Version) && string.IsNullOrEmpty(detection.PayloadSha256);
    }

    private static bool ValidVerification(CwdBootstrapVerification verification)
    {
        return SafeReason(verification.Reason);
    }

    /// <summary>
    /// Used after install, where a Changed mutation must carry a rollback token.
    /// </summary>
    private static bool ValidInstallMutationShape(CwdBootstrapMutation mutation)
    {
        return SafeReason(mutation.Reason) && (!mutation.Changed || CwdBootstrapManifestPolicy.IsSafeId(mutation.RollbackToken));
    }

    /// <summary>
    /// Used for rollback and uninstall, where a Changed mutation may carry no token.
    /// </summary>
    private static bool ValidGeneralMutation(CwdBootstrapMutation mutation)
    {
        return SafeReason(mutation.Reason) && (!mutation.Changed || string.IsNullOrEmpty(mutation.RollbackToken) || CwdBootstrapManifestPolicy.IsSafeId(mutation.RollbackToken));
    }

    /// <summary>
    /// An empty reason is rejected before the identifier check.
    /// </summary>
    private static bool SafeReason(string reason)
    {
        return !string.IsNullOrEmpty(reason) && CwdBootstrapManifestPolicy.IsSafeId(reason);
    }

    /// <summary>
    /// Returns the first entry with an ordinally equal id, or null when there is none.
    /// </summary>
    private static CwdBootstrapJournalEntry? FindEntry(CwdBootstrapJournal journal, string componentId)
    {
        return journal.Entries.FirstOrDefault(entry => string.Equals(entry.ComponentId, componentId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Gives an empty token when the component has no entry.
    /// </summary>
    private static string ExistingToken(CwdBootstrapJournal journal, string componentId)
    {
        return FindEntry(journal, componentId)?.RollbackToken ?? "";
    }

    /// <summary>
    /// The run state comes from the journal, and the list of components needing elevation is empty.
    /// </summary>
    private static CwdBootstrapRunResult Result(CwdBootstrapJournal journal, string reason)
    {
        return new CwdBootstrapRunResult(journal.State, reason, journal, []);
    }

    /// <summary>
    /// Carries no journal, so callers cannot tell which components were touched.
    /// </summary>
    private static CwdBootstrapRunResult Unknown(string reason)
    {
        return new CwdBootstrapRunResult(CwdBootstrapRunState.Unknown, reason, null, []);
    }

    /// <summary>
    /// Preflight result per component, with Exact marking components the install pass skips.
    /// </summary>
    private sealed record PreflightComponent(CwdBootstrapComponent Component, CwdBootstrapDetection Detection, bool Exact);

    /// <summary>
    /// Whitespace-only values count as blank.
    /// </summary>
    private static string BlankTo(string value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }
}
