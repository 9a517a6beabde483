namespace DorvaRo.Application.Services.DataGen;

/// <summary>
/// Fixed values of the data generator: default masks and values, the column-name tokens that pick
/// a strategy (matched against the name lower-cased, without accents and non-alphanumerics), and
/// the file-output settings.
/// </summary>
internal static class Lorem
{
    // Defaults of the strategies whose options are empty or invalid.
    public const string DefaultDigitMask = DataGeneratorService.DefaultCodeMask;
    public const string DefaultAlphaMask = DataGeneratorService.DefaultPostalMask;
    public const string DefaultYesValue = "true";
    public const string DefaultNoValue = "false";

    // Column-name tokens (contained) and names (whole).
    public const string EmailToken = "email";
    public const string MailToken = "correio";
    public const string NationalIdToken = "cpf";
    public const string TaxIdToken = "cnpj";
    public const string ReferenceCodeName = "cep";
    public const string AlphaMaskToken1 = "zipcode";
    public const string AlphaMaskToken2 = "postcode";
    public const string AlphaMaskToken3 = "postalcode";
    public const string AlphaMaskToken4 = "codigopostal";
    public const string AlphaMaskName = "zip";
    public const string LastNameToken1 = "lastname";
    public const string LastNameToken2 = "sobrenome";
    public const string FirstNameToken1 = "firstname";
    public const string FirstNameToken2 = "primeironome";
    public const string FullNameToken1 = "fullname";
    public const string FullNameName = "name";
    public const string FullNameToken2 = "nomecompleto";
    public const string FullNameToken3 = "nome";
    public const string CityToken1 = "city";
    public const string CityToken2 = "cidade";
    public const string CityToken3 = "municipio";
    public const string PhoneToken1 = "phone";
    public const string PhoneToken2 = "telefone";
    public const string PhoneToken3 = "celular";
    public const string PhoneToken4 = "mobile";
    public const string PhoneToken5 = "whatsapp";
    public const string DateToken1 = "date";
    public const string DateToken2 = "data";

    // File output.
    /// <summary>Key column of a generated table that has no column to key on.</summary>
    public const string RowNumberColumn = "Id";
    /// <summary>Terminator of each INSERT in a generated .sql file.</summary>
    public const string SqlWriterSetting = ";";
}
