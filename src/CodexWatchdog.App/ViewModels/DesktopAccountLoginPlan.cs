/*
 * Carries the four values of a browser-based account login as an immutable record: a browser URL,
 * a callback URL with its port, and a nonce.
 */
namespace CodexWatchdog.App.ViewModels;

public sealed record DesktopAccountLoginPlan
{
    public DesktopAccountLoginPlan(
        string BrowserUrl,
        string CallbackUrl,
        string Nonce,
        int CallbackPort)
    {
        this.BrowserUrl = BrowserUrl;
        this.CallbackUrl = CallbackUrl;
        this.Nonce = Nonce;
        this.CallbackPort = CallbackPort;
    }

    public string BrowserUrl { get; init; }
    public string CallbackUrl { get; init; }
    public string Nonce { get; init; }
    public int CallbackPort { get; init; }

    /// <summary>
    /// Enables positional unpacking, as in var (browser, callback, nonce, port) = plan, in
    /// constructor order.
    /// </summary>
    public void Deconstruct(
        out string BrowserUrl,
        out string CallbackUrl,
        out string Nonce,
        out int CallbackPort)
    {
        BrowserUrl = this.BrowserUrl;
        CallbackUrl = this.CallbackUrl;
        Nonce = this.Nonce;
        CallbackPort = this.CallbackPort;
    }
}
