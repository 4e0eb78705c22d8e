/*
 * Inline mention of a user, storing the user id and display name alongside a typed id.
 */
using ALBELOR.RichDoc.Model.Marker;

namespace ALBELOR.RichDoc.Model;

public record MentionNode(NodeId<Mention> TypedId, string UserId, string DisplayName)
    : InlineNode(TypedId.Value)
{
    public new NodeId<Mention> Id => TypedId;
}
