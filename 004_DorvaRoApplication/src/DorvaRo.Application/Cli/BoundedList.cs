namespace DorvaRo.Application.Cli;

/// <summary>The lines of a compare summary, and how many sample items each line may name.</summary>
internal struct BoundedList
{
    /// <summary>The most sample items named per line (and the most differing rows listed).</summary>
    public int max;

    /// <summary>The summary lines collected so far.</summary>
    public List<string> list;
}
