/*
 * The two icon choices NoIconType offers: Application or QuestionMark.
 */
namespace Tordadex.MsiEditor.Wpf.UI.Controls
{
    public enum NoIconType
    {
        Application,
        QuestionMark
    }
}
