using ALBELOR.RichDoc.Model;

namespace ALBELOR.RichDoc.Model.Tests;

/// <summary>
/// Joins the library as a caller does: Deserialize, FromDocument, an engine seeded past the
/// highest id, and Serialize to read the result.
/// </summary>
internal static class Doc
{
    public static (DocumentEngine Engine, EditorState State) Load(string markup)
    {
        var doc = DocumentMarkdownSerializer.Deserialize(markup);
        var engine = new DocumentEngine(new DocumentIdProvider(DocumentIdAnalyzer.FindHighestId(doc) + 1));
        return (engine, new EditorState(DocumentState.FromDocument(doc), default));
    }

    /// <summary>The position at offset in the child-th inline of the block-th root paragraph.</summary>
    public static NodePos Pos(EditorState state, int block, int child, int offset) =>
        new(((ParagraphNode)state.DocumentState.Document.RootNodes[block]).Children[child].Id, offset);

    public static DocumentEngine.TransactionResult Run(this DocumentEngine engine, EditorState state, InputType type,
        Selection selection, string data = "", params IDocumentOperation[] extraOps) =>
        engine.ExecuteTransaction(state, new ClientInputEvent(type, selection, data), extraOps);

    public static string Markup(this EditorState state) => DocumentMarkdownSerializer.Serialize(state.DocumentState.Document);

    public static string Markup(this DocumentEngine.TransactionResult result) => result.NewState.Markup();
}
