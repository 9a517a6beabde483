namespace DorvaRo.Application.Services.Integration;

/// <summary>Setting keys shared by the destinations that write into a saved connection profile.</summary>
internal static class WellKnown
{
    internal static class Keys
    {
        /// <summary>The profile picker's value: the saved profile's name.</summary>
        public const string ConnectionProfileId = "profile";

        /// <summary>The environment of the picked profile, stored beside it by the picker.</summary>
        public const string ConnectionProfileName = "profileEnvironment";
    }
}
