/*
 * Finds the largest node Id in a document by walking its node tree depth-first, returning 0 for a
 * null document or one with no root nodes. FindHighestId takes the maximum over each root, and
 * ProcessNode recurses into paragraph children, table rows, row cells and cell children.
 */
namespace ALBELOR.RichDoc.Model;

/// <summary>
/// Static parser to perform one-time scan of the document tree for compatibility.
/// Needed for processing Legacy Documents created before the implementation of this Analyzer.
/// </summary>
public static class DocumentIdAnalyzer
{
    public static uint FindHighestId(Document document)
    {
        if (document == null || document.RootNodes == null || document.RootNodes.Count == 0)
            return 0;

        uint maxId = 0;

        foreach (var rootNode in document.RootNodes)
        {
            maxId = Math.Max(maxId, ProcessNode(rootNode));
        }

        return maxId;
    }

    private static uint ProcessNode(INode? node)
    {
        if (node == null)
            return 0;

        // Seeding with the node's own Id lets leaves and every other node type still count. For
        // example, a paragraph with Id 3 holding a child with Id 7 yields 7.
        uint currentMax = node.Id;

        // Null child collections are skipped, leaving only the node's own Id.
        if (node is ParagraphNode paragraph && paragraph.Children != null)
        {
            foreach (var child in paragraph.Children)
            {
                currentMax = Math.Max(currentMax, ProcessNode(child));
            }
        }
        else if (node is TableBlockNode table && table.Rows != null)
        {
            foreach (var row in table.Rows)
            {
                currentMax = Math.Max(currentMax, ProcessNode(row));
            }
        }
        else if (node is TableRowNode row && row.Cells != null)
        {
            foreach (var child in row.Cells)
            {
                currentMax = Math.Max(currentMax, ProcessNode(child));
            }
        }
        else if (node is TableCellNode cell && cell.Children != null)
        {
            foreach (var child in cell.Children)
            {
                currentMax = Math.Max(currentMax, ProcessNode(child));
            }
        }

        return currentMax;
    }
}
