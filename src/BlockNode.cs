/*
 * Base record for block-level nodes, holding the numeric Id that INode exposes.
 */
namespace ALBELOR.RichDoc.Model;

public abstract record BlockNode(uint Id) : INode;
