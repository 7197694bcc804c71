/*
 * Defines the seams a bootstrap flow uses to act on one component at a time and to persist its
 * progress. Each runtime step takes the component and a cancellation token. The journal and the
 * first-run preferences are each loaded through a result object and saved whole.
 */
using System.Security.Cryptography;

namespace CodexWatchdog.Core;

public interface ICwdBootstrapRuntime
{
    Task<CwdBootstrapPreparation> PrepareAsync(CwdBootstrapComponent component, CancellationToken cancellationToken);
    Task<CwdBootstrapDetection> DetectAsync(CwdBootstrapComponent component, CancellationToken cancellationToken);
    /// <summary>
    /// One call serves both paths, and isUpgrade says which is meant; the result type is shared
    /// with rollback and uninstall.
    /// </summary>
    Task<CwdBootstrapMutation> InstallOrUpgradeAsync(CwdBootstrapComponent component, bool isUpgrade, CancellationToken cancellationToken);
    Task<CwdBootstrapVerification> VerifyAsync(CwdBootstrapComponent component, CancellationToken cancellationToken);
    Task<CwdBootstrapMutation> RollbackAsync(CwdBootstrapComponent component, string rollbackToken, CancellationToken cancellationToken);
    Task<CwdBootstrapMutation> UninstallAsync(CwdBootstrapComponent component, CancellationToken cancellationToken);
}

public interface ICwdBootstrapStateStore
{
    Task<CwdBootstrapStateLoadResult> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(CwdBootstrapJournal journal, CancellationToken cancellationToken);
}

public interface ICwdFirstRunPreferenceStore
{
    Task<CwdFirstRunPreferenceLoadResult> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(CwdFirstRunPreferences preferences, CancellationToken cancellationToken);
}
