/*
 * The desktop side of the browser sign-in: a plan with the browser URL that carries a local
 * callback address and a one-time nonce, and a listener on 127.0.0.1 that waits for the browser
 * to come back with that nonce and the account fields, which are merged into the account config.
 */
using System.Net;
using System.Security.Cryptography;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public static class DesktopAccountLoginCoordinator
{
    public static DesktopAccountLoginPlan CreatePlan(AccountConfig account, string? nonce, int callbackPort)
    {
        var resolvedNonce = string.IsNullOrWhiteSpace(nonce) ? Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() : nonce;
        var callbackUrl = $"http://127.0.0.1:{callbackPort}/callback/";
        var signInUrl = string.IsNullOrWhiteSpace(account.DesktopSignInUrl) ? account.SignInUrl : account.DesktopSignInUrl;
        var separator = signInUrl.Contains('?') ? '&' : '?';
        var browserUrl = $"{signInUrl}{separator}callback={Uri.EscapeDataString(callbackUrl)}&nonce={resolvedNonce}";
        return new DesktopAccountLoginPlan(browserUrl, callbackUrl, resolvedNonce, callbackPort);
    }

    /// <summary>
    /// Null when the wait times out or is cancelled. Callbacks without the plan's nonce are
    /// refused and the wait goes on.
    /// </summary>
    public static async Task<AccountConfig?> WaitForCallbackAsync(
        DesktopAccountLoginPlan plan,
        AccountConfig account,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(plan.CallbackUrl);
        try
        {
            listener.Start();
        }
        catch (HttpListenerException exception)
        {
            throw new IOException(exception.Message, exception);
        }

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        using var registration = timeoutSource.Token.Register(listener.Stop);
        while (!timeoutSource.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
                return null;
            }

            var query = context.Request.QueryString;
            var accepted = string.Equals(query["nonce"], plan.Nonce, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(query["email"]);
            context.Response.StatusCode = accepted ? 200 : 400;
            await using (var writer = new StreamWriter(context.Response.OutputStream))
            {
                await writer.WriteAsync(accepted ? "Signed in. You can return to LCwd." : "Sign-in callback refused.");
            }

            if (accepted)
            {
                return account with
                {
                    SignedIn = true,
                    Email = query["email"]!,
                    Plan = string.IsNullOrWhiteSpace(query["plan"]) ? account.Plan : query["plan"]!,
                    Status = string.IsNullOrWhiteSpace(query["status"]) ? account.Status : query["status"]!,
                    LastAuthenticatedAt = DateTimeOffset.Now
                };
            }
        }

        return null;
    }
}
