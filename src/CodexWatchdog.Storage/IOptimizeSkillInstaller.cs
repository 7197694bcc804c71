/*
 * Declares the possible install outcomes and the contract for installing or updating the optimize
 * skill from a request.
 */
namespace CodexWatchdog.Storage;

public enum OptimizeSkillInstallState
{
    Installed,
    Updated,
    AlreadyCurrent,
    ConflictBackedUp
}

public interface IOptimizeSkillInstaller
{
    OptimizeSkillInstallResult InstallOrUpdate(OptimizeSkillInstallRequest request);
}
