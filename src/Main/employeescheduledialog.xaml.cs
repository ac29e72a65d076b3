using System.Windows;

namespace V_Shift
{
    public partial class EmployeeScheduleDialog : Window
    {
        public EmployeeScheduleDialog()
        {
            InitializeComponent();
            ScheduleFrame.Content = new EmployeeSchedulePage();
        }
    }
}
