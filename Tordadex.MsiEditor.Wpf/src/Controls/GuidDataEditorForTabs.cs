/*
 * Restyles the inherited generate button with the common button style when the shared resource
 * dictionary is found; without the dictionary nothing changes, and a missing button throws.
 */
namespace Tordadex.MsiEditor.Wpf.Controls
{
    public class GuidDataEditorForTabs : GuidDataEditor
    {
        public GuidDataEditorForTabs()
        {
            if (!(TryFindResource("ResourceDictionaryGen") is System.Windows.ResourceDictionary resources))
            {
                return;
            }

            if (!(FindName("btnGenerate") is System.Windows.Controls.Button button))
            {
                throw new System.Exception("Control with name 'btnGenerate' doesn't exist in GuidDataEditor control.");
            }

            button.Style = resources["CommonButtonStyle"] as System.Windows.Style;
        }
    }
}
