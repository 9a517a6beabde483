namespace DorvaRo.Application.Services.Health;

public enum Hl7Unreadable
{
    /// <summary>
    /// None is 0, the default, and its label carries no problem text.
    /// </summary>
    None,
    NotHl7,
    NoFieldSeparator,
    NotFhir,
    /// <summary>
    /// This is kept apart from NotFhir because the text was recognised as HL7 v2 by its leading
    /// MSH.
    /// </summary>
    Hl7InsteadOfFhir,
    NotTiss,
    /// <summary>A TISS text with several top-level elements: it was wrapped and its first element read.</summary>
    MalformedXml,
    /// <summary>A TISS message without a cabecalho, so without its version.</summary>
    VersionNotSaid,
    /// <summary>A TISS cabecalho whose version element is blank.</summary>
    VersionBlank,
    /// <summary>An ESF whose epilogo carries no hash.</summary>
    BackupNoDigest,
    /// <summary>An ESF whose content does not answer the hash its epilogo carries.</summary>
    BackupBadDigest,
}

/// <summary>The problem text each reason is reported with.</summary>
public static class Hl7UnreadableLabels
{
    /// <summary>
    /// The discard arm returns the member's own name, so a reason added without its own arm still
    /// reports text instead of throwing. Every listed member except None has a sentence here.
    /// </summary>
    public static string Label(this Hl7Unreadable reason) => reason switch
    {
        Hl7Unreadable.None => "",
        Hl7Unreadable.NotHl7 => "The text is not an HL7 v2 message.",
        Hl7Unreadable.NoFieldSeparator => "MSH does not declare a usable field separator and encoding characters.",
        Hl7Unreadable.NotFhir => "The text is not a FHIR resource.",
        Hl7Unreadable.Hl7InsteadOfFhir => "The text is an HL7 v2 message (it starts with MSH), not an XML or JSON document.",
        Hl7Unreadable.NotTiss => "The text is not XML, so it holds no TISS guide.",
        Hl7Unreadable.MalformedXml => "The XML is not well-formed (several top-level elements); its first element was read.",
        Hl7Unreadable.VersionNotSaid => "The message has no cabecalho, so its TISS version is not said.",
        Hl7Unreadable.VersionBlank => "The cabecalho's TISS version (Padrao) is blank.",
        Hl7Unreadable.BackupNoDigest => "The ESF's epilogo carries no hash.",
        Hl7Unreadable.BackupBadDigest => "The ESF's hash does not match its content.",
        _ => reason.ToString(),
    };
}
