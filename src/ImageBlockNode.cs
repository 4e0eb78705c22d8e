/*
 * Image block whose typed Id hides the base uint Id, which receives TypedId.Value.
 */
using ALBELOR.RichDoc.Model.Marker;

namespace ALBELOR.RichDoc.Model;

public record ImageBlockNode(NodeId<ImageBlock> TypedId, string? Url, string? AltText) : BlockNode(TypedId.Value)
{
    new public NodeId<ImageBlock> Id => TypedId;
}
