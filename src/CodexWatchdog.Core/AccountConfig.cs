/*
 * Account settings start signed out on the free plan; the tester account is built from those
 * defaults, and the identity check compares against the same tester email constant.
 */
namespace CodexWatchdog.Core;

public sealed record AccountConfig
{
    public bool SignedIn { get; init; }
    public string Email { get; init; } = "";
    public string Plan { get; init; } = "free";
    public string Status { get; init; } = "signed_out";
    public string SignInUrl { get; init; } = "https://portal.example/account/signin";
    public string DesktopSignInUrl { get; init; } = "https://portal.example/desktop/login";
    public string BillingUrl { get; init; } = "https://portal.example/account/billing";
    public DateTimeOffset? LastAuthenticatedAt { get; init; }

    public static AccountConfig CreateDefault() => new();
}

public static class TestAccountDefaults
{
    public const string Email = "tester@portal.example";
    public const string Plan = "free";
    public const string Status = "tester";

    /// <summary>
    /// Only the sign-in fields change, so the service links keep their defaults; without a time,
    /// the current local time is stamped.
    /// </summary>
    public static AccountConfig CreateAccount(DateTimeOffset? authenticatedAt = null) =>
        AccountConfig.CreateDefault() with
        {
            SignedIn = true,
            Email = Email,
            Plan = Plan,
            Status = Status,
            LastAuthenticatedAt = authenticatedAt ?? DateTimeOffset.Now
        };
}

public static class AccountIdentityPolicy
{
    /// <summary>
    /// Trimming plus a case-insensitive ordinal comparison lets a padded or upper-case tester email
    /// match; a null email throws on Trim.
    /// </summary>
    public static bool IsBuiltInFreeTester(string email) =>
        string.Equals(email.Trim(), TestAccountDefaults.Email, StringComparison.OrdinalIgnoreCase);
}
