/*
 * Identifies supported code editors; numbering starts at 1, so the default value 0 matches no
 * member.
 */
namespace Almeto.Transporter.Models
{
    public enum CodeEditorId
    {
        Atom = 1,
        Sublime,
        VisualStudioCode
    }
}
