namespace DorvaRo.Localization;

/// <summary>Resource keys shared by several assemblies, named for their texts in the English resource
/// (<c>DorvaRo.Localization.Strings</c>).</summary>
public static partial class Strings
{
    public static string IntDf_PulsarConnectFailed() => nameof(IntDf_PulsarConnectFailed);
}
