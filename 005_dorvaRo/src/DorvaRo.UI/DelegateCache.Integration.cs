using DorvaRo.Application.Services.Health;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Domain.Entities;

namespace DorvaRo.UI;

/// <summary>The integration panel's lambdas, lifted out of its methods (see <see cref="IntegrationPanel"/>).</summary>
internal sealed partial class DelegateCache
{
    /// <summary>A secret left out of a shown command: the command keeps its placeholder.</summary>
    internal string NoValue(string name) => null;

    internal bool HasErrors(IntegrationPreviewItem item) => !item.IsSuccess;

    internal Hl7Unreadable GetTissUnreadable(TissGuide guide) => guide.Unreadable;

    internal bool IsFlagged(Hl7Unreadable reason) => reason != Hl7Unreadable.None;

    internal Hl7Unreadable GetFhirUnreadable(FhirResource resource) => resource.Unreadable;

    internal bool HasUnreadableFlag(Hl7Unreadable reason) => reason != Hl7Unreadable.None;

    internal Hl7Unreadable GetHl7Unreadable(Hl7Message message) => message.Unreadable;

    internal bool HasUnreadableBits(Hl7Unreadable reason) => reason != Hl7Unreadable.None;

    /// <summary>The text is in another of the health formats, so reading it as the other format may succeed.</summary>
    internal bool IsCommonUnreadable(Hl7Unreadable reason) =>
        reason is Hl7Unreadable.NotHl7 or Hl7Unreadable.NotFhir or Hl7Unreadable.Hl7InsteadOfFhir or Hl7Unreadable.NotTiss;

    internal bool IsSupportedConnection(ConnectionProfile profile) => DatabaseTypeInfo.IsSupported(profile.Type);
}
