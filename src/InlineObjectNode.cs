/*
 * Generic inline node tagged by an object type string, carrying string key/value payload data.
 */
using ALBELOR.RichDoc.Model.Marker;

namespace ALBELOR.RichDoc.Model;

public record InlineObjectNode(
    NodeId<InlineObject> TypedId,
    string ObjectType,
    Dictionary<string, string> Payload)
    : InlineNode(TypedId.Value)
{
    /// <summary>
    /// Same typed-id shadowing as the other inline nodes.
    /// </summary>
    public new NodeId<InlineObject> Id => TypedId;
}
