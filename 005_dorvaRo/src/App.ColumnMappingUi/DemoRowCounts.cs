namespace App.ColumnMappingUi;

/// <summary>Row counts of the demo source database: customers, catalogue items, orders and order lines.</summary>
internal sealed record DemoRowCounts(int Customers, int Items, int Orders, int OrderItems)
{
    /// <summary>The sizes a demo source gets unless the user picks others.</summary>
    public static DemoRowCounts Default { get; } = new(1_000, 200, 5_000, 20_000);

    /// <summary>Every row written, over the four tables.</summary>
    public long Total => (long)Customers + Items + Orders + OrderItems;
}
