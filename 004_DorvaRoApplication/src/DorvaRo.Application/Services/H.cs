namespace DorvaRo.Application.Services;

/// <summary>HTML fragments of the compare report (<see cref="CompareReport"/>), in the order the
/// page is written, and the resource keys of its legend.</summary>
internal static class H
{
    // Document head and title block.
    public const string O = "<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n<title>";
    public const string P = "</title>\n<style>";
    public const string BU = CompareReport.Css;
    public const string BV = "</style>\n<script>function copySql(b){var t=b.parentNode.querySelector('pre').innerText;if(navigator.clipboard){navigator.clipboard.writeText(t);}else{var a=document.createElement('textarea');a.value=t;document.body.appendChild(a);a.select();document.execCommand('copy');document.body.removeChild(a);}}</script>\n</head>\n<body>\n<main>\n";
    public const string BW = "<h1>";
    public const string Q = "</h1>\n<div class=\"note\">";
    public const string R = "</div>\n";

    // Verdict banner: S + (T | N) + text + R.
    public const string S = "<div class=\"verdict ";
    public const string T = "ok\">&#x2714; ";
    public const string N = "bad\">&#x2716; ";

    // Section heading; configuration table (label column, then source and destination).
    public const string X = "<h2>";
    public const string Y = "</h2>\n<table class=\"ctx\">\n<tr><th></th><th>";
    public const string Z = "</th><th>";
    public const string AO = "</th></tr>\n";
    public const string AA = "<code>";
    public const string AB = "</code>";
    public const string BG = "<pre>";
    public const string BH = "</pre>";
    public const string AC = "<tr><td>";
    public const string AR = "</td><td>";
    public const string AS = "</td></tr>\n";
    public const string AD = "</td><td colspan=\"2\">";
    public const string AE = " &#183; ";
    public const string AF = "</td></tr>\n</table>\n";

    // Results table: label, then the number (highlighted when it counts differences).
    public const string AG = "</h2>\n<table>\n";
    public const string AH = "</td><td class=\"n";
    public const string AI = " bad";
    public const string AK = "\">";
    public const string AM = "</table>\n";

    // Key-list sections: explanation, truncation note, and one repro query per side.
    public const string BI = "</h2>\n<div class=\"explain\">";
    public const string BJ = "<div class=\"note warn\">";
    public const string BQ = "<h3>";
    public const string BR = "</h3>\n<div class=\"code\"><button type=\"button\" onclick=\"copySql(this)\">";
    public const string BS = "</button><pre>";
    public const string BT = "</pre></div>\n";
    public const string BO = "SELECT *\nFROM ";
    public const string BK = "SELECT *\nFROM (\n";
    public const string BM = "\n) q\n";
    public const string BP = "\n";
    public const string BN = ";";

    // Mismatch detail table: key, column, source value, destination value.
    public const string AN = "<table>\n<tr><th>";
    public const string AP = "<tr><td><code>";
    public const string AQ = "</code></td><td>";

    // Legend: a heading, then one line per kind of difference (resource keys).
    public const string AW = "</h2>\n<table>\n";
    public const string AX = "CompareReport.Legend.Matched";
    public const string BX = "CompareReport.Legend.MissingInDestination";
    public const string AY = "CompareReport.Legend.MissingInSource";
    public const string AZ = "CompareReport.Legend.Mismatched";
    public const string BA = "</td></tr>\n";

    // Footer with the print button, and the end of the document.
    public const string AT = "<div class=\"foot note\">";
    public const string AU = "</div>\n";
    public const string BC = "<p><button type=\"button\" onclick=\"window.print()\">";
    public const string BE = "&#39;";
    public const string BF = "</button></p>\n";
    public const string AV = "</main>\n</body>\n</html>\n";
}
