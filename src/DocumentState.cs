/*
 * Builds a read-only index over a Document, with one map from node id to node and one from child
 * id to parent id. FromDocument walks the root blocks and indexes paragraph inlines. For tables it
 * indexes rows, cells, the blocks in each cell, and the inlines of paragraphs in those cells. Root
 * blocks get no parent entry.
 */
namespace ALBELOR.RichDoc.Model;
/// <summary>
/// Immutable "Project" result — a Roslyn-esque View over the facts.
/// The <see cref="Document"/> record is the source of truth.
/// </summary>
public record DocumentState(
    Document Document,
    Dictionary<uint, INode> NodeLookup,
    Dictionary<uint, uint> ParentLookup)
{
    /// <summary>
    /// A null document is replaced by an empty Document, while a document whose RootNodes is null
    /// is kept as is; both get empty maps.
    /// </summary>
    public static DocumentState FromDocument(Document doc)
    {
        var nodeLookup = new Dictionary<uint, INode>();
        var parentLookup = new Dictionary<uint, uint>();

        if (doc?.RootNodes is null)
            return new DocumentState(doc ?? new Document([]), nodeLookup, parentLookup);

        // Entries are written with the indexer, so a repeated id replaces the earlier node and
        // parent instead of throwing.
        foreach (var root in doc.RootNodes)
        {
            if (root is null) continue;
            nodeLookup[root.Id] = root;

            // Only paragraphs and tables have their children indexed; any other block, such as an
            // opaque object, is stored alone.
            switch (root)
            {
                case ParagraphNode paragraph:
                    IndexParagraphInlines(paragraph, nodeLookup, parentLookup);
                    break;
                case TableBlockNode table:
                    IndexTableStructures(table, nodeLookup, parentLookup);
                    break;
            }
        }

        return new DocumentState(doc, nodeLookup, parentLookup);
    }

    private static void IndexParagraphInlines(
        ParagraphNode paragraph,
        Dictionary<uint, INode> nodeLookup,
        Dictionary<uint, uint> parentLookup)
    {
        if (paragraph.Children is null) return;

        foreach (var inline in paragraph.Children)
        {
            if (inline is null) continue;
            var id = inline.Id;
            nodeLookup[id] = inline;
            parentLookup[id] = paragraph.Id.Value;
        }
    }

    private static void IndexTableStructures(
        TableBlockNode table,
        Dictionary<uint, INode> nodeLookup,
        Dictionary<uint, uint> parentLookup)
    {
        if (table.Rows is null) return;

        foreach (var row in table.Rows)
        {
            if (row is null) continue;

            // The cast reads the numeric INode id used as the map key.
            var rowId = ((INode)row).Id;
            nodeLookup[rowId] = row;
            parentLookup[rowId] = table.Id.Value;

            if (row.Cells is null) continue;

            foreach (var cell in row.Cells)
            {
                if (cell is null) continue;

                var cellId = ((INode)cell).Id;
                nodeLookup[cellId] = cell;
                // Cells point to their row and rows to their table, so following parents from a
                // cell inline climbs paragraph, cell, row, table.
                parentLookup[cellId] = rowId;

                if (cell.Children is null) continue;

                foreach (var block in cell.Children)
                {
                    if (block is null) continue;

                    nodeLookup[block.Id] = block;
                    parentLookup[block.Id] = cellId;

                    if (block is ParagraphNode paragraph)
                        IndexParagraphInlines(paragraph, nodeLookup, parentLookup);
                }
            }
        }
    }
}
