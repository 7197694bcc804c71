/*
 * Immutable records carry capture settings and per-account status: each account nests a storage
 * and a download observation, a view lists accounts alongside a shared interval, pause flag and
 * revision, and an update repeats those three settings without accounts.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CodexWatchdog.App.Integrations;

public sealed record LcptStorageObservation(
    string State,
    string? Location,
    DateTimeOffset? ObservedAt);

public sealed record LcptDownloadObservation(
    string State,
    decimal? ThresholdMb,
    DateTimeOffset? ObservedAt,
    string? Hint);

public sealed record LcptCaptureAccount(
    string AccountId,
    string DisplayName,
    bool Selected,
    long ScopeRevision,
    long ScopeCount,
    LcptReadiness Readiness,
    LcptStorageObservation Storage,
    LcptDownloadObservation Downloads);

/// <summary>
/// Generated record equality compares Accounts by reference, so two views with identical account
/// contents are unequal unless they share the same list instance.
/// </summary>
public sealed record LcptCaptureView(
    int IntervalSeconds,
    bool Paused,
    long CaptureRevision,
    IReadOnlyList<LcptCaptureAccount> Accounts);

public sealed record LcptCaptureUpdate(
    int IntervalSeconds,
    bool Paused,
    long CaptureRevision);

public sealed record LcptRecoveryStep(
    string Tool,
    string State,
    string Phase,
    string? ReasonCode);
