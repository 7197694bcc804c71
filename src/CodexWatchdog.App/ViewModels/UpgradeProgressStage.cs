/*
 * Internal order of upgrade progress stages, from Check (0) through Install (4).
 */
namespace CodexWatchdog.App.ViewModels
{
    internal enum UpgradeProgressStage
    {
        Check,
        Download,
        Verify,
        Prepare,
        Install
    }
}
