namespace DorvaRo.Application.Services.Integration;

/// <summary>The transform vocabulary's step names, syntaxes and message keys (<see cref="IntegrationTransforms"/>).
/// Constants, because the step names are <c>case</c> labels.</summary>
internal static class GlobalEn
{
    // Step names, lower-case as Parse yields them.
    public const string _23CEDABA33C4DF3297EF5AFEC7CBCC50 = "trim";
    public const string _BE05F57A2B9AB19CDD4AFD1EA83B72C9 = "upper";
    public const string _47CB11F1D39B382A97673F547FD533C7 = "lower";
    public const string _9D09E9CB37BC1E1464312861E88478DA = "replace";
    public const string _AACB04D42F6034FF6B574FEF7343E21E = "substring";
    public const string _EFADC669F662F4BE84653EBC12F73B06 = "prefix";
    public const string _DDDD01FE5DEBF7F835F057DAEC5CEAF4 = "suffix";
    public const string _81EB3A3C9DF7CC1E7D2C4EF28E8E13B2 = "default";
    public const string _4DB3E516FD1FDF3A53BA06211A4682CD = "nullif";
    public const string a9b19d139903f49017b0251c3035353f = "constant";
    public const string f3a280fff6bf74a676ac6e4b94fd427d = "map";
    public const string _A09B22A3F95AE69E83AB2DD1BAC8AF34 = "number";
    public const string _82342ACD1A4B5DF62A09D75FC90C3CDF = "round";
    public const string _03D00E45C8B00BDE5AC0DEF2F9CBB579 = "date";
    public const string _86907FABEDEB35FCCDA45A27E4AA1AC4 = "formatdate";
    public const string _075425A120B252383B21E384289F5092 = "bool";
    public const string _31E107B33E8CE5D9B2D7C0A3DC6A9A73 = "mask";
    public const string edbce3a6e7a35563a0aaff003a203881 = "sha256";
    public const string _4F65F9DAFBFE9597DFD8623D12B25365 = "hmac";
    public const string _9A72C3193DE7C18AFF6CDD899C2304CA = "drop";
    public const string _BCC8177BD192139E29860934E71A3DE9 = "json";
    public const string edaf2dca4e83440bfd074f93c497f7b8 = "newguid";
    public const string _1CAE63F1A4F79E666E65841A13ACC09C = "recordnumber";
    public const string eee8b30cdd077a9f7d86c1f513594dfc = "runid";

    // Syntaxes of the steps that take arguments, as the catalog shows them.
    public const string _BDF51D7187C8B89C0306C65D49C15246 = "replace(from,to)";
    public const string _6954908DDD928BE83F045A675DF03055 = "substring(start[,length])";
    public const string _CE01FDE0E73AEFDB18861FC9E46A966E = "prefix(text)";
    public const string _23326AA78D8A37481B7B784EF254E6AF = "suffix(text)";
    public const string _60B268BFE932D5C13DBDF0C1A32CA660 = "default(value)";
    public const string _4152749324874328E53D179BE82632BF = "nullif(value)";
    public const string _09A060F4AF2FE0B8036DBC3CE49C741D = "constant(value)";
    public const string _8EA01262CC76A3B59431F863C18E5472 = "map(a=1;b=2;*=other)";
    public const string b7037f8b08c9015a57113ff196dce41b = "number([culture])";
    public const string _73D26E7E070C4D83FE51FE3EA3240D91 = "round(places)";
    public const string _EA3A74EC948385238BCD1C09E858270A = "date(format[,culture])";
    public const string _75ECB8DCE088E46F06C45F5B9BFBFC84 = "formatdate(format)";
    public const string _5BEFC4C9B4BE888A66E42CB5661B40BF = "mask([visible])";
    public const string _40BBF2AD1011D3B10F79DC295CB98817 = "hmac(secret)";

    // Tokens.
    public const string e9b775525a8d5589a881971484c42c76 = "*";            // map: the entry for any other value
    public const string b2ffaa62db774645a25843b326d8aa17 = "hash:";        // ObfuscationMask rule prefix (HMAC with the secret)
    public const string _1B7793CC0F2CF5587000C5E8F242A5C2 = ", ";
    public const string _B809B09F992CD2BBF3FB33FFC50C1E52 = "…";
    public const string _0EB9D781F2F32AF082CC0F14D214E225 = "true";
    public const string e5fa4136d9840fbf39f0e4c72eb85e09 = "false";
    public const string _3F67623A201FD4487D871E0A15D2FC6C = "yes";
    public const string _D09F5AAF0E97754E4C0BB0F5A5F52559 = "sim";
    public const string _83766933E1945D009231E31358DBA4F3 = "no";
    public const string f1284d4748d5f2db0b69ff37c7a3a50a = "nao";
    public const string _9110C2775E8D1CA9314F84B4B4A628C3 = "não";

    // Message keys.
    public const string _4302F9CD516317DEE46E7E7039800CA3 = "Transform.Help.";
    public const string _8350B4AB23C96DC5B49C32C95B7D741C = "Transform.Error.MissingParen";
    public const string _1B08F85C0CBF36C11E1E2C890C01054D = "Transform.Error.UnclosedQuote";
    public const string _272F31BE7DDCE2608FFF33F0D2C0AFA3 = "Transform.Error.SubstringNegative";
    public const string f54294ae27fe30b6e9016418a8366c91 = "Transform.Error.MapPair";
    public const string _9559C9AB505C032AC8E94DCE09082A2E = "Transform.Error.MapNoMatch";
    public const string _55B23F7543E330ADEEACB361979CD3C7 = "Transform.Error.NotNumber";
    public const string _06E23E49F81D3FEA5B9B7F2ADC6136D0 = "Transform.Error.NotDate";
    public const string aab22bbb26c448ee9a04f8d86c50182c = "Transform.Error.NotDateValue";
    public const string _F1E9C0F7A973F1218DFF1011D9EEA348 = "Transform.Error.NotJson";
    public const string _45D9A9E950517A3263862D6E066EDCCC = "Transform.Error.UnknownStep";
    public const string b61acdb4791f487d8f4553ab3851aaa0 = "Transform.Error.MissingArg";
    public const string f011684bfa9f4db073b5d68c7833d04b = "Transform.Error.NotInteger";
    public const string _067BF1841AF0105F7F3A712B4F057C93 = "Transform.Error.UnknownCulture";
    public const string _4B6B47DA011D2E06C8387940B5CC768F = "Transform.Error.NotDecimal";
    public const string _AE262B6FD45F219C209A59D047CC5510 = "Transform.Error.NotBoolean";
    public const string _C6FDCA982E4D0DA4BEE0E8E3073288AE = "Transform.Error.BoolHint";
}
