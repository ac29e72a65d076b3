/*
 * Window that hosts a new EmployeeSchedulePage in its frame and closes itself when the page raises
 * BackRequested.
 */
using System.Windows;

namespace V_Shift
{
    public partial class EmployeeScheduleDialog : Window
    {
        public EmployeeScheduleDialog()
        {
            InitializeComponent();
            var schedulePage = new EmployeeSchedulePage();
            schedulePage.BackRequested += (s, e) => Close();
            ScheduleFrame.Content = schedulePage;
        }
    }
}
