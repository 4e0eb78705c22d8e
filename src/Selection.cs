/*
 * An editing range from Anchor to Focus, collapsed when both positions are equal.
 */
namespace ALBELOR.RichDoc.Model;
public readonly record struct Selection(
    NodePos Anchor,
    NodePos Focus,
    bool IsBackward = false)
{
    public bool IsCollapsed => Anchor == Focus;

    public static Selection Cursor(NodePos pos) => new(pos, pos);
}
