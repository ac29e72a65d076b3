using System.Windows;

namespace V_Shift
{
    public partial class EmployeeScheduleDialog : Window
    {
        public EmployeeScheduleDialog()
        {
            InitializeComponent();
            ScheduleFrame.Content = new EmployeeSchedulePage();
            ((EmployeeSchedulePage)ScheduleFrame.Content).BackRequested += (s, e) => Close();
        }
    }
}
