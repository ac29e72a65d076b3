/*
 * Code-behind for an announcement view whose close handler climbs the visual tree to the nearest
 * StartupPage ancestor and asks it to hide the announcement overlay.
 */
using System.Windows;
using System.Windows.Controls;

namespace V_Shift
{
    public partial class AnnounceControl : UserControl
    {
        public AnnounceControl()
        {
            InitializeComponent();
        }

        // StartupPage を検索してオーバーレイを閉じるイベントハンドラ
        public void AnnounceOverlayClose_Click(object sender, RoutedEventArgs e)
        {
            // 親を検索して StartupPage.HideAnnounceOverlay() を呼ぶ
            DependencyObject parent = this;
            // The walk stops with null at the root, so outside a StartupPage the click does
            // nothing.
            while (parent != null && !(parent is StartupPage))
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            (parent as StartupPage)?.HideAnnounceOverlay();
        }
    }
}
