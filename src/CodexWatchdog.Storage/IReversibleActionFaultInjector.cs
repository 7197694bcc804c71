/*
 * Contract for a hook that is called after a reversible action changes the file at a target path.
 */
namespace CodexWatchdog.Storage;

public interface IReversibleActionFaultInjector
{
    void AfterMutation(string targetPath);
}
