namespace DorvaRo.Application.Services.Health;

/// <summary>FHIR resource and type names, and the Bundle members that hold resources.</summary>
internal static class FhirResourceTypes
{
    public const string Bundle = "Bundle";
    public const string Entry = "entry";
    public const string Resource = "resource";
    public const string Extension = "Extension";

    /// <summary>The root element of an HL7 v2 message written as XML (Mirth's serialization).</summary>
    public const string Hl7V2Xml = "HL7Message";

    // Only in R5.
    public const string ActorDefinition = "ActorDefinition";
    public const string ArtifactAssessment = "ArtifactAssessment";
    public const string BiologicallyDerivedProductDispense = "BiologicallyDerivedProductDispense";
    public const string ConditionDefinition = "ConditionDefinition";
    public const string DeviceDispense = "DeviceDispense";
    public const string DeviceUsage = "DeviceUsage";
    public const string EncounterHistory = "EncounterHistory";
    public const string FormularyItem = "FormularyItem";
    public const string GenomicStudy = "GenomicStudy";
    public const string ImagingSelection = "ImagingSelection";
    public const string InventoryItem = "InventoryItem";
    public const string InventoryReport = "InventoryReport";
    public const string MedicinalProductDefinition = "MedicinalProductDefinition";
    public const string NutritionIntake = "NutritionIntake";
    public const string Permission = "Permission";
    public const string RegulatedAuthorization = "RegulatedAuthorization";
    public const string Requirements = "Requirements";
    public const string SubscriptionTopic = "SubscriptionTopic";
    public const string Transport = "Transport";

    // Not in R5.
    public const string MolecularSequence = "MolecularSequence";
    public const string Media = "Media";
    public const string MedicinalProduct = "MedicinalProduct";
    public const string MedicinalProductAuthorization = "MedicinalProductAuthorization";
    public const string MedicinalProductContraindication = "MedicinalProductContraindication";
    public const string MedicinalProductIndication = "MedicinalProductIndication";
    public const string MedicinalProductUndesirableEffect = "MedicinalProductUndesirableEffect";

    // Only in R4.
    public const string CatalogEntry = "CatalogEntry";
    public const string DeviceUseStatement = "DeviceUseStatement";
    public const string EffectEvidenceSynthesis = "EffectEvidenceSynthesis";
    public const string MedicinalProductIngredient = "MedicinalProductIngredient";
    public const string MedicinalProductInteraction = "MedicinalProductInteraction";
    public const string MedicinalProductManufactured = "MedicinalProductManufactured";
    public const string MedicinalProductPackaged = "MedicinalProductPackaged";
    public const string MedicinalProductPharmaceutical = "MedicinalProductPharmaceutical";
    public const string ResearchDefinition = "ResearchDefinition";
    public const string ResearchElementDefinition = "ResearchElementDefinition";
    public const string RiskEvidenceSynthesis = "RiskEvidenceSynthesis";
    public const string SubstanceNucleicAcid = "SubstanceNucleicAcid";
    public const string SubstancePolymer = "SubstancePolymer";
}
