using System.Windows;

namespace MSIGeneratorWPF.UI.Windows
{
    /// <summary>
    /// The message/input box of MsgBoxWPFWrapper.ShowMessage.
    /// </summary>
    public partial class MsgBoxWPFWindow : Window
    {
        public MsgBoxWPFWindow()
        {
            InitializeComponent();
        }
    }
}
