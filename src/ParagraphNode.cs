/*
 * Paragraph block holding inline children, annotations and formatting fields; its typed Id hides
 * the base uint Id, which stores TypedId.Value.
 */
using System.Diagnostics;
using ALBELOR.RichDoc.Model.Marker;

namespace ALBELOR.RichDoc.Model;

[DebuggerDisplay("[p:{TypedId.Value}]{Children.Count}")]
public record ParagraphNode(
    NodeId<Paragraph> TypedId, 
    List<InlineNode> Children,
    List<Annotation> Annotations,
    ParaType Type = ParaType.Normal, 
    int Depth = 0,
    int? Order = null) 
    : BlockNode(TypedId.Value)
{
    new public NodeId<Paragraph> Id => TypedId;

    // Utility methods
    public bool IsHeading => Type == ParaType.Heading;
    /// <summary>
    /// Bullet and Numbered types both count as list items.
    /// </summary>
    public bool IsListItem => Type == ParaType.Bullet || Type == ParaType.Numbered;
}
