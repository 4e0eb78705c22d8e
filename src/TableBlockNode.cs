/*
 * Tables nest as rows, then cells, and each cell holds block nodes, so tables can contain tables.
 */
using ALBELOR.RichDoc.Model.Marker;

namespace ALBELOR.RichDoc.Model;

public record TableBlockNode(NodeId<Table> TypedId, List<TableRowNode> Rows) : BlockNode(TypedId.Value)
{
    new public NodeId<Table> Id => TypedId;
}
public record TableRowNode(NodeId<TableRow> TypedId, List<TableCellNode> Cells) : INode
{
    public NodeId<TableRow> Id => TypedId;

    /// <summary>
    /// Explicit implementation gives INode callers the uint, while public Id stays typed.
    /// </summary>
    uint INode.Id => TypedId.Value;
}

public record TableCellNode(NodeId<TableCell> TypedId, List<BlockNode> Children) : INode
{
    public NodeId<TableCell> Id => TypedId;

    uint INode.Id => TypedId.Value;
}
