/*
 * Opens a package by path and returns a bool reporting whether opening succeeded.
 */
namespace CodexWatchdog.App.ViewModels
{
    public interface IUpgradePackageLauncher
    {
        bool Open(string packagePath);
    }
}
