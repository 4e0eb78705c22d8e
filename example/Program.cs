using ALBELOR.RichDoc.Model;

// Reads a markup file, presses Enter at the end of its first text, types the given text, then
// undoes and redoes the typing, printing the markup after each step.
var doc = DocumentMarkdownSerializer.Deserialize(File.ReadAllText(args[0]));
var engine = new DocumentEngine(new DocumentIdProvider(DocumentIdAnalyzer.FindHighestId(doc) + 1));
var undo = new UndoManager();

var firstText = ((ParagraphNode)doc.RootNodes[0]).Children.OfType<TextNode>().First();
var state = new EditorState(DocumentState.FromDocument(doc), Selection.Cursor(new NodePos(firstText.Id.Value, firstText.Value.Length)));

foreach (var (type, data) in new[] { (InputType.InsertParagraph, ""), (InputType.InsertText, args[1]) })
{
    var result = engine.ExecuteTransaction(state, new ClientInputEvent(type, state.Selection, data));
    undo.PushUndo(result.InverseOperations, state.Selection);
    state = result.NewState;
    Print($"after {type}", state);
}

state = engine.EnactUndo(state, undo);
Print("after undo", state);
state = engine.EnactRedo(state, undo);
Print("after redo", state);

static void Print(string step, EditorState state) =>
    Console.WriteLine($"--- {step}\n{DocumentMarkdownSerializer.Serialize(state.DocumentState.Document)}\n");
