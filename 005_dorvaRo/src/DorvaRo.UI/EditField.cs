using DorvaRo.Domain.Entities;

namespace DorvaRo.UI;

/// <summary>
/// A field offered for editing, with its display type label and type category.
/// </summary>
/// <param name="Locked">True when the field's value is fixed and must not be typed.</param>
public sealed record EditField(string Name, string TypeLabel, TypeCategory Category, bool Locked);
