/*
 * Wraps a Guid in a record struct whose TScope parameter only tags the kind of identifier, so
 * identifiers of different scopes are distinct types. New values are version 7 GUIDs.
 */
namespace CalvoVan.Core.Identifiers;

public readonly record struct Identifier<TScope>(Guid Value) : IComparable<Identifier<TScope>> where TScope : struct
{
    public static Identifier<TScope> New() => new(Guid.CreateVersion7());
    public static Identifier<TScope> From(Guid value) => new(value);
    public static bool TryParse(string? text, out Identifier<TScope> identifier)
    {
        if (Guid.TryParse(text, out Guid value)) { identifier = new(value); return true; }
        identifier = default;
        return false;
    }
    public int CompareTo(Identifier<TScope> other) => Value.CompareTo(other.Value);
    /// <summary>
    /// Formatted as the 36-character hyphenated form.
    /// </summary>
    public override string ToString() => Value.ToString("D");
}

public sealed record SessionContext(Guid OrganizationId, Guid SiteId, Guid NodeId);
