namespace CodexWatchdog.Core;

/// <summary>
/// 首装三问偏好的 fail-closed 读取结果。
/// </summary>
public sealed record CwdFirstRunPreferenceLoadResult(
    bool Valid,
    string Reason,
    CwdFirstRunPreferences? Preferences,
    CwdFirstRunPreferenceSource Source);
