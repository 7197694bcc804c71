/*
 * Decides which peer actions a view allows to be previewed and maps each action to its wire code;
 * the records pair a preview's view with its confirmation id, and an action with a label.
 */
using System;

namespace CodexWatchdog.App.Integrations;

public sealed record LcptPeerPreview(LcptPeerView View, string ConfirmationId);
public sealed record LcptPeerActionChoice(LcptPeerAction Action, string Label);

public static class LcptPeersActions
{
    /// <summary>
    /// An undefined enum value, such as a cast integer, throws LcptPanelException with
    /// invalid_host_panel_request.
    /// </summary>
    public static string Code(LcptPeerAction action) => action switch {
        LcptPeerAction.Enable => "enable",
        LcptPeerAction.Disable => "disable",
        LcptPeerAction.Authorize => "authorize",
        LcptPeerAction.Prepare => "prepare",
        LcptPeerAction.Enqueue => "enqueue",
        LcptPeerAction.Send => "send",
        LcptPeerAction.Recover => "recover",
        _ => throw new LcptPanelException("invalid_host_panel_request", false)
    };

    public static bool CanPreview(LcptPeerView? view, LcptPeerAction action)
    {
        if (view is null || view.Permissions?.View != true || view.RemoteCompleted) return false;
        if (action == LcptPeerAction.Enable) return view.Permissions.Manage && view.PeerState == "disabled";
        if (action == LcptPeerAction.Disable) return view.Permissions.Manage && (view.PeerState is "available" or "unconfigured");
        if (action == LcptPeerAction.Recover) return view.Permissions.Recover;
        // Authorize, Prepare, Enqueue and Send also need an available peer, met card requirements
        // and a generic or profile_only profile.
        bool dependent = view.PeerState == "available" && view.Card.RequirementsMet &&
             view.ProfileState is "generic" or "profile_only";
        if (!dependent) return false;
        // The four form a sequence; for example, an authorized view with a package and no dispatch
        // allows Enqueue and Authorize but not Prepare or Send.
        return action switch {
            LcptPeerAction.Authorize => view.Permissions.Export && view.Permissions.Send
                && view.Dispatch is null or { State: "queued" },
            LcptPeerAction.Prepare => view.Permissions.Export && view.Authorized
                && view.Package is null && view.Dispatch is null,
            LcptPeerAction.Enqueue => view.Permissions.Export && view.Authorized
                && view.Package is not null && view.Dispatch is null,
            LcptPeerAction.Send => view.Permissions.Send && view.Authorized
                && view.Package is not null && view.Dispatch?.State == "queued",
            _ => false
        };
    }
}
