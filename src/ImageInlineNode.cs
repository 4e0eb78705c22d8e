/*
 * Inline node holding an image URL; the base record's Id is TypedId's raw value.
 */
using ALBELOR.RichDoc.Model.Marker;

namespace ALBELOR.RichDoc.Model;

public record ImageInlineNode(NodeId<ImageInline> TypedId, string Url) : InlineNode(TypedId.Value)
{
    /// <summary>
    /// Hides the base uint Id; code that reads it through an InlineNode reference still gets the
    /// raw number.
    /// </summary>
    public new NodeId<ImageInline> Id => TypedId;
}
