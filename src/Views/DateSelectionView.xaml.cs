/*
 * Code-behind for the date selection view; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace V_Shift.Views
{
    public partial class DateSelectionView : UserControl
    {
        public DateSelectionView()
        {
            InitializeComponent();
        }
    }
} 
