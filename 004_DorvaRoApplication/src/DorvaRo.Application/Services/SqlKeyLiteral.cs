using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services;

/// <summary>
/// Single source of truth for the SQL literal form of a row key, shared by the code
/// that writes key lists and the code that reads them back.
/// </summary>
public static class SqlKeyLiteral
{
	// A key that is already a parenthesised group is passed through unchanged.
	private static readonly Regex Tuple = new(@"\A\(.+\)\z");

	/// <summary>
	/// SQL literal for a single key: numbers, identifiers of the recognised shape and
	/// groups are used as they are; anything else is single-quoted with embedded quotes doubled.
	/// </summary>
	public static string For(string key) =>
		Regex.IsMatch(key, @"^(?:-?\d+(?:\.\d+)?|[0-9a-fA-F]{8}-...-[0-9a-fA-F]{12})$") || Tuple.IsMatch(key)
			? key
			: "'" + key.Replace("'", "''") + "'";

	/// <summary>True when the key text is already a parenthesised group literal.</summary>
	public static bool IsTuple(string key) => Tuple.IsMatch(key);

	/// <summary>
	/// Turns a normalized composite key (components joined by the unit separator) into a
	/// row literal with one SQL literal per component; a single key is returned unchanged.
	/// </summary>
	public static string Tuplify(string norm)
		=> norm.Contains('\u001F') ? "(" + string.Join(",", norm.Split('\u001F').Select(For)) + ")" : norm;
}
