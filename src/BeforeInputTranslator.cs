/*
 * Turns one client input event and its anchor and focus selection into a sequence of document
 * operations, which are built here but not applied. TranslateToOperations switches on the input
 * type. Text, paragraph and line-break input first clear an expanded selection through
 * GenerateDeleteOpsForRange, then act at the earlier end that GetChronologicalStart finds. Mark
 * formatting is toggled paragraph by paragraph by GenerateToggleAnnotationOps on offsets counted
 * across a whole paragraph. Heading and list formatting yields one TransformParagraphOp per
 * paragraph block in the range. Every lookup reads the single DocumentState taken from the editor
 * state, and nothing here changes it, so each position refers to the document as it was before any
 * yielded operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALBELOR.RichDoc.Model
{
    public class BeforeInputTranslator
    {
        /// <summary>
        /// Supplies new node ids. It is called only while the result of TranslateToOperations is
        /// being enumerated, two ids per SplitBlockOp, so enumerating the same result twice draws
        /// different ids.
        /// </summary>
        private readonly Func<uint> _idGenerator;
        public BeforeInputTranslator(Func<uint> idGenerator) => _idGenerator = idGenerator;

        /// <summary>
        /// Übersetzt einen Client-Input-Event deterministisch in atomare IDocumentOperations.
        /// Bricht bei Sonderfällen (z.B. Löschen über mehrere Blöcke hinweg) volumnfähig auf.
        /// </summary>
        public IEnumerable<IDocumentOperation> TranslateToOperations(EditorState editorState, ClientInputEvent e)
        {
            var sel = e.Selection;
            bool isExpanded = !sel.IsCollapsed;
            var state = editorState.DocumentState;

            // The method is an iterator: nothing below runs until the caller enumerates the
            // result, including the exceptions. Operations come out in the order they are to be
            // applied.
            switch (e.Type)
            {
                case InputType.InsertText:
                case InputType.InsertFromPaste:
                    if (isExpanded)
                    {
                        foreach (var op in GenerateDeleteOpsForRange(state, sel.Anchor, sel.Focus))
                            yield return op;
                        // The insertion point is the earlier selection end, read from the
                        // unchanged state. Every deletion yielded before it lies at or after that
                        // point, so the point still names the right place once they are applied.
                        // Null data becomes an empty insert.
                        yield return new InsertTextOp(GetChronologicalStart(state, sel.Anchor, sel.Focus), e.Data ?? "");
                    }
                    else
                    {
                        yield return new InsertTextOp(sel.Focus, e.Data ?? "");
                    }
                    break;

                case InputType.InsertParagraph:
                    if (isExpanded)
                    {
                        foreach (var op in GenerateDeleteOpsForRange(state, sel.Anchor, sel.Focus))
                            yield return op;
                        var splitPos = GetChronologicalStart(state, sel.Anchor, sel.Focus);
                        yield return new SplitBlockOp(splitPos, _idGenerator(), _idGenerator());
                    }
                    else
                    {
                        yield return new SplitBlockOp(sel.Focus, _idGenerator(), _idGenerator());
                    }
                    break;

                case InputType.DeleteContentBackward:
                    if (isExpanded)
                    {
                        foreach (var op in GenerateDeleteOpsForRange(state, sel.Anchor, sel.Focus))
                            yield return op;
                    }
                    else
                    {
                        var currentPos = sel.Focus;
                        if (!state.ParentLookup.TryGetValue(currentPos.NodeId, out uint currentParagraphId))
                            throw new ValidationError($"Verwaister Knoten ohne Parent: {currentPos.NodeId}");

                        // The cast assumes the caret's parent is a paragraph; any other block type
                        // throws InvalidCastException here.
                        var block = (ParagraphNode)state.NodeLookup[currentParagraphId];

                        // Backspace am Anfang des Blocks → Blöcke verschmelzen
                        if (currentPos.Offset == 0 && block.Children.First().Id == currentPos.NodeId)
                        {
                            int idx = state.Document.RootNodes.FindIndex(n => n.Id == currentParagraphId);
                            // After an image, object or table block there is no paragraph to merge
                            // into, as before the first block.
                            if (idx > 0 && state.Document.RootNodes[idx - 1] is ParagraphNode prevBlock)
                            {
                                yield return new MergeBlocksOp(currentParagraphId, prevBlock.Id.Value);
                            }
                        }
                        else if (currentPos.Offset > 0)
                        {
                            // Deletes the one character before the caret in the same text node,
                            // e.g. a caret at offset 3 gives a one-character delete at offset 2.
                            yield return new DeleteTextOp(currentPos with { Offset = currentPos.Offset - 1 }, 1);
                        }
                        else
                        {
                            // At offset 0 in a child other than the first, the last character of a
                            // previous text is deleted, or a previous inline node as a whole.
                            int chIdx = block.Children.FindIndex(c => c.Id == currentPos.NodeId);
                            // chIdx is -1 when the caret node is not among the block's children,
                            // and then nothing is yielded. Index 0 cannot reach here, because the
                            // first child is handled in the first branch.
                            if (chIdx > 0)
                            {
                                var prevChild = block.Children[chIdx - 1];
                                yield return prevChild is TextNode prevText
                                    ? new DeleteTextOp(new NodePos(prevText.Id.Value, prevText.Value.Length - 1), 1)
                                    : new DeleteInlineNodeOp(currentParagraphId, prevChild.Id);
                            }
                        }
                    }
                    break;

                case InputType.InsertLineBreak:
                    if (isExpanded)
                    {
                        foreach (var op in GenerateDeleteOpsForRange(state, sel.Anchor, sel.Focus))
                            yield return op;
                    }
                    // For a collapsed selection both ends are equal, and the anchor is returned.
                    // For an expanded one the break goes where the deleted range began. The break
                    // is a newline character inserted into the text, not a block split.
                    var pos = GetChronologicalStart(state, sel.Anchor, sel.Focus);
                    yield return new InsertTextOp(pos, "\n");
                    break;

                case InputType.FormatBold:
                case InputType.FormatItalic:
                case InputType.FormatUnderline:
                    // Strips the six-character "Format" prefix from the enum name and lowercases
                    // the rest, so FormatBold becomes "bold". Renaming these enum members
                    // therefore changes the annotation type.
                    string annoType = e.Type.ToString().Substring(6).ToLower();
                    if (isExpanded)
                    {
                        // Findet bestehende Marks (entfernen bei erneutem Ausführen) 
                        // oder wendet sie an (Toggle-Verhalten)
                        var start = GetChronologicalStart(state, sel.Anchor, sel.Focus);
                        // End is whichever selection end is not the start; if both ends are equal,
                        // the focus is taken.
                        var end = start == sel.Anchor ? sel.Focus : sel.Anchor;
                        uint startBlockId = state.ParentLookup[start.NodeId];
                        uint endBlockId = state.ParentLookup[end.NodeId];
                        int startIdx = state.Document.RootNodes.FindIndex(n => n.Id == startBlockId);
                        int endIdx = state.Document.RootNodes.FindIndex(n => n.Id == endBlockId);
                        var startBlock = (ParagraphNode)state.NodeLookup[startBlockId];
                        int startBlockLength = DocumentEngine.GetParagraphTotalLength(startBlock);
                        int startOffset = DocumentEngine.GetAbsoluteOffsetInParagraph(startBlock, start);
                        // Offsets count characters across the whole paragraph. When the selection
                        // continues into a later block, the start block is covered up to its total
                        // length.
                        int endOffset = startBlockId != endBlockId ? startBlockLength : DocumentEngine.GetAbsoluteOffsetInParagraph(startBlock, end);

                        foreach (var op in GenerateToggleAnnotationOps(startBlock, startBlockId, annoType, new BlockCharPos(startOffset), new BlockCharPos(endOffset)))
                            yield return op;

                        // Paragraphs strictly between the start and end blocks are toggled over
                        // their full length, and other block types there are skipped. Each block
                        // decides its own toggle, so a range that is bold in one paragraph and
                        // plain in the next is unbolded in the first and bolded in the second.
                        for (int i = startIdx + 1; i < endIdx; i++)
                        {
                            if (state.Document.RootNodes[i] is ParagraphNode p)
                            {
                                int length = DocumentEngine.GetParagraphTotalLength(p);
                                foreach (var op in GenerateToggleAnnotationOps(p, p.Id.Value, annoType, new BlockCharPos(0), new BlockCharPos(length)))
                                    yield return op;
                            }
                        }

                        // The end block is covered from offset 0 up to the focus, e.g. an end at
                        // absolute offset 4 gives the range 0 to 4.
                        if (startBlockId != endBlockId)
                        {
                            var endBlock = (ParagraphNode)state.NodeLookup[endBlockId];
                            int endBlockOffset = DocumentEngine.GetAbsoluteOffsetInParagraph(endBlock, end);
                            foreach (var op in GenerateToggleAnnotationOps(endBlock, endBlockId, annoType, new BlockCharPos(0), new BlockCharPos(endBlockOffset)))
                                yield return op;
                        }
                    }
                    else
                    {
                        uint blockId = state.ParentLookup[sel.Focus.NodeId];
                        int offset = DocumentEngine.GetAbsoluteOffsetInParagraph((ParagraphNode)state.NodeLookup[blockId], sel.Focus);
                        // With no range, a zero-length annotation is added at the caret. This path
                        // bypasses the toggle logic, so it never removes a mark.
                        yield return new AddAnnotationOp(blockId, new Annotation(annoType, new BlockCharPos(offset), new BlockCharPos(offset)));
                    }
                    break;

                case InputType.FormatHeading1:
                case InputType.FormatHeading2:
                case InputType.FormatHeading3:
                    int targetDepth = e.Type == InputType.FormatHeading1 ? 1 : (e.Type == InputType.FormatHeading2 ? 2 : 3);
                    if (isExpanded)
                    {
                        var start = GetChronologicalStart(state, sel.Anchor, sel.Focus);
                        var end = start == sel.Anchor ? sel.Focus : sel.Anchor;
                        uint startBlockId = state.ParentLookup[start.NodeId];
                        uint endBlockId = state.ParentLookup[end.NodeId];

                        var allBlocks = state.Document.RootNodes;
                        int idx1 = allBlocks.FindIndex(n => n.Id == startBlockId);
                        int idx2 = allBlocks.FindIndex(n => n.Id == endBlockId);

                        // The loop runs from the start block to the end block inclusive, so a
                        // selection inside one block touches only that block.
                        for (int i = idx1; i <= idx2; i++)
                        {
                            if (allBlocks[i] is ParagraphNode p)
                            {
                                // A paragraph that is already a heading of the same depth reverts
                                // to Normal with depth 0. Any other paragraph, including a heading
                                // of another depth, becomes a heading of the target depth.
                                bool isToggle = p.Type == ParaType.Heading && p.Depth == targetDepth;
                                yield return new TransformParagraphOp(p.Id.Value, isToggle ? ParaType.Normal : ParaType.Heading, isToggle ? 0 : targetDepth);
                            }
                        }
                    }
                    else
                    {
                        uint blockId = state.ParentLookup[sel.Focus.NodeId];
                        var block = (ParagraphNode)state.NodeLookup[blockId];
                        bool isToggle = block.Type == ParaType.Heading && block.Depth == targetDepth;
                        yield return new TransformParagraphOp(blockId, isToggle ? ParaType.Normal : ParaType.Heading, isToggle ? 0 : targetDepth);
                    }
                    break;

                case InputType.FormatBullet:
                case InputType.FormatNumbered:
                    ParaType listType = e.Type == InputType.FormatBullet ? ParaType.Bullet : ParaType.Numbered;
                    if (isExpanded)
                    {
                        var start = GetChronologicalStart(state, sel.Anchor, sel.Focus);
                        var end = start == sel.Anchor ? sel.Focus : sel.Anchor;
                        uint startBlockId = state.ParentLookup[start.NodeId];
                        uint endBlockId = state.ParentLookup[end.NodeId];

                        var allBlocks = state.Document.RootNodes;
                        int idx1 = allBlocks.FindIndex(n => n.Id == startBlockId);
                        int idx2 = allBlocks.FindIndex(n => n.Id == endBlockId);

                        // List numbers count only the paragraphs converted to numbered items in
                        // this range. With three paragraphs whose middle one is already numbered,
                        // the first gets 1, the middle reverts to Normal, and the third gets 2.
                        int counter = 1;
                        for (int i = idx1; i <= idx2; i++)
                        {
                            if (allBlocks[i] is ParagraphNode p)
                            {
                                bool isToggle = p.Type == listType;
                                // Only the paragraph type is compared, so a bullet paragraph under
                                // FormatNumbered is converted rather than reverted. Conversion
                                // keeps the depth, reverting resets it to 0, and only numbered
                                // conversions pass a number.
                                yield return new TransformParagraphOp(p.Id.Value, isToggle ? ParaType.Normal : listType, isToggle ? 0 : p.Depth, listType == ParaType.Numbered && !isToggle ? counter : null);
                                if (!isToggle && listType == ParaType.Numbered)
                                    counter++;
                            }
                        }
                    }
                    else
                    {
                        uint blockId = state.ParentLookup[sel.Focus.NodeId];
                        var block = (ParagraphNode)state.NodeLookup[blockId];
                        bool isToggle = block.Type == listType;
                        // A single paragraph made numbered always starts at 1, whatever numbered
                        // paragraphs surround it.
                        yield return new TransformParagraphOp(blockId, isToggle ? ParaType.Normal : listType, isToggle ? 0 : block.Depth, listType == ParaType.Numbered && !isToggle ? 1 : null);
                    }
                    break;

                default:
                    // An unhandled type fails only when enumeration reaches this point, and no
                    // operation has been yielded by then.
                    throw new NotSupportedException($"Der Browser-InputType '{e.Type}' wird serverseitig nicht unterstützt.");
            }
        }

        /// <summary>
        /// Yields the deletions in order of application: the tail of the start node and the head of
        /// the end node, then the end block's earlier children, the blocks in between, the merge,
        /// and last the start block's later children. Example: start at offset 2 of "hello" in P1
        /// [hello, image, ab], end at offset 1 of "zz" in P3 [xy, zz], with P2 between. This gives
        /// delete 3 at hello offset 2, delete 1 at zz offset 0, delete xy, delete block P2, merge
        /// P3 into P1, delete ab, then delete the image.
        /// </summary>
        private static IEnumerable<IDocumentOperation> GenerateDeleteOpsForRange(DocumentState state, NodePos anchor, NodePos focus)
        {
            var start = GetChronologicalStart(state, anchor, focus);
            var end = start == anchor ? focus : anchor;

            // Fall 1: Alles im selben Knoten
            if (start.NodeId == end.NodeId)
            {
                // Within one node the start comes first, so the length is not negative. Zero means
                // nothing is selected, and nothing is yielded.
                int length = end.Offset - start.Offset;
                if (length > 0) yield return new DeleteTextOp(start, length);
                yield break;
            }

            // Both ends must be registered in ParentLookup. The two blocks are the same when the
            // range spans sibling nodes of one paragraph.
            uint startBlockId = state.ParentLookup[start.NodeId];
            uint endBlockId = state.ParentLookup[end.NodeId];
            var startPara = (ParagraphNode)state.NodeLookup[startBlockId];
            var endPara = (ParagraphNode)state.NodeLookup[endBlockId];
            int startChild = startPara.Children.FindIndex(c => c.Id == start.NodeId);

            // Löschen des Restes im Start-Knoten
            var startTextLen = ((TextNode)state.NodeLookup[start.NodeId]).Value.Length;
            // The start node is cast to TextNode, so a range that starts in another inline node
            // throws. rest counts the characters from the start offset to the end of the node.
            int rest = startTextLen - start.Offset;
            if (rest > 0) yield return new DeleteTextOp(start, rest);

            // Löschen vom Anfang des End-Knotens bis zum Offset
            if (end.Offset > 0) yield return new DeleteTextOp(end with { Offset = 0 }, end.Offset);

            // Dazwischenliegende Absätze komplett entfernen
            if (startBlockId != endBlockId)
            {
                // The end block's children before the end node go before the merge, so that its
                // first child is text by then.
                foreach (var op in DeleteWholeChildren(endPara, 0, endPara.Children.FindIndex(c => c.Id == end.NodeId)))
                    yield return op;

                // Every top-level block strictly between the two, paragraph or not, is removed by
                // id.
                int pStart = state.Document.RootNodes.FindIndex(n => n.Id == startBlockId);
                int pEnd = state.Document.RootNodes.FindIndex(n => n.Id == endBlockId);

                for (int i = pStart + 1; i < pEnd; i++)
                {
                    yield return new DeleteBlockOp(state.Document.RootNodes[i].Id);
                }

                // End-Absatz an den Start-Absatz anhängen
                yield return new MergeBlocksOp(endBlockId, startBlockId);
            }

            // The start block's children after the start node, up to the end node in the same
            // block, go after the merge, so that its inverse splits where the block ended.
            int endChild = startBlockId == endBlockId ? startPara.Children.FindIndex(c => c.Id == end.NodeId) : startPara.Children.Count;
            foreach (var op in DeleteWholeChildren(startPara, startChild + 1, endChild))
                yield return op;
        }

        /// <summary>
        /// Deletes the children from index <paramref name="from"/> up to, not including, <paramref name="to"/>,
        /// right to left: texts are emptied and left to the normalizer, and other inline nodes are
        /// removed while a text still follows them, which their inverse needs to put them back.
        /// </summary>
        private static IEnumerable<IDocumentOperation> DeleteWholeChildren(ParagraphNode paragraph, int from, int to)
        {
            // An empty span (to <= from) yields nothing. For example, from 1 to 3 visits index 2
            // and then index 1.
            for (int i = to - 1; i >= from; i--)
            {
                if (paragraph.Children[i] is TextNode text)
                {
                    if (text.Value.Length > 0) yield return new DeleteTextOp(new NodePos(text.Id.Value), text.Value.Length);
                }
                else
                    yield return new DeleteInlineNodeOp(paragraph.Id.Value, paragraph.Children[i].Id);
            }
        }

        /// <summary>
        /// Toggles one mark type over [selStart, selEnd) in one paragraph. If any annotation of
        /// that type overlaps the range, each overlapping one is removed and its parts outside the
        /// range are added back; otherwise one new annotation covers the range. Example: bold 2–10
        /// with a selection of 4–6 yields remove 2–10, add 2–4 and add 6–10.
        /// </summary>
        private static IEnumerable<IDocumentOperation> GenerateToggleAnnotationOps(ParagraphNode paragraph, uint blockId, string annoType, BlockCharPos selStart, BlockCharPos selEnd)
        {
            // Empty or reversed ranges change nothing, so a block touched only at a boundary is
            // left as it is.
            if (selStart.Offset >= selEnd.Offset)
                yield break;

            bool hasOverlap = false;
            // Overlap is strict: an annotation that only touches the range, such as one ending
            // exactly at selStart, is neither removed nor counted. The range then gets a new
            // annotation beside it.
            foreach (var anno in paragraph.Annotations.Where(a => a.Type == annoType && a.Start.Offset < selEnd.Offset && a.End.Offset > selStart.Offset))
            {
                hasOverlap = true;
                yield return new RemoveAnnotationOp(blockId, anno);

                if (anno.Start.Offset < selStart.Offset)
                    yield return new AddAnnotationOp(blockId, new Annotation(annoType, anno.Start, selStart));
                if (anno.End.Offset > selEnd.Offset)
                    yield return new AddAnnotationOp(blockId, new Annotation(annoType, selEnd, anno.End));
            }

            // Partial overlap counts as overlap, so a range that is only partly bold loses bold
            // entirely rather than becoming fully bold.
            if (!hasOverlap)
            {
                yield return new AddAnnotationOp(blockId, new Annotation(annoType, selStart, selEnd));
            }
        }

        /// <summary>
        /// Returns whichever of a and b comes first in document order. It compares by offset within
        /// one node, by child index within one paragraph, and otherwise by the position of their
        /// blocks among the root nodes.
        /// </summary>
        private static NodePos GetChronologicalStart(DocumentState state, NodePos a, NodePos b)
        {
            // Equal offsets return a, so a collapsed selection resolves to its anchor.
            if (a.NodeId == b.NodeId)
                return a.Offset <= b.Offset ? a : b;

            uint blockA = state.ParentLookup[a.NodeId];
            uint blockB = state.ParentLookup[b.NodeId];

            if (blockA == blockB)
            {
                var para = (ParagraphNode)state.NodeLookup[blockA];
                int idxA = para.Children.FindIndex(c => c.Id == a.NodeId);
                int idxB = para.Children.FindIndex(c => c.Id == b.NodeId);
                // The nodes differ here, so only child order decides and the offsets play no part.
                return idxA < idxB ? a : b;
            }

            int rootA = state.Document.RootNodes.FindIndex(n => n.Id == blockA);
            int rootB = state.Document.RootNodes.FindIndex(n => n.Id == blockB);
            return rootA < rootB ? a : b;
        }
    }
}
