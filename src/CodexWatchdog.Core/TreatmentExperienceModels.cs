using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

public interface ITreatmentExperienceStore
{
    bool TryAppend(TreatmentExperienceRecord record);

    IReadOnlyList<TreatmentExperienceRecord> ReadAll();
}

/// <summary>Owner-scoped, append-only local experience facts that never identify the monitored system.</summary>
public interface ILobsterTreatmentExperienceStore
{
    bool TryAppend(LobsterTreatmentExperienceRecord record);

    IReadOnlyList<LobsterTreatmentExperienceRecord> ReadAll();
}
