using System;
using System.Collections.Generic;
using System.Linq;

namespace DorvaRo.Domain.Entities;

/// <summary>
/// Parser della lista chiave di un profilo: una lista chiave vale per ogni layer (sorgente, deposito e
/// target) e puo' contenere una sola colonna — la chiave significativa di un legacy — oppure piu' colonne
/// separate da virgola, la chiave composita di una tabella moderna: PK composite, UNIQUE a piu' colonne,
/// populator a piu' valori. Vive in Domain perche' sync e wizard ne usano le stesse primitive e non devono
/// dipendere l'uno dall'altro; «,» non puo' apparire in nessun nome di colonna.
/// </summary>
public static class KeyList
{
    /// <summary>Le colonne della chiave, separate da virgola e ripulite dagli spazi; lista rotta → nessuna.</summary>
    public static IReadOnlyList<string> Split(string? key)
    {
        // Empty parts are dropped, so "a,,b" gives [a, b], and " , " or null gives an empty list.
        // With an empty list IsComposite is false, Contains is false, and NonKey returns every
        // column.
        return string.IsNullOrWhiteSpace(key)
            ? []
            : key.Split(',').Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
    }

    /// <summary>Vero se la chiave e' composita: piu' di una colonna.</summary>
    public static bool IsComposite(string? key) => Split(key).Count > 1;

    /// <summary>Le colonne unite in una lista di presentazione.</summary>
    public static string Join(IEnumerable<string> columns) => string.Join(", ", columns);

    /// <summary>Vero se la colonna compare nella lista chiave, maiuscole e minuscole indifferenti.</summary>
    public static bool Contains(string? key, string column) =>
        Split(key).Contains(column, StringComparer.OrdinalIgnoreCase);

    /// <summary>Le colonne che non appartengono alla chiave, nell'ordine dato.</summary>
    public static List<string> NonKey(IEnumerable<string> columns, string key) =>
        columns.Where(c => !Contains(key, c)).ToList();
}
