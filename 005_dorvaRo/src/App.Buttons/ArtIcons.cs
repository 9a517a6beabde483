using System.Collections.Generic;
using System.Drawing;

namespace App.Buttons;

/// <summary>
/// The pictures of the option cards (the demo offer and the wizard), indexed as the cards name them.
/// Each comes from the embedded <c>DorvaRo.CardIcons.{index}.png</c>; where that art is missing the card
/// gets a blank picture of the same size.
/// </summary>
internal static class CardIcons
{
    private static readonly Dictionary<int, Bitmap> Cache = new();

    public static Bitmap Get(int index)
    {
        lock (Cache)
        {
            return Cache.TryGetValue(index, out Bitmap? hit)
                ? hit
                : Cache[index] = ArtIcons.Load("CardIcons." + index, 32, 32);
        }
    }
}

/// <summary>
/// The flag drawn beside each language of the language picker, from the embedded
/// <c>DorvaRo.Flags.{code}.png</c>; a language without art gets a blank flag of the same size.
/// </summary>
internal static class FlagIcons
{
    private static readonly Dictionary<string, Bitmap> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static Bitmap For(string code)
    {
        lock (Cache)
        {
            return Cache.TryGetValue(code, out Bitmap? hit)
                ? hit
                : Cache[code] = ArtIcons.Load("Flags." + code, 27, 17);
        }
    }
}

/// <summary>Image keys of the shell's connection tree: an environment group, open or closed.</summary>
internal static class ShellIcons
{
    public const string EnvGroupClosed = "env-group-closed";
    public const string EnvGroupOpen = "env-group-open";
}

/// <summary>Loads embedded art, or makes the blank placeholder that stands in for missing art.</summary>
internal static class ArtIcons
{
    public static Bitmap Load(string name, int width, int height)
    {
        using System.IO.Stream? stream = typeof(ArtIcons).Assembly.GetManifestResourceStream("DorvaRo." + name + ".png");
        if (stream is not null)
        {
            using Bitmap raw = new(stream);
            return new Bitmap(raw);
        }
        return new Bitmap(width, height);
    }
}
