namespace ALBELOR.RichDoc.Model;
/// <summary>
/// Opaque block that the editor can render but does not parse into
/// inline runs.
/// </summary>
public record BlockObjectNode(
    NodeId<Marker.BlockObject> TypedId,
    string ObjectType,
    Dictionary<string, string> Payload) : BlockNode(TypedId.Value)
{
    /// <summary>
    /// Hides the base Id with the typed id, so callers holding a BlockObjectNode get
    /// NodeId&lt;Marker.BlockObject&gt; rather than the untyped base id.
    /// </summary>
    public new NodeId<Marker.BlockObject> Id => TypedId;
}
