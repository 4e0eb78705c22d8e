/*
 * Pairs one input kind with the selection and the text data it carries.
 */
namespace ALBELOR.RichDoc.Model;
public readonly record struct ClientInputEvent(InputType Type, Selection Selection, string Data);
