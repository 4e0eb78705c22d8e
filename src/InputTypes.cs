namespace ALBELOR.RichDoc.Model;

/// <summary>
/// Represents the type of input action as defined by the <see href="https://rawgit.com/w3c/input-events/v1/index.html#interface-InputEvent-Attributes">W3C Input Events API</see>.
/// </summary>
public enum InputType
{
    /// <summary>
    /// Insert typed plain text. The actual text is delivered via <c>Data</c> and <c>DataTransfer</c>.
    /// </summary>
    InsertText,

    /// <summary>
    /// Insert text from a paste operation. Expect <c>DataTransfer</c> to be populated.
    /// </summary>
    InsertFromPaste,

    /// <summary>
    /// Insert a paragraph break (e.g., due to the Return key).
    /// </summary>
    InsertParagraph,

    /// <summary>
    /// Insert a line break (e.g., due to Shift+Return).
    /// </summary>
    InsertLineBreak,

    /// <summary>
    /// Delete previous character or selection content (e.g., Backspace key).
    /// </summary>
    DeleteContentBackward,

    /// <summary>
    /// Apply bold formatting to selection.
    /// </summary>
    FormatBold,

    /// <summary>
    /// Apply italic formatting to selection.
    /// </summary>
    FormatItalic,

    /// <summary>
    /// Apply underline formatting to selection.
    /// </summary>
    FormatUnderline,

    /// <summary>
    /// Toggle the selected paragraphs between a heading of level 1, 2 or 3 and a normal paragraph.
    /// </summary>
    FormatHeading1,
    FormatHeading2,
    FormatHeading3,

    /// <summary>
    /// Toggle the selected paragraphs between a bullet or numbered list item and a normal paragraph.
    /// </summary>
    FormatBullet,
    FormatNumbered,
}

/// <summary>
/// Provides extension methods for <see cref="InputType"/>.
/// </summary>
public static class InputTypeExtensions
{
    /// <summary>
    /// Attempts to parse a string value into an <see cref="InputType"/>.
    /// </summary>
    /// <param name="value">The string representation of the input type (e.g., "insertText").</param>
    /// <param name="result">When this method returns, contains the parsed <see cref="InputType"/> value if parsing succeeded; otherwise, a default value.</param>
    /// <returns><c>true</c> if the value was successfully parsed; otherwise, <c>false</c>.</returns>
    public static bool TryParse(string value, out InputType result)
    {
        // Matching is exact and case-sensitive, so "InsertText" or " insertText" fall through to
        // null and parsing fails. Names outside this list, such as other input types a browser may
        // send, also fail.
        InputType? parsed = value switch
        {
            "insertText" => InputType.InsertText,
            "insertFromPaste" => InputType.InsertFromPaste,
            "insertParagraph" => InputType.InsertParagraph,
            "deleteContentBackward" => InputType.DeleteContentBackward,
            "insertLineBreak" => InputType.InsertLineBreak,
            "formatBold" => InputType.FormatBold,
            "formatItalic" => InputType.FormatItalic,
            "formatUnderline" => InputType.FormatUnderline,
            _ => null,
        };
        // On failure result is still set to InsertText, not left unset, so callers must check the
        // return value and never read result alone. With a nullable, InsertText stays a real match
        // and is not confused with the fallback.
        result = parsed ?? InputType.InsertText;
        return parsed.HasValue;
    }
}
