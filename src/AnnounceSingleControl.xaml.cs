/*
 * Code-behind for a single-announcement view; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;


namespace V_Shift
{
    public partial class AnnounceSingleControl : UserControl
    {
        public AnnounceSingleControl()
        {
            InitializeComponent();
        }
    }
}
