/*
 * Declares the shared interface for nodes that expose a numeric Id.
 */
namespace ALBELOR.RichDoc.Model;

public interface INode {
    uint Id { get; }
}
