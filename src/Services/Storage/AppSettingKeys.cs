/*
 * Key names for the boolean flags stored through ISettingsStore.
 */
namespace BeltaVex.Services.Storage;

/// <summary>설정 플래그 키.</summary>
public static class AppSettingKeys
{
    public const string AutoStartBidding = "AutoStartBidding";
}
