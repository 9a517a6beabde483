namespace DorvaRo.Domain.Entities;

/// <summary>
/// Quanto gli aggiornamenti restano scaricabili oltre la scadenza del periodo coperto.
/// </summary>
public sealed record MaintenanceGrace(bool Allowed, int DaysLeft, int MaxDays)
{
    /// <summary>Giorni di grazia sulla macchina: una immagine per utenza desktop.</summary>
    public const int DesktopDays = 5;

    /// <summary>Giorni di grazia sul data warehouse: un'intera ETL per macchina.</summary>
    public const int ServerDays = 15;

    /// <summary>Quanta grazia compete alla licenza.</summary>
    public static int DaysFor(string? editionCode) =>
        string.Equals(editionCode, "server", StringComparison.OrdinalIgnoreCase)
            ? ServerDays
            : DesktopDays;
}
