namespace ALBELOR.RichDoc.Model;
/// <summary>
/// Everything the editor UI cares about. The DocumentState is the
/// "compiler output"; the Selection is separate because it changes
/// on every click/keypress without touching the document.
/// </summary>
public record EditorState(DocumentState DocumentState, Selection Selection);
