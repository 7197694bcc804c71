/*
 * Maps each product feature to an access decision for an account. The local monitoring, alert,
 * queue, recovery, diagnostic and planning features are always allowed. Multi-device workspace use
 * requires sign-in, and a denial points to the account's sign-in URL. Any value not listed is
 * denied with no required action.
 */
namespace CodexWatchdog.Core;

public sealed record ProductAccessDecision(
    bool Allowed,
    ProductAccessRequiredAction RequiredAction = ProductAccessRequiredAction.None,
    string Reason = "",
    string RedirectUrl = "")
{
    /// <summary>
    /// One shared allow decision, whose defaults leave no action and an empty reason and URL.
    /// </summary>
    public static ProductAccessDecision Allow { get; } = new(Allowed: true);
}

public static class ProductAccessPolicy
{
    public static ProductAccessDecision Evaluate(AccountConfig account, ProductFeature feature)
    {
        return feature switch
        {
            ProductFeature.LocalMonitoring or
            ProductFeature.WatchdogAlerts or
            ProductFeature.CodexThreadMonitoring or
            ProductFeature.QueueAutomation or
            ProductFeature.LocalRecovery or
            ProductFeature.DiagnosticPackaging or
            ProductFeature.ForceClosePlanning => ProductAccessDecision.Allow,
            ProductFeature.MultiDeviceWorkspace when !account.SignedIn =>
                new ProductAccessDecision(
                    Allowed: false,
                    RequiredAction: ProductAccessRequiredAction.SignIn,
                    Reason: "Sign in required to use multi-device/workspace features.",
                    RedirectUrl: account.SignInUrl),
            ProductFeature.MultiDeviceWorkspace => ProductAccessDecision.Allow,
            _ => new ProductAccessDecision(
                Allowed: false,
                RequiredAction: ProductAccessRequiredAction.None,
                Reason: "Unknown product feature.")
        };
    }
}
