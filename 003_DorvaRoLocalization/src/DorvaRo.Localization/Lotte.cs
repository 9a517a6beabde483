// Restores a holder of resource keys that the program (DorvaRo) names in full, from its call sites.

namespace DorvaRo.Localization;

/// <summary>Resource keys of the connection test and the open-profile dialog; each member is its own key.</summary>
public static class Lotte
{
    public const string _DorvaRo = nameof(_DorvaRo);
    public const string open = nameof(open);
    public const string cancel = nameof(cancel);
    public const string ready = nameof(ready);
    public const string test__profile__0__ = nameof(test__profile__0__);
    public const string connection_successful = nameof(connection_successful);
    public const string connection_test_failed__0__ = nameof(connection_test_failed__0__);
}
