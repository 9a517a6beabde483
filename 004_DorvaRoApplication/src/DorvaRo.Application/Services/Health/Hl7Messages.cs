/*
 * Holds an HL7 message's five delimiter characters, with "|^~\&" as Default, and records a
 * segment's name with its field strings.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorvaRo.Application.Services.Health;

public sealed record Hl7Delimiters(
    char Field,
    char Component,
    char Repetition,
    char Escape,
    char SubComponent)
{
    public static readonly Hl7Delimiters Default = new('|', '^', '~', '\\', '&');
}

public sealed record Hl7Segment(string Name, string[] Fields);
