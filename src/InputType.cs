namespace ALBELOR.RichDoc.Model;

/// <summary>
/// Names follow the browser input event inputType values, plus formatting commands.
/// </summary>
public enum InputType {
    InsertText,
    InsertFromPaste,
    InsertParagraph,
    DeleteContentBackward,
    InsertLineBreak,
    FormatBold,
    FormatItalic,
    FormatUnderline,
    FormatHeading1,
    FormatHeading2,
    FormatHeading3,
    FormatBullet,
    FormatNumbered
}
