namespace DorvaRo.Application.Services.Health;

/// <summary>The texts <see cref="FhirResource"/> builds its versions, reasons, problems and
/// column names from.</summary>
internal static class Resource
{
    public const string Empty = "";
    public const string Open = " (";
    public const string Close = ")";
    public const string IndexOpen = "(";
    public const string NestedSeparator = ".";
    public const string ColumnSeparator = "|";
    public const string ProblemSeparator = "; ";
    public const string VersionListSeparator = ", ";

    // The releases, as NameResolver.Versions lists them; candidates are joined by "/".
    public const string OldVersion = "R4";
    public const string NewestVersion = "R5";
    public const string PreNewestVersions = "R4/R4B";
    public const string AnyVersion = "R4/R4B/R5";

    // Why a release was chosen.
    public const string Uploader = "declared by the uploader (";
    public const string OnlyInNewest = " is found only in R5";
    public const string OnlyInOld = " is found only in R4";
    public const string OnlyBeforeNewest = " is found only before R5";
    public const string NothingDecides = "nothing in the resource decides the release";
    public const string FailsOldestMessage = "the XML structure fits only ";
    public const string FailsEarlierMessage = "the XML structure fits ";
    public const string ButNothingFailsBatchMessage = " alike; the batch's other resources settled on ";
    public const string TakenOnNoProblem = "every resource read as R5 points to R5";

    // Problems.
    public const string DeclaredVersion = "Declared version ";
    public const string ButContentSays = ", but the content says ";
    public const string NotFhirMessage = "The text is an HL7 v2 message (MSH), not FHIR.";
    public const string NotJsonOrXml = "The text is neither FHIR JSON nor FHIR XML.";
    public const string Hl7v2Message = "The text is not valid JSON: ";
    public const string OneJsonDocument = "it is not one JSON document";
    public const string LinePrefix = "line ";
    public const string LineSeparator = ": ";
    public const string PositionPrefix = ", position ";
    public const string XmlLinePrefix = "The XML is not well-formed: line ";
    public const string Hl7v2Xml = "The XML is an HL7 v2 message (HL7Message), not a FHIR resource.";
    public const string NotFhirXml = "The XML root element is not in the FHIR namespace (http://hl7.org/fhir).";
    public const string NotAnObject = "The JSON is not an object, so not a FHIR resource.";
    public const string LacksResourceType = "The JSON object has no resourceType.";
    public const string EntryPrefix = "Bundle entry ";
    public const string EntryNotResource = " holds no resource with a resourceType.";
    public const string BundleNoResources = "The Bundle holds no readable resource.";

    // R5 made Encounter.class a list (a Coding before) and renamed period and hospitalization.
    public const string ReshapedType = "Encounter";
    public const string ReshapedMember = "class";
    public const string ReshapedMemberIsList = "Encounter.class as a list";
    public const string ReshapedMemberIsObject = "Encounter.class as an object";
    public const string ReshapedTypeNewMember = "actualPeriod";
    public const string ReshapedTypeNewMemberFound = "Encounter.actualPeriod";
    public const string ReshapedTypeOldMember = "hospitalization";
    public const string ReshapedTypeOldMemberFound = "Encounter.hospitalization";

    // R5 Subscription names a SubscriptionTopic instead of its R4 criteria.
    public const string RenamedType = "Subscription";
    public const string RenamedTypeNewMember = "topic";
    public const string RenamedTypeNewMemberFound = "Subscription.topic";

    // R5 turned medication[x] into one CodeableReference in the four medication resources.
    public const string SharedChangeTypeFirst = "MedicationAdministration";
    public const string SharedChangeTypeSecond = "MedicationRequest";
    public const string SharedChangeTypeThird = "MedicationDispense";
    public const string SharedChangeTypeFourth = "MedicationStatement";
    public const string SharedNewMember = "medication";
    public const string SharedNewMemberFound = ".medication";
    public const string SharedOldMember = "medicationCodeableConcept";
    public const string SharedOldMemberAlternative = "medicationReference";
    public const string SharedOldMemberFound = ".medication[x]";
    public const string SecondTypeNewMember = "renderedDosageInstruction";
    public const string SecondTypeNewMemberFound = "MedicationRequest.renderedDosageInstruction";
}
