/*
 * Parses HL7 v2 field keys such as "PID-5" or "OBX(2)-5" into a three-character segment and a
 * field number, then uses them to decide whether the field is identifying, what de-identification
 * result it gets, and its English or Portuguese label. Keys that do not parse are passed to
 * FhirFields and then TissFields for the identifying checks. All tables are static and are only
 * read after they are built.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DorvaRo.Application.Services.Health;

public static partial class Hl7Fields
{
    /// <summary>
    /// Segments in which every field counts as identifying, whatever the field number.
    /// </summary>
    private static readonly HashSet<string> IdentifyingSegments = new(StringComparer.Ordinal)
    {
        "NK1", "IN1", "NTE", "GT1", "AL1"
    };

    /// <summary>
    /// PID field numbers treated as identifying. By the Names table these include 5 (patient name),
    /// 7 (birth date/time) and 11 (address), while 8 (administrative sex) is left out.
    /// </summary>
    private static readonly HashSet<int> IdentifyingPid = new()
    {
        2, 3, 4, 5, 6, 7, 9, 11, 13, 14, 18, 19, 20, 21, 23,
    };

    /// <summary>
    /// These are the PID identifiers (patient ID, identifier list, alternate ID, account, SSN,
    /// driver's license) that get the secret-based result. Each is also in IdentifyingPid, which
    /// DeidentifyTransform checks first.
    /// </summary>
    private static readonly HashSet<int> IdentifierPid = new() { 2, 3, 4, 18, 19, 20 };

    private static readonly Dictionary<string, (string EnName, string PtName)> Segments = new(StringComparer.Ordinal)
    {
        ["MSH"] = ("Message header", "Cabeçalho da mensagem"),
        ["EVN"] = ("Event type", "Tipo de evento"),
        ["PID"] = ("Patient identification", "Identificação do paciente"),
        ["NK1"] = ("Next of kin / associated parties", "Parente mais próximo / partes associadas"),
        ["IN1"] = ("Insurance", "Convênio"),
        ["OBX"] = ("Observation / result", "Observação / resultado"),
        ["DG1"] = ("Diagnosis", "Diagnóstico"),
        ["NTE"] = ("Notes and comments", "Notas e comentários"),
        ["STF"] = ("Staff identification", "Identificação de pessoal"),
        ["PRA"] = ("Practitioner detail", "Dados do profissional"),
        ["ROL"] = ("Role", "Papel"),
        ["AIG"] = ("Appointment information - general resource", "Informação de agendamento — recurso geral"),
        ["AIL"] = ("Appointment information - location resource", "Informação de agendamento — local"),
        ["AIP"] = ("Appointment information - personnel resource", "Informação de agendamento — pessoal"),
        ["AIS"] = ("Appointment information - service", "Informação de agendamento — serviço"),
        ["GT1"] = ("Guarantor", "Fiador"),
        ["AL1"] = ("Allergy information", "Informação de alergia"),
        ["DB1"] = ("Disability information", "Informação de deficiência"),
        ["ORC"] = ("Common order", "Pedido comum"),
        ["OBR"] = ("Observation request", "Solicitação de observação"),
    };

    /// <summary>
    /// Flat name table keyed "SEG#n" with 1-based field numbers, e.g. "PID#5" gives ("Patient
    /// name", "Nome do paciente"). Only MSH, EVN and PID have entries.
    /// </summary>
    private static readonly Dictionary<string, (string, string)> Names = BuildNames(new Dictionary<string, (string, string)[]>
    {
        ["MSH"] = new[]
        {
            ("Field separator", "Separador de campo"), ("Encoding characters", "Caracteres de codificação"),
            ("Sending application", "Aplicação de remessa"), ("Sending facility", "Estabelecimento de remessa"),
            ("Receiving application", "Aplicação de recebimento"), ("Receiving facility", "Estabelecimento de recebimento"),
            ("Date/time of message", "Data/hora da mensagem"), ("Security", "Segurança"),
            ("Message type", "Tipo de mensagem"), ("Message control ID", "ID de controle da mensagem"),
            ("Processing ID", "ID de processamento"), ("Version ID", "ID de versão"),
            ("Sequence number", "Número de sequência"), ("Continuation pointer", "Ponteiro de continuação"),
            ("Accept acknowledgment type", "Tipo de confirmação de aceite"), ("Application acknowledgment type", "Tipo de confirmação de aplicação"),
            ("Country code", "Código do país"), ("Character set", "Conjunto de caracteres"),
            ("Principal language of message", "Idioma principal da mensagem"),
        },
        ["EVN"] = new[]
        {
            ("Event type code", "Código do tipo de evento"), ("Recorded date/time", "Data/hora de registro"),
            ("Date/time planned event", "Data/hora prevista do evento"), ("Event reason code", "Código do motivo do evento"),
            ("Operator ID", "ID do operador"), ("Event occurred", "Evento ocorrido"),
            ("Event facility", "Estabelecimento do evento"),
        },
        ["PID"] = new[]
        {
            ("Set ID - PID", "ID do conjunto - PID"), ("Patient ID", "ID do paciente"),
            ("Patient identifier list", "Lista de identificadores do paciente"),
            ("Alternate patient ID", "ID alternativo do paciente"), ("Patient name", "Nome do paciente"),
            ("Mother's maiden name", "Nome de solteira da mãe"), ("Date/time of birth", "Data/hora de nascimento"),
            ("Administrative sex", "Sexo administrativo"), ("Patient alias", "Apelido do paciente"),
            ("Race", "Raça"), ("Patient address", "Endereço do paciente"), ("County code", "Código do município"),
            ("Phone - home", "Telefone - residencial"), ("Phone - business", "Telefone - comercial"),
            ("Primary language", "Idioma principal"), ("Marital status", "Estado civil"), ("Religion", "Religião"),
            ("Patient account number", "Número de conta do paciente"), ("SSN number", "Número de SSN"),
            ("Driver's license number", "Número da carteira de motorista"),
            ("Mother's identifier", "Identificador da mãe"), ("Ethnic group", "Grupo étnico"),
            ("Birth place", "Local de nascimento"), ("Multiple birth indicator", "Indicador de nascimento múltiplo"),
            ("Birth order", "Ordem de nascimento"), ("Citizenship", "Nacionalidade"), ("Veterans military status", "Status militar do veterano"),
            ("Nationality", "Nacionalidade"), ("Patient death date and time", "Data e hora do óbito do paciente"),
            ("Patient death indicator", "Indicador de óbito do paciente"),
        },
    });

    /// <summary>
    /// The pattern is anchored only at the start, so an optional "(n)" is skipped and any text
    /// after the field digits is ignored. "OBX(2)-5" gives OBX and 5, and "PID-5.1" gives PID and
    /// 5. "pid-5" and "PID5" fail, leaving segment "" and field 0.
    /// </summary>
    public static bool TryParse(string key, out string segment, out int field)
    {
        segment = "";
        field = 0;
        var m = KeyRegex().Match(key);
        if (!m.Success)
        {
            return false;
        }

        segment = m.Groups[1].Value;
        field = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// "NK1-1" and "PID-5" are identifying, while "PID-8" and "OBX-5" are not. Keys that do not
    /// parse defer to the FHIR check, then the TISS check.
    /// </summary>
    public static bool IsIdentifying(string key)
    {
        if (!TryParse(key, out var segment, out var field))
        {
            return FhirFields.IsIdentifying(key) || TissFields.IsIdentifying(key);
        }

        return IdentifyingSegments.Contains(segment)
               || (segment == "PID" && IdentifyingPid.Contains(field));
    }

    /// <summary>
    /// Null means the key needs no change, so parsed HL7 keys that are not identifying return null.
    /// Keys that do not parse try FhirFields first and fall back to TissFields when that gives
    /// null.
    /// </summary>
    public static string? DeidentifyTransform(string key, string secret)
    {
        if (!TryParse(key, out _, out _))
        {
            return FhirFields.DeidentifyTransform(key, secret) ?? TissFields.DeidentifyTransform(key, secret);
        }

        if (!IsIdentifying(key))
        {
            return null;
        }

        // The key is parsed again because the first parse discarded segment and field. Identifier
        // PID fields get the secret placed between nv() and bg(). Every other identifying field,
        // including whole identifying segments, gets dE().
        return TryParse(key, out var segment, out var field) && segment == "PID" && IdentifierPid.Contains(field)
            ? Resources.LocalizedStrings.nv() + secret + Resources.LocalizedStrings.bg()
            : Resources.LocalizedStrings.dE();
    }

    /// <summary>
    /// Converts '.', '-', '(' and ')' to '_', collapses runs of underscores and trims trailing
    /// ones. For example, "OBX(2)-5" becomes "OBX_2__5" and then "OBX_2_5", and "PID(1)" becomes
    /// "PID_1".
    /// </summary>
    public static string TargetName(string key)
    {
        var text = SegmentSeparators().Replace(key, "_");
        text = MultiUnderscore().Replace(text, "_");
        return text.TrimEnd('_');
    }

    /// <summary>
    /// Uses the same "SEG#n" slot as BuildNames, so unparsed keys and unnamed fields such as
    /// "OBX-5" both give "".
    /// </summary>
    public static string Name(string key, bool portuguese)
    {
        if (!TryParse(key, out var segment, out var field))
        {
            return "";
        }

        var slot = $"{segment}#{field}";
        return Names.TryGetValue(slot, out var name) ? (portuguese ? name.Item2 : name.Item1) : "";
    }

    /// <summary>
    /// The lookup is ordinal and case-sensitive, so "pid" gives "".
    /// </summary>
    public static string SegmentName(string segment, bool portuguese)
    {
        return Segments.TryGetValue(segment, out var name) ? (portuguese ? name.PtName : name.EnName) : "";
    }

    /// <summary>
    /// Each regex is built once, and its accessor returns that same instance every time.
    /// </summary>
    private static readonly Regex KeyRegexRegex = new(@"^([A-Z0-9]{3})(?:\(\d+\))?-(\d+)");
    private static Regex KeyRegex() => KeyRegexRegex;

    private static readonly Regex SegmentSeparatorsRegex = new(@"[.\-()]");
    private static Regex SegmentSeparators() => SegmentSeparatorsRegex;

    private static readonly Regex MultiUnderscoreRegex = new(@"_{2,}");
    private static Regex MultiUnderscore() => MultiUnderscoreRegex;

    /// <summary>
    /// Numbers each segment's names from 1 in array order, so the first MSH name becomes "MSH#1".
    /// The MSH 0 and -1 entries are added after the loop, outside that numbering.
    /// </summary>
    private static Dictionary<string, (string, string)> BuildNames(
        Dictionary<string, (string, string)[]> bySegment)
    {
        var result = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        foreach (var (segment, names) in bySegment)
        {
            for (var i = 0; i < names.Length; i++)
            {
                result[$"{segment}#{i + 1}"] = names[i];
            }
        }

        result["MSH#0"] = ("Field separator (implied)", "Separador de campo (implícito)");
        result["MSH#-1"] = ("Delimiter characters", "Caracteres de delimitadores");
        return result;
    }
}
