namespace ALBELOR.RichDoc.Model;

/// <summary>
/// Points at a position *inside* a specific node.
/// • Text nodes → <c>Offset</c> is a UTF-16 char index.
/// • All other nodes → <c>Offset</c> is usually 0.
/// </summary>
public readonly record struct NodePos(uint NodeId, int Offset = 0)
{
    /// <summary>
    /// Renders as hash, id, at, offset; NodeId 7 at offset 3 gives "#7@3".
    /// </summary>
    public override string ToString() => $"#{NodeId}@{Offset}";
}
