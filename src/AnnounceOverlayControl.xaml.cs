/*
 * Code-behind for the announcement overlay; it only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace V_Shift
{
    public partial class AnnounceOverlayControl : UserControl
    {
        public AnnounceOverlayControl()
        {
            InitializeComponent();
        }
    }
}
