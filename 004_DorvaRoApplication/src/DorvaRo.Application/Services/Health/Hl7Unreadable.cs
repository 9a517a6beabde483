namespace DorvaRo.Application.Services.Health;

public enum Hl7Unreadable
{
    None,
    NotHl7,
    NoFieldSeparator,
    NotFhir,
    Hl7InsteadOfFhir,
    NotTiss,
}
