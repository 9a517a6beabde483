namespace DorvaRo.Domain.Entities;

/// <summary>Where the inspector reads health messages from.</summary>
public enum HealthMessageInput
{
    /// <summary>A single file.</summary>
    File,
    /// <summary>Every file in a folder (matching the optional extension filter).</summary>
    Folder,
    /// <summary>A text column of an existing saved connection profile.</summary>
    DatabaseColumn
}
