using ALBELOR.RichDoc.Model.Marker;

namespace ALBELOR.RichDoc.Model;

/// <summary>
/// Strongly-typed wrapper around the raw <c>uint</c> identifier of a <see cref="INode"/>.
/// </summary>
public readonly record struct NodeId<T>(uint Value) : IComparable<NodeId<T>>
    where T : struct, INodeType
{
    /// <summary>
    /// Exposes the underlying numeric value.
    /// </summary>
    public uint AsRaw() => Value;

    /// <summary>
    /// Performs a comparison of two NodeId(uint) instances.
    /// </summary>
    /// <param name="other">The NodeId(uint) to compare with this instance.</param>
    /// <returns>A signed integer indicating whether the current instance is less than, equal to, or greater than the specified NodeId(uint).</returns>
    public int CompareTo(NodeId<T> other) => Value.CompareTo(other.Value);

    /// <summary>
    /// Formats as type prefix, underscore, number; the prefix is the marker type's name with a
    /// trailing "Marker" removed.
    /// </summary>
    public override string ToString()
    {
        var name = typeof(T).Name;
        // Six is the length of "Marker", so "TextMarker" becomes "Text" and the Id 5 prints
        // "Text_5". A name lacking the suffix is kept whole.
        var prefix = name.EndsWith("Marker", StringComparison.Ordinal) ? name[..^6] : name;
        return $"{prefix}_{Value}";
    }
}
