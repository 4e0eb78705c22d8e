/*
 * Turns a client input event into a sequence of document operations and applies them to a
 * DocumentState, returning the new state and selection along with the lists needed to undo and
 * redo the change. ExecuteTransaction gets the operations from the BeforeInputTranslator. It
 * inverts each one against the state it is about to change, applies it through
 * ApplySingleOperation and carries the selection along, then passes the result to
 * PostOperationNormalizer. Each Execute method builds new lookup dictionaries and a new root list,
 * with the changed paragraph swapped in by id. Annotation offsets count across a whole paragraph,
 * and each non-text inline node takes one slot. EnactUndo and EnactRedo replay stored operation
 * lists and collect their inverses for the opposite stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALBELOR.RichDoc.Model.Marker;

namespace ALBELOR.RichDoc.Model;

/// <summary>
/// The one id provider feeds both the translator and the engine's own fresh text-node ids in
/// ExecuteInsertInlineNode.
/// </summary>
public class DocumentEngine(DocumentIdProvider idProvider)
{
    /// <summary>
    /// Only the NextRawId method is handed over, so the translator can draw ids but gets no other
    /// access to the provider.
    /// </summary>
    private readonly BeforeInputTranslator _translator = new(idProvider.NextRawId);
    private readonly DocumentIdProvider _idProvider = idProvider;

    /// <summary>
    /// InverseOperations is in reverse order of application, so applying it front to back undoes
    /// the last operation first. ForwardOperations keeps the order in which operations ran.
    /// NormalizationMapping maps, for each merge that joined text, the source paragraph's first
    /// text-node id to the target's last text-node id and that node's length before the merge.
    /// </summary>
    public record TransactionResult(
        EditorState NewState,
        List<IDocumentOperation> InverseOperations,
        List<IDocumentOperation> ForwardOperations,
        IReadOnlyDictionary<uint, (uint NewOwnerId, int Offset)> NormalizationMapping);

    /// <summary>
    /// The translated operations run first and additionalOps after them, all in one pass, so the
    /// returned lists and the final state cover both.
    /// </summary>
    public TransactionResult ExecuteTransaction(EditorState currentState, ClientInputEvent clientEvent, params IDocumentOperation[] additionalOps)
    {
        IEnumerable<IDocumentOperation> operations = _translator.TranslateToOperations(currentState, clientEvent);

        if (additionalOps.Length > 0)
            operations = operations.Concat(additionalOps);

        var state = currentState.DocumentState;
        var selection = clientEvent.Selection;

        var mergeNormalizationMap = new Dictionary<uint, (uint newOwnerId, int offset)>();
        var inverseOps = new List<IDocumentOperation>();
        var forwardOps = new List<IDocumentOperation>();

        foreach (var op in operations)
        {
            // A SetSelectionOp only replaces the running selection; it is not applied, not
            // inverted and not recorded in either returned list.
            if (op is SetSelectionOp selOp)
            {
                selection = selOp.TargetSelection;
                continue;
            }
            // Merke dir die letzte Textlänge, BEVOR der Merge stattfindet
            if (op is MergeBlocksOp mergeOp)
            {
                // The pair must be read before ApplySingleOperation runs, because the merge joins
                // the two text nodes and drops the source's first node. Only a merge where the
                // target ends with a text node and the source starts with one gets an entry, the
                // same case in which ExecuteMergeBlocks joins their text.
                if (state.NodeLookup.TryGetValue(mergeOp.TargetBlockId, out var tNode) && tNode is ParagraphNode targetPara &&
                    state.NodeLookup.TryGetValue(mergeOp.SourceBlockId, out var sNode) && sNode is ParagraphNode sourcePara)
                {
                    // Finde das letzte Text-Node des Zielabsatzes
                    if (targetPara.Children.LastOrDefault() is TextNode lastTextOfTarget &&
                        sourcePara.Children.FirstOrDefault() is TextNode firstTextOfSource)
                    {
                        // Example: the target ends with text "Hello" and the source starts with
                        // node 42 "World". The entry maps 42 to the target text node and 5, the
                        // offset at which "World" begins in the joined "HelloWorld". A later entry
                        // for the same source node overwrites this one.
                        mergeNormalizationMap[firstTextOfSource.Id.Value] = (lastTextOfTarget.Id.Value, lastTextOfTarget.Value.Length);
                    }
                }
            }
            // Berechne Inverse & wende Op an
            var inverseOp = op.Invert(state);
            // The inverse is taken from the state before op runs; inserting each at index 0 puts
            // the inverse of the last operation first.
            inverseOps.Insert(0, inverseOp);
            forwardOps.Add(op);
            // The state is threaded through, so each op sees the result of the one before it; a
            // merge that follows a delete works on the shortened text.
            state = ApplySingleOperation(state, op);
            // The selection is carried through each op so that it refers to positions in the state
            // that op produced, a merged-away node's positions included.
            selection = SelectionTransformer.TransformSelection(selection, op);
            // The selection is normalized with the mapping collected so far, so entries from an
            // earlier merge in the same transaction already apply to it.
            selection = PostOperationNormalizer.NormalizeSelection(selection, mergeNormalizationMap);
        }
        // The document is normalized once, after all ops, with every merge entry of the
        // transaction.
        state = PostOperationNormalizer.Normalize(state, mergeNormalizationMap);
        // The selection is normalized again against the finished map, after the last per-step
        // pass.
        var finalSelection = PostOperationNormalizer.NormalizeSelection(selection, mergeNormalizationMap);

        // After typing or pasting, a selection that still spans a range is collapsed to a cursor
        // at its focus end; other input types keep the range.
        if (clientEvent.Type == InputType.InsertText || clientEvent.Type == InputType.InsertFromPaste)
        {
            if (!finalSelection.IsCollapsed)
            {
                finalSelection = Selection.Cursor(finalSelection.Focus);
            }
        }

        // The returned mapping is the dictionary filled during the loop; it is empty if no merge
        // joined two text nodes.
        return new TransactionResult(new EditorState(state, finalSelection), inverseOps, forwardOps, mergeNormalizationMap);
    }

    /// <summary>
    /// Changes only the selection: the document state is reused as is, the forward list stays
    /// empty, and the inverse list holds the inverted SetSelectionOp built from the target and the
    /// current selection.
    /// </summary>
    public TransactionResult ExecuteSelectionChange(EditorState currentState, Selection targetSelection)
    {
        var op = new SetSelectionOp(targetSelection, currentState.Selection);
        return new TransactionResult(
            new EditorState(currentState.DocumentState, targetSelection),
            new List<IDocumentOperation> { op.Invert(currentState.DocumentState) },
            new List<IDocumentOperation>(),
            new Dictionary<uint, (uint, int)>());
    }

    /// <summary>
    /// Routes each operation to the method that builds the new state; SetSelectionOp leaves the
    /// state unchanged and any other type throws NotImplementedException.
    /// </summary>
    private DocumentState ApplySingleOperation(DocumentState state, IDocumentOperation op) => op switch
    {
        InsertTextOp insertOp => ExecuteInsertText(state, insertOp),
        DeleteTextOp deleteOp => ExecuteDeleteText(state, deleteOp),
        SplitBlockOp splitOp => ExecuteSplitBlock(state, splitOp),
        MergeBlocksOp mergeOp => ExecuteMergeBlocks(state, mergeOp),
        DeleteBlockOp deleteBlockOp => ExecuteDeleteBlock(state, deleteBlockOp),
        InsertBlockOp insertBlockOp => ExecuteInsertBlock(state, insertBlockOp),
        InsertInlineNodeOp insertInlineOp => ExecuteInsertInlineNode(state, insertInlineOp),
        DeleteInlineNodeOp deleteInlineOp => ExecuteDeleteInlineNode(state, deleteInlineOp),
        AddAnnotationOp addAnnoOp => ExecuteAddAnnotation(state, addAnnoOp),
        RemoveAnnotationOp removeAnnoOp => ExecuteRemoveAnnotation(state, removeAnnoOp),
        TransformParagraphOp transOp => ExecuteTransformParagraph(state, transOp),
        SetSelectionOp => state,
        _ => throw new NotImplementedException($"Die Operation '{op.GetType().Name}' wird von der Engine nicht unterstützt."),
    };

    // Die Business-Logik zum Umwandeln des AST
    private DocumentState ExecuteTransformParagraph(DocumentState state, TransformParagraphOp op)
    {
        // The cast throws if the block is missing or not a paragraph. Only Type, Depth and Order
        // change; children and annotations are kept.
        var para = (ParagraphNode)state.NodeLookup[op.BlockId];

        // Modifiziert den Record sicher per with-Ausdruck
        var newPara = para with
        {
            Type = op.NewType,
            Depth = op.NewDepth,
            Order = op.NewOrder
        };

        // Copying the dictionary leaves the incoming state's lookup as it was; ParentLookup is
        // reused because no child moves.
        var newLookup = new Dictionary<uint, INode>(state.NodeLookup) { [op.BlockId] = newPara };
        // The paragraph is swapped in by id among the root nodes and keeps its position.
        var kids = state.Document.RootNodes.Select(root => root.Id == op.BlockId ? newPara : root).ToList();

        return state with { Document = state.Document with { RootNodes = kids }, NodeLookup = newLookup };
    }

    /// <summary>
    /// Splits the text node at the position and puts the inline node between the halves. Example:
    /// "abcd" at offset 2 gives "ab" under the old id, then the inline, then "cd" under a new id,
    /// followed by the paragraph's remaining children.
    /// </summary>
    private DocumentState ExecuteInsertInlineNode(DocumentState state, InsertInlineNodeOp op)
    {
        var textNode = (TextNode)state.NodeLookup[op.Pos.NodeId];
        var parentParagraphId = state.ParentLookup[op.Pos.NodeId];
        var paragraph = (ParagraphNode)state.NodeLookup[parentParagraphId];

        // Substring throws if the offset is past the end of the text. An offset of 0 or the full
        // length leaves an empty half, which still stays in the children.
        var beforeText = textNode.Value.Substring(0, op.Pos.Offset);
        var afterText = textNode.Value.Substring(op.Pos.Offset);

        var leftTextNode = textNode with { Value = beforeText };
        // The right half gets the op's id or a fresh one, while the left half keeps the original
        // id, so positions before the split stay valid.
        var rightTextNode = new TextNode(new NodeId<Text>(op.NewInlineId ?? _idProvider.NextRawId()), afterText);

        // Erstellt den Raum für den MentionNode physisch im AST!
        var childIndex = paragraph.Children.FindIndex(c => c.Id == op.Pos.NodeId);
        // Children before the split node are kept in order; those after it are appended once the
        // new nodes are in place.
        var newChildren = paragraph.Children.Take(childIndex).ToList();
        // An op that names the split node itself (an undone delete with no text before the inline)
        // puts the inline straight before that node, which keeps its id and text.
        if (op.NewInlineId != textNode.Id.Value)
            newChildren.Add(leftTextNode);
        newChildren.Add(op.InlineNode);
        newChildren.Add(rightTextNode);
        newChildren.AddRange(paragraph.Children.Skip(childIndex + 1));

        // Annotationen an der Platzierung ausrichten
        var absoluteInsertOffset = GetAbsoluteOffsetInParagraph(paragraph, op.Pos);
        // Each annotation boundary at or after the insertion point moves one place for the
        // inline's slot. Example with insertion at 2: an annotation 2..5 becomes 3..6 and so
        // starts after the inline, while 0..2 becomes 0..3 and now covers it.
        var newAnnotations = paragraph.Annotations.Select(anno => {
            var s = anno.Start;
            var e = anno.End;
            bool changed = false;

            if (anno.Start.Offset >= absoluteInsertOffset) { s = new BlockCharPos(s.Offset + 1); changed = true; }
            if (anno.End.Offset >= absoluteInsertOffset) { e = new BlockCharPos(e.Offset + 1); changed = true; }

            return changed ? anno with { Start = s, End = e } : anno;
        }).ToList();


        var newParagraph = paragraph with { Children = newChildren, Annotations = newAnnotations };

        // Entries are set in order, so when the op names the split node itself, that key gets the
        // right half, the node that actually stays in the children.
        var newLookup = new Dictionary<uint, INode>(state.NodeLookup) {
            [textNode.Id.Value] = leftTextNode,
            [rightTextNode.Id.Value] = rightTextNode,
            [op.InlineNode.Id] = op.InlineNode,
            [parentParagraphId] = newParagraph };

        // The original text node keeps its parent entry; only the new right half and the inline
        // node need one.
        var newParentLookup = new Dictionary<uint, uint>(state.ParentLookup);
        newParentLookup[rightTextNode.Id.Value] = parentParagraphId;
        newParentLookup[op.InlineNode.Id] = parentParagraphId;

        var kids = state.Document.RootNodes.Select(root => root.Id == parentParagraphId ? newParagraph : root).ToList();

        return state with { Document = state.Document with { RootNodes = kids }, NodeLookup = newLookup, ParentLookup = newParentLookup };
    }

    // Mapping für den Mention-Node
    private DocumentState ExecuteDeleteInlineNode(DocumentState state, DeleteInlineNodeOp op)
    {
        // A missing or non-paragraph parent makes this a no-op, unlike RemoveAnnotation, which
        // throws.
        if (!state.NodeLookup.TryGetValue(op.ParentBlockId, out var node) || node is not ParagraphNode paragraph)
            return state;

        var newLookup = new Dictionary<uint, INode>(state.NodeLookup);
        var newParentLookup = new Dictionary<uint, uint>(state.ParentLookup);

        // The text nodes on either side of the mention are not joined back together here (the
        // normalizer does that); annotations after it shift back by the one place the insert added.
        var deleteOffset = GetAbsoluteOffsetInParagraph(paragraph, new NodePos(op.InlineNodeId));
        // Only the inline node is dropped from the children; the text nodes around it stay as
        // separate nodes.
        var newChildren = paragraph.Children.Where(c => c.Id != op.InlineNodeId).ToList();
        // Boundaries strictly after the inline's slot move back one. Example with the inline at 4:
        // 5..8 becomes 4..7 and 2..4 stays. The annotation 4..5, which covered only the inline,
        // becomes the empty 4..4.
        var newAnnotations = paragraph.Annotations.Select(anno => anno with {
            Start = new BlockCharPos(anno.Start.Offset > deleteOffset ? anno.Start.Offset - 1 : anno.Start.Offset),
            End = new BlockCharPos(anno.End.Offset > deleteOffset ? anno.End.Offset - 1 : anno.End.Offset) }).ToList();
        var newParagraph = paragraph with { Children = newChildren, Annotations = newAnnotations };

        // The inline's own entries leave both lookups, and the paragraph entry points at the
        // rebuilt paragraph.
        newLookup.Remove(op.InlineNodeId);
        newParentLookup.Remove(op.InlineNodeId);
        newLookup[op.ParentBlockId] = newParagraph;

        var kids = state.Document.RootNodes.Select(root => root.Id == op.ParentBlockId ? newParagraph : root).ToList();

        return state with { Document = state.Document with { RootNodes = kids }, NodeLookup = newLookup, ParentLookup = newParentLookup };
    }

    /// <summary>
    /// Appends the annotation as given, without checking its offsets or whether an equal one
    /// exists; a missing or non-paragraph block throws at the cast.
    /// </summary>
    private DocumentState ExecuteAddAnnotation(DocumentState state, AddAnnotationOp op)
    {
        var paragraph = (ParagraphNode)state.NodeLookup[op.BlockId];
        // Annotation zu den bestehenden Annotationen hinzufügen
        var newAnnotations = new List<Annotation>(paragraph.Annotations) { op.Anno };
        var newParagraph = paragraph with { Annotations = newAnnotations };
        var newLookup = new Dictionary<uint, INode>(state.NodeLookup) { [op.BlockId] = newParagraph };
        var kids = state.Document.RootNodes.Select(root => root.Id == op.BlockId ? newParagraph : root).ToList();

        return state with { Document = state.Document with { RootNodes = kids }, NodeLookup = newLookup };
    }

    /// <summary>
    /// Matches on type, start and end only, so other fields of the annotation are ignored, and
    /// every entry with those three values is removed at once. With no match, the new list holds
    /// the same annotations.
    /// </summary>
    private DocumentState ExecuteRemoveAnnotation(DocumentState state, RemoveAnnotationOp op)
    {
        if (!state.NodeLookup.TryGetValue(op.BlockId, out var node) || node is not ParagraphNode paragraph)
            throw new ValidationError($"RemoveAnnotation fehlgeschlagen: Block {op.BlockId} existiert nicht oder ist kein ParagraphNode.");

        // Alle Marker mit exakt diesem Offset und Typ entfernen
        var newAnnotations = paragraph.Annotations.Where(anno =>
            !(anno.Type == op.Anno.Type &&
              anno.Start.Offset == op.Anno.Start.Offset &&
              anno.End.Offset == op.Anno.End.Offset)).ToList();

        var newParagraph = paragraph with { Annotations = newAnnotations };
        var newLookup = new Dictionary<uint, INode>(state.NodeLookup) { [op.BlockId] = newParagraph };
        var kids = state.Document.RootNodes.Select(root => root.Id == op.BlockId ? newParagraph : root).ToList();

        return state with { Document = state.Document with { RootNodes = kids }, NodeLookup = newLookup };
    }

    /// <summary>
    /// Adds the block to NodeLookup and, for a paragraph, also its direct children with the
    /// paragraph as their parent, then places the block among the root nodes.
    /// </summary>
    private DocumentState ExecuteInsertBlock(DocumentState state, InsertBlockOp op)
    {
        var newLookup = new Dictionary<uint, INode>(state.NodeLookup);
        var newParentLookup = new Dictionary<uint, uint>(state.ParentLookup);

        newLookup[op.Block.Id] = op.Block;

        if (op.Block is ParagraphNode para)
        {
            foreach (var child in para.Children)
            {
                newLookup[child.Id] = child;
                newParentLookup[child.Id] = para.Id.Value;
            }
        }

        var kids = new List<BlockNode>(state.Document.RootNodes);
        // An out-of-range index is clamped rather than rejected: -3 inserts at the front, and any
        // index past the end appends.
        var safeIndex = Math.Clamp(op.Index, 0, kids.Count);
        kids.Insert(safeIndex, op.Block);

        return state with { Document = state.Document with { RootNodes = kids }, NodeLookup = newLookup, ParentLookup = newParentLookup };
    }

    /// <summary>
    /// Inserts text inside one text node, so no nodes are added or removed and ParentLookup is
    /// reused.
    /// </summary>
    private DocumentState ExecuteInsertText(DocumentState state, InsertTextOp op)
    {
        var textNode = (TextNode)state.NodeLookup[op.Pos.NodeId];
        // String.Insert throws if the offset lies outside the text.
        var newText = textNode.Value.Insert(op.Pos.Offset, op.Value);
        var newTextNode = textNode with { Value = newText };

        var parentParagraphId = state.ParentLookup[op.Pos.NodeId];
        var paragraph = (ParagraphNode)state.NodeLookup[parentParagraphId];

        var newChildren = paragraph.Children.Select(c => c.Id == op.Pos.NodeId ? newTextNode : c).ToList();

        var absoluteInsertOffset = GetAbsoluteOffsetInParagraph(paragraph, op.Pos);

        var newAnnotations = paragraph.Annotations.Select(anno => {
            var s = anno.Start;
            var e = anno.End;
            bool changed = false;

            // As with inline inserts, boundaries at or after the insertion point move by the
            // inserted length. Example: inserting "xy" at 3 turns 3..6 into 5..8 and 0..3 into
            // 0..5, so text typed at an annotation's end extends it.
            if (anno.Start.Offset >= absoluteInsertOffset) { s = new BlockCharPos(s.Offset + op.Value.Length); changed = true; }
            if (anno.End.Offset >= absoluteInsertOffset) { e = new BlockCharPos(e.Offset + op.Value.Length); changed = true; }

            return changed ? anno with { Start = s, End = e } : anno;
        }).ToList();

        // When the op carries its own annotation list, that list replaces the computed one whole
        // and the shifted offsets are discarded.
        var newParagraph = paragraph with { Children = newChildren, Annotations = op.Annotations ?? newAnnotations };
        var kids = state.Document.RootNodes.Select(root => root.Id == parentParagraphId ? newParagraph : root).ToList();

        var newLookup = new Dictionary<uint, INode>(state.NodeLookup) { [textNode.Id.Value] = newTextNode, [parentParagraphId] = newParagraph };
        return state with { Document = state.Document with { RootNodes = kids }, NodeLookup = newLookup };
    }

    /// <summary>
    /// Removes Length characters inside one text node; String.Remove throws if the range runs past
    /// the text.
    /// </summary>
    private DocumentState ExecuteDeleteText(DocumentState state, DeleteTextOp op)
    {
        var textNode = (TextNode)state.NodeLookup[op.Pos.NodeId];
        var newText = textNode.Value.Remove(op.Pos.Offset, op.Length);
        var newTextNode = textNode with { Value = newText };

        var parentParagraphId = state.ParentLookup[op.Pos.NodeId];
        var paragraph = (ParagraphNode)state.NodeLookup[parentParagraphId];

        var newChildren = paragraph.Children.Select(c => c.Id == op.Pos.NodeId ? newTextNode : c).ToList();

        var absoluteDeleteOffset = GetAbsoluteOffsetInParagraph(paragraph, op.Pos);

        var newAnnotations = paragraph.Annotations.Select(anno => {
            var s = anno.Start;
            var e = anno.End;
            bool changed = false;

            // A boundary past the deleted range moves back by Length, one inside the range snaps
            // to its start, and one at or before the start stays. Example deleting 2 at 4 (range
            // 4..6): 3..5 becomes 3..4, 5..9 becomes 4..7, and 4..6 collapses to the empty 4..4.
            if (anno.Start.Offset >= absoluteDeleteOffset + op.Length) { s = new BlockCharPos(s.Offset - op.Length); changed = true; }
            else if (anno.Start.Offset > absoluteDeleteOffset) { s = new BlockCharPos(absoluteDeleteOffset); changed = true; }

            if (anno.End.Offset >= absoluteDeleteOffset + op.Length) { e = new BlockCharPos(e.Offset - op.Length); changed = true; }
            else if (anno.End.Offset > absoluteDeleteOffset) { e = new BlockCharPos(absoluteDeleteOffset); changed = true; }

            return changed ? anno with { Start = s, End = e } : anno;
        }).ToList();

        var newParagraph = paragraph with { Children = newChildren, Annotations = newAnnotations };
        var kids = state.Document.RootNodes.Select(root => root.Id == parentParagraphId ? newParagraph : root).ToList();

        var newLookup = new Dictionary<uint, INode>(state.NodeLookup) { [textNode.Id.Value] = newTextNode, [parentParagraphId] = newParagraph };
        return state with { Document = state.Document with { RootNodes = kids }, NodeLookup = newLookup };
    }

    /// <summary>
    /// Splits a paragraph at a text position. The left part keeps the paragraph id and the original
    /// text-node id. The right part takes op.NewBlockId and starts with text node op.NewInlineId,
    /// which holds the rest of the split text.
    /// </summary>
    private DocumentState ExecuteSplitBlock(DocumentState state, SplitBlockOp op)
    {
        var textNode = (TextNode)state.NodeLookup[op.Pos.NodeId];
        var parentParagraphId = state.ParentLookup[op.Pos.NodeId];
        var paragraph = (ParagraphNode)state.NodeLookup[parentParagraphId];

        // The absolute offset is taken from the paragraph before the split and is used to divide
        // the annotations.
        var absoluteSplitOffset = GetAbsoluteOffsetInParagraph(paragraph, op.Pos);

        var leftText = textNode.Value.Substring(0, op.Pos.Offset);
        var rightText = textNode.Value.Substring(op.Pos.Offset);

        var leftTextNode = textNode with { Value = leftText };
        // Unlike the inline insert, the right node's id comes only from the op, with no fallback
        // to the provider.
        var rightTextNode = new TextNode(new NodeId<Text>(op.NewInlineId), rightText);

        var splitIndex = paragraph.Children.FindIndex(c => c.Id == op.Pos.NodeId);
        var leftChildren = paragraph.Children.Take(splitIndex).ToList();
        // An op that names the split node itself (an undone merge after an inline node) moves that
        // node on whole, with its id.
        if (op.NewInlineId != textNode.Id.Value)
            leftChildren.Add(leftTextNode);

        var rightChildren = new List<InlineNode> { rightTextNode };
        rightChildren.AddRange(paragraph.Children.Skip(splitIndex + 1));

        var leftAnnotations = new List<Annotation>();
        var rightAnnotations = new List<Annotation>();

        foreach (var anno in paragraph.Annotations)
        {
            // Example split at 5: 1..4 stays left, 6..9 goes right as 1..4, and 3..8 is cut into
            // left 3..5 and right 0..3. An annotation ending exactly at 5 stays left, and so does
            // an empty 5..5.
            if (anno.End.Offset <= absoluteSplitOffset)
            {
                leftAnnotations.Add(anno); // Liegt komplett links
            }
            else if (anno.Start.Offset >= absoluteSplitOffset)
            {
                // Liegt komplett rechts, Offset normalisieren (auf 0 stellen)
                rightAnnotations.Add(anno with {
                    Start = new BlockCharPos(anno.Start.Offset - absoluteSplitOffset),
                    End = new BlockCharPos(anno.End.Offset - absoluteSplitOffset)
                });
            }
            else
            {
                // Wird genau von der Schnittstelle durchkreuzt! (z.B. Cursor in der Mitte)
                leftAnnotations.Add(anno with { End = new BlockCharPos(absoluteSplitOffset) });
                // The crossing annotation ends up in both paragraphs as two independent
                // annotations.
                rightAnnotations.Add(anno with {
                    Start = new BlockCharPos(0),
                    End = new BlockCharPos(anno.End.Offset - absoluteSplitOffset)
                });
            }
        }

        var leftParagraph = paragraph with { Children = leftChildren, Annotations = leftAnnotations };
        // Type, Depth and Order come from the op (Normal for Enter, the merged-away paragraph's for
        // an undone merge), not from the left paragraph.
        var rightParagraph = new ParagraphNode(new NodeId<Paragraph>(op.NewBlockId), rightChildren, rightAnnotations, op.NewType, op.NewDepth, op.NewOrder);

        // SelectMany replaces the split paragraph with its two halves at the same position; other
        // roots keep their order.
        var kids = state.Document.RootNodes.SelectMany(root => root.Id == parentParagraphId ? new BlockNode[] { leftParagraph, rightParagraph } : new BlockNode[] { root }).ToList();

        // As in the inline insert, if the op names the split node itself, the right text node
        // overwrites the left one under that key.
        var newLookup = new Dictionary<uint, INode>(state.NodeLookup) {
            [textNode.Id.Value] = leftTextNode,
            [op.NewInlineId] = rightTextNode,
            [paragraph.Id.Value] = leftParagraph,
            [op.NewBlockId] = rightParagraph };
        // Every child that moved right, the new text node included, is reparented to the new
        // block; children left behind keep their entries.
        var newParentLookup = new Dictionary<uint, uint>(state.ParentLookup) { [op.NewInlineId] = op.NewBlockId };

        foreach (var child in rightChildren)
            newParentLookup[child.Id] = op.NewBlockId;

        return state with { Document = new Document(kids), NodeLookup = newLookup, ParentLookup = newParentLookup };
    }

    /// <summary>
    /// Appends the source paragraph to the target and removes the source. When the target ends with
    /// a text node and the source starts with one, the two texts join in the target's last node and
    /// the source's first node disappears.
    /// </summary>
    private DocumentState ExecuteMergeBlocks(DocumentState state, MergeBlocksOp op)
    {
        var targetPara = (ParagraphNode)state.NodeLookup[op.TargetBlockId];
        var sourcePara = (ParagraphNode)state.NodeLookup[op.SourceBlockId];

        // Taken before any child moves, so source annotations shift by the target's full length.
        // Example: target "Hi" plus a mention has length 3, so a source annotation 0..2 becomes
        // 3..5.
        var offsetAdjustment = GetParagraphTotalLength(targetPara);
        var newChildren = new List<InlineNode>(targetPara.Children);

        uint? mergedTextNodeId = null;
        if (targetPara.Children.LastOrDefault() is TextNode lastText &&
            sourcePara.Children.FirstOrDefault() is TextNode firstText)
        {
            // The joined node keeps the target's id: "ab" and "cd" give "abcd" under the target
            // node's id.
            var mergedText = lastText with { Value = lastText.Value + firstText.Value };
            newChildren[^1] = mergedText;

            // The source's remaining children follow the joined node unchanged.
            if (sourcePara.Children.Count > 1)
                newChildren.AddRange(sourcePara.Children.Skip(1));

            // Recorded so the loop below drops this id from both lookups instead of reparenting
            // it.
            mergedTextNodeId = firstText.Id.Value;

            // WICHTIG: Lookups für den physikalisch gemergten Text-Node aktualisieren!
            state.NodeLookup[lastText.Id.Value] = mergedText;
        }
        else
        {
            // Without two text nodes at the seam, as when the target ends in a mention, all source
            // children are appended as they are.
            newChildren.AddRange(sourcePara.Children);
        }

        // Target annotations keep their offsets; only the source's are shifted.
        var newAnnotations = new List<Annotation>(targetPara.Annotations);
        foreach (var anno in sourcePara.Annotations)
        {
            newAnnotations.Add(anno with {
                Start = new BlockCharPos(anno.Start.Offset + offsetAdjustment),
                End = new BlockCharPos(anno.End.Offset + offsetAdjustment)
            });
        }

        var updatedTargetParagraph = targetPara with { Children = newChildren, Annotations = newAnnotations };
        // The source leaves the root list, and the target is replaced in place.
        var kids = state.Document.RootNodes.Where(n => n.Id != op.SourceBlockId).Select(n => n.Id == op.TargetBlockId ? updatedTargetParagraph : n).ToList();
        var newLookup = new Dictionary<uint, INode>(state.NodeLookup) { [op.TargetBlockId] = updatedTargetParagraph };
        var newParentLookup = new Dictionary<uint, uint>(state.ParentLookup);
        newLookup.Remove(op.SourceBlockId);
        newParentLookup.Remove(op.SourceBlockId);

        // Each source child other than the joined text node is reparented to the target and keeps
        // its node from the incoming lookup.
        foreach (var child in sourcePara.Children)
        {
            if (child.Id == mergedTextNodeId)
            {
                newLookup.Remove(child.Id);
                newParentLookup.Remove(child.Id);
            }
            else
            {
                newParentLookup[child.Id] = op.TargetBlockId;
                newLookup[child.Id] = state.NodeLookup[child.Id];
            }
        }
        return state with { Document = new Document(kids), NodeLookup = newLookup, ParentLookup = newParentLookup };
    }

    /// <summary>
    /// Deletes a node by id; an unknown id leaves the state unchanged. For a paragraph, its direct
    /// children leave both lookups as well.
    /// </summary>
    private DocumentState ExecuteDeleteBlock(DocumentState state, DeleteBlockOp op)
    {
        if (!state.NodeLookup.TryGetValue(op.BlockId, out var node)) return state;
        var newLookup = new Dictionary<uint, INode>(state.NodeLookup);
        var newParentLookup = new Dictionary<uint, uint>(state.ParentLookup);

        newLookup.Remove(op.BlockId);
        newParentLookup.Remove(op.BlockId);

        if (node is ParagraphNode para)
        {
            foreach (var child in para.Children)
            {
                newLookup.Remove(child.Id);
                newParentLookup.Remove(child.Id);
            }
        }

        // An id with a parent entry is treated as an inline child and removed from that
        // paragraph's children; the root list changes only by the replaced paragraph.
        if (state.ParentLookup.TryGetValue(op.BlockId, out var parentId))
        {
            var parentPara = (ParagraphNode)state.NodeLookup[parentId];
            var newChildren = parentPara.Children.Where(c => c.Id != op.BlockId).ToList();
            var newParagraph = parentPara with { Children = newChildren };

            newLookup[parentId] = newParagraph;

            var kids = state.Document.RootNodes.Select(n => n.Id == parentId ? newParagraph : n).ToList();
            return state with { Document = state.Document with { RootNodes = kids }, NodeLookup = newLookup, ParentLookup = newParentLookup };
        }

        // Otherwise the id is taken out of the root nodes.
        var finalKids = state.Document.RootNodes.Where(n => n.Id != op.BlockId).ToList();
        return state with { Document = state.Document with { RootNodes = finalKids }, NodeLookup = newLookup, ParentLookup = newParentLookup };
    }

    /// <summary>
    /// Pops one undo entry and applies its stored operations in their stored order, which is
    /// already reversed. With no entry, the current state is returned unchanged.
    /// </summary>
    public EditorState EnactUndo(EditorState currentState, UndoManager undoManager)
    {
        if (!undoManager.TryPopUndo(out var undoItem) || undoItem == null) return currentState;

        var state = currentState.DocumentState;
        var currentInverseOps = new List<IDocumentOperation>();

        foreach (var op in undoItem.InverseOperations)
        {
            // Each op is inverted against the state before it runs and inserted at the front, so
            // the redo list comes out in reverse of this replay.
            currentInverseOps.Insert(0, op.Invert(state));
            state = ApplySingleOperation(state, op);
        }

        // Auch hier die finale Normalisierung erzwingen.
        // Wir übergeben ein leeres Dictionary.
        var emptyMap = new Dictionary<uint, (uint, int)>();
        // The empty map means normalization runs without merge entries, since none are collected
        // during replay.
        state = PostOperationNormalizer.Normalize(state, emptyMap);

        // The redo entry gets the selection from before the undo, while the returned state takes
        // the selection stored with the undo entry; the replayed ops do not transform any
        // selection.
        undoManager.PushRedo(currentInverseOps, currentState.Selection);

        return new EditorState(state, undoItem.OriginalSelection);
    }

    /// <summary>
    /// Mirrors EnactUndo on the redo stack: it replays the entry's operations, collects their
    /// inverses and pushes them as an undo entry.
    /// </summary>
    public EditorState EnactRedo(EditorState currentState, UndoManager undoManager)
    {
        if (!undoManager.TryPopRedo(out var redoItem) || redoItem == null) return currentState;

        var state = currentState.DocumentState;
        var currentInverseOps = new List<IDocumentOperation>();
        var emptyMap = new Dictionary<uint, (uint, int)>();

        foreach (var op in redoItem.InverseOperations)
        {
            currentInverseOps.Insert(0, op.Invert(state));
            state = ApplySingleOperation(state, op);
        }

        // Auch hier die finale Normalisierung erzwingen
        state = PostOperationNormalizer.Normalize(state, emptyMap);

        // clearRedo: false is passed so that pushing this undo entry is not told to empty the redo
        // stack.
        undoManager.PushUndo(currentInverseOps, currentState.Selection, clearRedo: false);

        return new EditorState(state, redoItem.OriginalSelection);
    }

    /// <summary>
    /// Sums the lengths of the children before the named node and adds the position's own offset.
    /// Example with children "ab", a mention and "cde": offset 1 in "cde" gives 2 + 1 + 1 = 4. If
    /// no child has the id, the result is the paragraph's total length.
    /// </summary>
    public static int GetAbsoluteOffsetInParagraph(ParagraphNode paragraph, NodePos pos)
    {
        int absoluteOffset = 0;
        foreach (var child in paragraph.Children)
        {
            if (child.Id == pos.NodeId)
                return absoluteOffset + pos.Offset;
            absoluteOffset += GetInlineNodeLength(child);
        }
        return absoluteOffset;
    }

    // Hilfsmethode: Ermittelt die Gesamtlänge eines Absatzes für Merges
    public static int GetParagraphTotalLength(ParagraphNode paragraph)
    {
        // Uses the same per-node lengths as GetAbsoluteOffsetInParagraph, so text "Hi" followed by
        // a mention totals 3, and a paragraph with no children gives 0.
        return paragraph.Children.Sum(GetInlineNodeLength);
    }

    /// <summary>
    /// Mentions, inline images and inline objects take one character slot each, as the U+FFFC
    /// sentinel does in the markup codec's flat text.
    /// </summary>
    public static int GetInlineNodeLength(InlineNode child) => child switch
    {
        TextNode t => t.Value.Length,
        _ => 1
    };
}
