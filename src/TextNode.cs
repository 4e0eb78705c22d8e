using System.Diagnostics;
using ALBELOR.RichDoc.Model.Marker;

namespace ALBELOR.RichDoc.Model;

/// <summary>
/// Represents a span of plain or inline-styled text.
/// </summary>
[DebuggerDisplay("[t:{TypedId.Value}]{Value}")]
public record TextNode(NodeId<Text> TypedId, string Value)
    : InlineNode(TypedId.Value)
{
    /// <summary>
    /// Hides the base uint Id with the typed wrapper; the base Id is built from TypedId.Value, so
    /// both always hold the same number.
    /// </summary>
    public new NodeId<Text> Id => TypedId;
}
