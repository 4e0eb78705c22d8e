/*
 * Declares an edit that can build its own inverse from the state before it.
 */
namespace ALBELOR.RichDoc.Model;

public interface IDocumentOperation
{
    IDocumentOperation Invert(DocumentState snapshotBeforeOp);
}
