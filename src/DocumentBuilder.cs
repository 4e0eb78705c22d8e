/*
 * Turns a small line-based text format into an EditorState holding a document and a selection.
 * Build splits the input into trimmed, non-empty lines. A line starting with "[p:" opens a
 * paragraph, and its bracket tag gives the id and an optional type. Text after the tag, and on the
 * lines that follow, goes to ParseInlines, which makes a TextNode from each "{t:N}text" run. The ▲
 * and ▼ characters mark the selection's anchor and focus, and their offsets come back through ref
 * parameters shared by every call. A paragraph is stored only when the next one starts or the
 * input ends, so its children are complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ALBELOR.RichDoc.Model
{
    public static class DocumentBuilder
    {
        /// <summary>
        /// Marker characters are removed from a run's text, and their index becomes an offset in
        /// the selection.
        /// </summary>
        private const char AnchorChar = '▲';
        private const char FocusChar = '▼';
        private const string ParagraphStart = "[p:";
        private const char BlockEnd = ']';
        private const char InlineEnd = '}';

        public static EditorState Build(string dsl, List<Tuple<uint, Annotation>> annotations = null)
        {
            var blocks = new List<BlockNode>();
            var nodeLookup = new Dictionary<uint, INode>();
            var inlineToParaId = new Dictionary<uint, uint>();
            NodePos? anchorPos = null;
            NodePos? focusPos = null;

            var lines = dsl.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToList();
            ParagraphNode currentPara = null;
            List<InlineNode> currentInlines = null;
            foreach (var line in lines)
            {
                if (line.StartsWith(ParagraphStart))
                {
                    // finalize prior paragraph
                    if (currentPara != null && currentInlines != null)
                    {
                        // The copy keeps the id, type and annotation list, and takes the inline
                        // list that ParseInlines filled.
                        var para = currentPara with { Children = currentInlines };
                        blocks.Add(para);
                        nodeLookup[para.Id.Value] = para;
                        foreach (var inline in currentInlines)
                            inlineToParaId[inline.Id] = para.Id.Value;
                    }
                    // start new paragraph
                    var id = ParseId(line, ParagraphStart);
                    // For "[p:3,h2]", ParseId reads 3 and this call reads the h2 type.
                    var (ptype, level) = ParseParagraphType(line);
                    currentPara = new ParagraphNode(new NodeId<Marker.Paragraph>(id), new List<InlineNode>(), new List<Annotation>(), ptype, level);
                    currentInlines = new List<InlineNode>();

                    // inline 処理
                    var rest = line.Substring(line.IndexOf(BlockEnd) + 1).Trim();
                    if (!string.IsNullOrEmpty(rest))
                    {
                        ParseInlines(rest, currentPara.Id.Value, currentInlines, nodeLookup, ref anchorPos, ref focusPos);
                    }
                }
                else if (currentInlines != null && currentPara != null)
                {
                    // This branch lets a paragraph's runs continue over several lines, and it
                    // skips lines that come before the first paragraph.
                    ParseInlines(line, currentPara.Id.Value, currentInlines, nodeLookup, ref anchorPos, ref focusPos);
                }
            }
            // finalize last paragraph
            if (currentPara != null && currentInlines != null)
            {
                var para = currentPara with { Children = currentInlines };
                blocks.Add(para);
                nodeLookup[para.Id.Value] = para;
                foreach (var inline in currentInlines)
                    inlineToParaId[inline.Id] = para.Id.Value;
            }

            // ▲▼がどこにも無かったら、先頭の TextNode の先頭に置く
            if (anchorPos == null && focusPos == null)
            {
                // If there is no TextNode at all, both positions fall back to node id 0 at offset
                // 0.
                var firstTextNode = nodeLookup.Values.OfType<TextNode>().FirstOrDefault();
                var nodeId = firstTextNode?.Id.Value ?? 0;
                anchorPos = new NodePos(nodeId, 0);
                focusPos = new NodePos(nodeId, 0);
            }
            else if(anchorPos != null && focusPos==null)
            {
                // A single marker gives a collapsed selection, with anchor and focus at the same
                // spot.
                focusPos = anchorPos;
            }
            else if(anchorPos == null && focusPos != null)
            {
                anchorPos = focusPos;
            }

            // Each key must be a paragraph id: the indexer throws if the id is absent, and the
            // cast throws if the id is a text node.
            if (annotations != null)
                foreach (var (key, ann) in annotations)
                    ((ParagraphNode)nodeLookup[key]).Annotations.Add(ann);

            var state = new DocumentState(new Document(blocks), nodeLookup, inlineToParaId);
            var selection = new Selection(anchorPos.Value, focusPos.Value, false);

            return new EditorState(state, selection);
        }

        static uint ParseId(string tag, string prefix) {
            // For "[p:12,h1]", start is 3, ']' is at 8 and ',' is at 5, so the comma wins and "12"
            // is parsed.
            int start = tag.IndexOf(prefix) + prefix.Length;

            // 次の区切り文字を探す
            int delimIndex = tag.IndexOf(BlockEnd, start);
            // Falling back to '}' covers a tag with no ']'; if neither '}' nor ']' is found,
            // delimIndex stays -1 and the Substring call throws.
            if (delimIndex == -1)
                delimIndex = tag.IndexOf(InlineEnd, start);

            int commaIndex = tag.IndexOf(',', start);
            if (commaIndex != -1 && commaIndex < delimIndex)
                delimIndex = commaIndex;

            return uint.Parse(tag.Substring(start, delimIndex - start));
        }

        static (ParaType, int) ParseParagraphType(string line)
        {
            int endIdx = line.IndexOf(BlockEnd);
            if (endIdx == -1) return (ParaType.Normal, 0);

            // parts[0] is the id and parts[1] the type code, so " H2 " becomes "h2" and maps to
            // (Heading, 2).
            var parts = line.Substring(ParagraphStart.Length, endIdx - ParagraphStart.Length).Split(',');
            if (parts.Length < 2) return (ParaType.Normal, 0);

            string typeStr = parts[1].Trim().ToLower();
            return typeStr switch
            {
                "h1" => (ParaType.Heading, 1),
                "h2" => (ParaType.Heading, 2),
                "h3" => (ParaType.Heading, 3),
                "h4" => (ParaType.Heading, 4),
                "h5" => (ParaType.Heading, 5),
                "h6" => (ParaType.Heading, 6),
                "b0" => (ParaType.Bullet, 0),
                "b1" => (ParaType.Bullet, 1),
                "b2" => (ParaType.Bullet, 2),
                "n0" => (ParaType.Numbered, 0),
                "n1" => (ParaType.Numbered, 1),
                _ => (ParaType.Normal, 0)
            };
        }


        static void ParseInlines(string content, uint parentId,List<InlineNode> inlines, Dictionary<uint, INode> nodeLookup, ref NodePos? anchorPos, ref NodePos? focusPos)
        {
            // Each match captures the id and the text up to the next '{', so a run's text cannot
            // contain '{', and text outside the matches is dropped.
            var matches = Regex.Matches(content, @"\{t:(\d+)\}([^\{]*)");
            foreach (Match m in matches)
            {
                uint id = uint.Parse(m.Groups[1].Value);
                string c = m.Groups[2].Value;

                int anchorpos = c.IndexOf(AnchorChar);
                int focuspos = c.IndexOf(FocusChar);
                string clean = c.Replace(AnchorChar.ToString(), "").Replace(FocusChar.ToString(), "");
                // Each marker removes one character, so this throws only when a run holds more
                // than two marker characters in total.
                if (clean.Length < c.Length - 2) throw new Exception("too many markers in " + c);

                if (anchorpos != -1)
                {
                    // For "a▼b▲c", anchor is found at 3 and focus at 1, so the anchor drops to 2
                    // in "abc", which is between b and c.
                    var pos = focuspos != -1 && focuspos < anchorpos ? anchorpos - 1 : anchorpos;
                    anchorPos = new NodePos(id, pos);
                }

                if (focuspos != -1)
                {
                    var pos = anchorpos != -1 && anchorpos < focuspos ? focuspos - 1 : focuspos;
                    focusPos = new NodePos(id, pos);
                }

                // A marker in a later run replaces any earlier position, because the ref arguments
                // are shared across all runs and lines.
                var text = new TextNode(new NodeId<Marker.Text>(id), clean);
                inlines.Add(text);
                nodeLookup[id] = text;
            }
        }
    }
}
