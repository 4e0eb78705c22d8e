/*
 * Lists the four kinds of paragraph: normal, heading, bullet and numbered.
 */
namespace ALBELOR.RichDoc.Model;

public enum ParaType { Normal, Heading, Bullet, Numbered }
