/*
 * Holds a document as an ordered list of its top-level blocks.
 */
namespace ALBELOR.RichDoc.Model;
public record Document(List<BlockNode> RootNodes);
