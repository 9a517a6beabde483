using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.Application;

/// <summary>
/// Profile lookup shared by the CLI and the GUI.
/// A connection profile has two fields — Name + optional Environment:
/// name-only lookup works whenever unambiguous, an explicit Environment
/// pins a collision, and ambiguity fails naming the real matches. A name
/// written as «[env] Name» is also tried as that environment and name, after
/// the literal reading; an explicit Environment takes precedence over the
/// bracketed one.
/// </summary>
public static class ProfileLookup
{
    /// <summary>
    /// The readings of a lookup, in order: the literal name with the given
    /// environment, then the «[env] Name» split when it yields a different name.
    /// </summary>
    private static IEnumerable<(string name, string env)> Variants(string rawName, string rawEnv)
    {
        // The literal reading goes first, so a profile actually named «[x] y» wins over its split
        // reading.
        yield return (rawName, rawEnv);
        (string name, string env) = SplitIdentity(rawName);
        // A second pass happens only for a different, non-empty name. For example, «[prod] Db»
        // gives ("Db", "prod") and «[Db]» gives ("Db", "").
        if (!name.Equals(rawName, StringComparison.OrdinalIgnoreCase) && name.Length > 0)
            yield return (name, rawEnv.Length > 0 ? rawEnv : env);
    }

    /// <summary>Resolve a lookup everything accepts, else a user error.</summary>
    public static ConnectionProfile Resolve(IEnumerable<ConnectionProfile> all,
        string? environment, string? name, string role)
    {
        // Materialized once, because each reading filters the list again.
        var list = all as IReadOnlyList<ConnectionProfile> ?? all.ToList();
        string rawName = (name ?? "").Trim();
        // An environment typed as «[prod]» is taken as «prod».
        string rawEnv = (environment ?? "").Trim().Trim('[', ']').Trim();
        if (rawName.Length == 0)
            throw new ProfileLookupException(Localizer.T("prof.noName", role));

        // The first reading with any match decides, by returning or throwing. Only a reading with
        // no match lets the next one be tried.
        foreach ((string candName, string candEnv) in Variants(rawName, rawEnv))
        {
        var byName = list.Where(p =>
            p.Name.Trim().Equals(candName, StringComparison.OrdinalIgnoreCase)).ToList();

        // With an environment, only the profiles in that environment
        // participate, for the literal reading and the split one alike.
        if (candEnv.Length > 0)
            byName = byName.Where(p =>
                p.NormalizedEnvironment.Equals(candEnv, StringComparison.OrdinalIgnoreCase)).ToList();

        if (byName.Count == 1) return byName[0];
        if (byName.Count > 1)
        {
            // Duplicates inside one environment cannot be narrowed any further, so no list of
            // environments is offered.
            if (candEnv.Length > 0)
                throw new ProfileLookupException(Localizer.T("prof.duplicateInScope",
                    candEnv + " « " + candName + " »"));
            // Each environment is listed once, case-insensitively, with "—" for profiles that have
            // none.
            string envs = string.Join(", ", byName
                .Select(p => string.IsNullOrEmpty(p.NormalizedEnvironment) ? "—" : p.NormalizedEnvironment)
                .Distinct(StringComparer.OrdinalIgnoreCase));
            throw new ProfileLookupException(Localizer.T("prof.ambiguous", role, candName, envs));
        }
        }

        // The message quotes the input as typed, not a split reading.
        throw rawEnv.Length > 0
            ? new ProfileLookupException(Localizer.T("prof.notFoundInScope", role, rawName, rawEnv))
            : new ProfileLookupException(Localizer.T("prof.notFound", role, rawName));
    }

    /// <summary>Null-returning twin of <see cref="Resolve"/>; never throws
    /// a lookup error.</summary>
    public static ConnectionProfile? TryResolve(IEnumerable<ConnectionProfile> all,
        string? environment, string? name)
    {
        // The role only feeds the discarded message, so it is left empty.
        try { return Resolve(all, environment, name, ""); }
        catch (ProfileLookupException) { return null; }
    }

    /// <summary>Would an edit's (environment, Name) identity collide?
    /// (Self excluded.)</summary>
    public static bool IdentityTaken(IEnumerable<ConnectionProfile> all,
        string? environment, string? name, Guid exceptId)
        => all.Any(p => p.Id != exceptId && p.SameIdentity(environment, name));

    /// <summary>«[env] Name» → (Name, env); anything else → (the name without
    /// surrounding brackets, "").</summary>
    public static (string Name, string Environment) SplitIdentity(string? raw)
    {
        string s = (raw ?? "").Trim();
        if (s.StartsWith('['))
        {
            int end = s.IndexOf(']');
            if (end > 0 && end < s.Length - 1)
                return (s[(end + 1)..].TrimStart(' ', '-').Trim(), s[1..end].Trim());
        }
        return (s.Trim('[', ']').Trim(), "");
    }
}

/// <summary>An operator-facing lookup mistake (not found / ambiguous / collision).</summary>
public sealed class ProfileLookupException : Exception
{
    public ProfileLookupException(string message) : base(message) { }
}
