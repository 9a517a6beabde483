using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DorvaRo.Infrastructure.Update;

/// <summary>
/// The release descriptor published by the update service. Property names
/// are camelCase on the wire, hence the explicit JsonPropertyName attributes.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("product")]
    public string Product { get; set; } = "";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    /// <summary>
    /// Null when the manifest omits the field.
    /// </summary>
    [JsonPropertyName("releasedUtc")]
    public DateTimeOffset? ReleasedUtc { get; set; }

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    /// <summary>
    /// Exe and Zip are each null when that artifact is not listed, so callers must check before
    /// use.
    /// </summary>
    [JsonPropertyName("exe")]
    public UpdateFile? Exe { get; set; }

    [JsonPropertyName("zip")]
    public UpdateFile? Zip { get; set; }

    [JsonPropertyName("downloadAuthUrl")]
    public string DownloadAuthUrl { get; set; } = "";

    [JsonPropertyName("releaseNotesUrl")]
    public string ReleaseNotesUrl { get; set; } = "";
}

/// <summary>
/// The list of release descriptors published by the update service.
/// </summary>
public sealed class UpdateVersionList
{
    /// <summary>
    /// A missing "versions" key leaves the empty list rather than null.
    /// </summary>
    [JsonPropertyName("versions")]
    public List<UpdateManifest> Versions { get; set; } = [];
}

/// <summary>
/// One published artifact: its size, SHA-256 digest and file name, as given in the manifest.
/// </summary>
public sealed class UpdateFile
{
    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
}
