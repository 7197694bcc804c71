/*
 * Pairs a primary page with the label shown for it in navigation.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed record CwdNavigationViewItem(CwdPrimaryPage Page, string Label);
