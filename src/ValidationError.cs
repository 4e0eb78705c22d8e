/*
 * An exception that carries only a message string.
 */
namespace ALBELOR.RichDoc.Model;
public class ValidationError : Exception
{
    public ValidationError(string message) : base(message) { }
}
