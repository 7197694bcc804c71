/*
 * Builds the account panel texts from an account config. Entitlements are resolved once, and each
 * feature row asks the access policy for a decision. ResolveFeatureText turns that decision into
 * either the row's enabled text or a denial text. The plan text is always "Free" and the upgrade
 * button is always hidden. Only the signed-in flag changes the status, email and widget texts.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed record AccountStatusSummaryViewModel(
    bool SignedIn,
    string EmailText,
    string PlanText,
    string StatusText,
    string WidgetText,
    string SignInUrl,
    string AccountUrl,
    string HistoryAccessText,
    string BomAccessText,
    string MethodPackAccessText,
    string WorkspaceAccessText,
    bool ShowUpgradeButton,
    ProductEntitlement Entitlement)
{
    public static AccountStatusSummaryViewModel FromConfig(AccountConfig account)
    {
        var config = ProductEntitlementResolver.FromAccount(account);
        var stateText = account.SignedIn ? "Signed in" : "Not signed in";
        // A signed-in account with a blank email still shows "Not signed in".
        var emailText = account.SignedIn && !string.IsNullOrWhiteSpace(account.Email)
            ? account.Email
            : "Not signed in";
        var planText = "Free";
        var widgetText = account.SignedIn ? "Free" : "Login";
        var historyText = ResolveFeatureText(
            ProductAccessPolicy.Evaluate(account, ProductFeature.HistoricalData),
            "History enabled");
        var bomText = ResolveFeatureText(
            ProductAccessPolicy.Evaluate(account, ProductFeature.BomForCodex),
            "BoM enabled");
        var methodText = ResolveFeatureText(
            ProductAccessPolicy.Evaluate(account, ProductFeature.BomMethodUpdates),
            "Method updates enabled");
        var workspaceText = ResolveFeatureText(
            ProductAccessPolicy.Evaluate(account, ProductFeature.MultiDeviceWorkspace),
            config.MaxDevicesOrWorkspaces > 0
                ? $"{config.MaxDevicesOrWorkspaces:N0} devices/workspaces"
                : "Workspace enabled");

        return new AccountStatusSummaryViewModel(
            account.SignedIn,
            emailText,
            planText,
            stateText,
            widgetText,
            account.SignInUrl,
            ResolveAccountUrl(account.SignInUrl),
            historyText,
            bomText,
            methodText,
            workspaceText,
            ShowUpgradeButton: false,
            config);
    }

    /// <summary>
    /// Combining an absolute URI with the rooted path "/account" keeps only the scheme, host and
    /// port, replacing the original path and query. A relative or unparsable value is passed
    /// through unchanged.
    /// </summary>
    private static string ResolveAccountUrl(string signInUrl)
    {
        return Uri.TryCreate(signInUrl, UriKind.Absolute, out var uri)
            ? new Uri(uri, "/account").AbsoluteUri
            : signInUrl;
    }

    private static string ResolveFeatureText(ProductAccessDecision decision, string allowedText)
    {
        if (decision.Allowed)
        {
            return allowedText;
        }

        // A denial that needs sign-in or an upgrade gets a fixed short text. Any other required
        // action shows the policy's own reason string.
        return decision.RequiredAction switch
        {
            ProductAccessRequiredAction.SignIn => "Sign in required",
            ProductAccessRequiredAction.Upgrade => "Unavailable",
            _ => decision.Reason,
        };
    }
}
