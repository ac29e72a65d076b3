/*
 * Private enums for the page's display mode and zoom level choices.
 */
using System.Windows.Controls;

namespace V_Shift
{
    public partial class MainPage : Page
    {
        private enum DisplayMode { Staff, User }
        private enum ZoomLevel { Default, HalfHour, QuarterHour }
    }
}
