namespace ALBELOR.RichDoc.Model;

/// <summary>
/// Inline nodes live *inside* paragraphs—text, emoji, mentions, inline code, etc.
/// </summary>
public abstract record InlineNode(uint Id) : INode
{
    /// <summary>
    /// Explicit interface implementation, so derived records can hide Id with a typed NodeId while
    /// INode still sees the raw uint.
    /// </summary>
    uint INode.Id => Id;
}
