/*
 * Cleans up a document state after an edit and records where removed text nodes went. Normalize
 * walks each paragraph's children and folds each run of adjacent text nodes into the run's first
 * node. It gives a paragraph with no children one empty text node and drops annotations whose
 * start and end offsets match, then returns a new state with rebuilt node and parent lookups. Each
 * removed text node gets an entry in the caller's mapping: the node that absorbed it and the
 * length of text before it there. NormalizeSelection reads such a mapping to move a selection's
 * anchor and focus.
 */
namespace ALBELOR.RichDoc.Model;

public static class PostOperationNormalizer
{
    public static DocumentState Normalize(DocumentState state, Dictionary<uint, (uint NewNodeId, int OffsetShift)> normalizationMapping)
    {
        // Works on copies, so the incoming state's lookups stay unchanged while the new state
        // receives the edited copies.
        var newNodeLookup = new Dictionary<uint, INode>(state.NodeLookup);
        var newParentLookup = new Dictionary<uint, uint>(state.ParentLookup);
        var newBlocks = new List<BlockNode>(state.Document.RootNodes.Count);

        var removedInlineIds = new HashSet<uint>();

        foreach (var block in state.Document.RootNodes)
        {
            // Only paragraphs are normalized; every other block keeps its existing instance.
            if (block is not ParagraphNode p)
            {
                newBlocks.Add(block);
                continue;
            }

            bool paraModified = false;
            var mergedChildren = new List<InlineNode>();
            // Holds the first text node of the current run, replaced by its merged copy as later
            // texts join it; it is null after a non-text child.
            TextNode? lastTextNode = null;

            foreach (var child in p.Children)
            {
                if (child is TextNode tn)
                {
                    // 1. Drop empty text nodes into the text before them, mapping their positions to
                    // its end; one that starts a run of text stays (to preserve caret position anchor)
                    // and the texts after it merge into it.
                    if (tn.Value == "" && p.Children.Count > 1 && lastTextNode != null)
                    {
                        removedInlineIds.Add(tn.Id.Value);
                        normalizationMapping[tn.Id.Value] = (lastTextNode.Id.Value, lastTextNode.Value.Length);
                        paraModified = true;
                        continue;
                    }

                    // 2. Merge adjacent text nodes
                    if (lastTextNode != null)
                    {
                        // Example: texts "ab" (5), "cd" (6) and "e" (7) become node 5 "abcde",
                        // with mappings 6 → (5, 2) and 7 → (5, 4).
                        int lastLen = lastTextNode.Value.Length;
                        var mergedVal = lastTextNode.Value + tn.Value;

                        var updatedLast = lastTextNode with { Value = mergedVal };
                        lastTextNode = updatedLast;
                        mergedChildren[^1] = updatedLast;
                        newNodeLookup[updatedLast.Id.Value] = updatedLast;

                        removedInlineIds.Add(tn.Id.Value);
                        normalizationMapping[tn.Id.Value] = (updatedLast.Id.Value, lastLen);

                        paraModified = true;
                        continue;
                    }
                    else
                    {
                        lastTextNode = tn;
                        mergedChildren.Add(child);
                        continue;
                    }
                }

                // A non-text inline ends the run, so text after it starts a new run.
                lastTextNode = null;
                mergedChildren.Add(child);
            }

            // 3. Prevent zero-child paragraphs (normalization of empty paragraphs)
            if (mergedChildren.Count == 0)
            {
                // This happens only when the paragraph had no children, since each run's first
                // node and every non-text child are kept; the text takes the paragraph's id plus
                // one, e.g. paragraph 40 gets text 41.
                var emptyText = new TextNode(new NodeId<Marker.Text>(p.Id.Value + 1), "");
                mergedChildren.Add(emptyText);
                newNodeLookup[emptyText.Id.Value] = emptyText;
                newParentLookup[emptyText.Id.Value] = p.Id.Value;
                paraModified = true;
            }

            // 4. Clean zero-length annotations
            var validAnnotations = p.Annotations.Where(anno => anno.Start.Offset != anno.End.Offset).ToList();
            if (validAnnotations.Count != p.Annotations.Count)
            {
                paraModified = true;
            }

            // Untouched paragraphs keep their instance, so only changed ones get a new record and
            // lookup entry.
            if (paraModified)
            {
                var updatedPara = p with { Children = mergedChildren, Annotations = validAnnotations };
                newBlocks.Add(updatedPara);
                newNodeLookup[p.Id.Value] = updatedPara;
            }
            else
            {
                newBlocks.Add(p);
            }
        }

        // Removed ids are dropped from both lookups after all blocks are done; the first node of a
        // run is never in this set.
        foreach (var removedId in removedInlineIds)
        {
            newNodeLookup.Remove(removedId);
            newParentLookup.Remove(removedId);
        }

        // Fields other than the document and the two lookups carry over from the incoming state.
        return state with
        {
            Document = new Document(newBlocks),
            NodeLookup = newNodeLookup,
            ParentLookup = newParentLookup
        };
    }

    public static Selection NormalizeSelection(Selection selection, IReadOnlyDictionary<uint, (uint NewNodeId, int OffsetShift)> normalizationMapping)
    {
        var anchor = selection.Anchor;
        var focus = selection.Focus;
        bool modified = false;

        if (normalizationMapping.TryGetValue(selection.Anchor.NodeId, out var ma))
        {
            // The offset grows by the text length now before it, e.g. a caret at 1 in node 6
            // merged after "ab" becomes offset 3 in node 5.
            anchor = new NodePos(ma.NewNodeId, selection.Anchor.Offset + ma.OffsetShift);
            modified = true;
        }

        if (normalizationMapping.TryGetValue(selection.Focus.NodeId, out var mb))
        {
            focus = new NodePos(mb.NewNodeId, selection.Focus.Offset + mb.OffsetShift);
            modified = true;
        }

        // The same instance comes back when neither end was remapped.
        return modified ? selection with { Anchor = anchor, Focus = focus } : selection;
    }
}
