/*
 * Maps an account to one of the two presets and checks the built-in tester exemption first, so
 * that exemption wins even for a signed-in paid account.
 */
namespace CodexWatchdog.Core;

public static class ProductEntitlementResolver
{
    public static ProductEntitlement FromAccount(AccountConfig account)
    {
        if (AccountIdentityPolicy.IsBuiltInFreeTester(account.Email))
        {
            return ProductEntitlement.Free;
        }

        return account.SignedIn
            && IsProEntitledStatus(account.Status)
            && string.Equals(account.Plan, ProductEntitlement.ProActive.Plan, StringComparison.OrdinalIgnoreCase)
            ? ProductEntitlement.ProActive
            : ProductEntitlement.Free;
    }

    /// <summary>
    /// Matching ignores case, so "Tester" or "ACTIVE" qualify, while null or any other status gives
    /// false.
    /// </summary>
    private static bool IsProEntitledStatus(string status)
    {
        return string.Equals(status, "active", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "tester", StringComparison.OrdinalIgnoreCase);
    }
}
