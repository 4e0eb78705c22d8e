namespace ALBELOR.RichDoc.Model.Marker;

/// <summary>
/// Tags the node kind of a <see cref="NodeId{T}"/>; the marker structs carry nothing, and their
/// names are what NodeId prints, so a Text id 5 prints "Text_5".
/// </summary>
public interface INodeType { }

public readonly struct Text : INodeType { }
public readonly struct Paragraph : INodeType { }
public readonly struct Mention : INodeType { }
public readonly struct ImageInline : INodeType { }
public readonly struct InlineObject : INodeType { }
public readonly struct ImageBlock : INodeType { }
public readonly struct BlockObject : INodeType { }
public readonly struct Table : INodeType { }
public readonly struct TableRow : INodeType { }
public readonly struct TableCell : INodeType { }
