namespace ALBELOR.RichDoc.Model;

/// <summary>
/// A character offset within a paragraph, counted over its inline children.
/// </summary>
public readonly record struct BlockCharPos(int Offset);

/// <summary>
/// A mark over the paragraph's characters from Start to End; Metadata is null when not given.
/// </summary>
public record Annotation(string Type, BlockCharPos Start, BlockCharPos End, Dictionary<string, string>? Metadata = null);
