/*
 * Loads the employee list through EmployeeManager, lets callers reorder it and writes it back. It
 * also pushes a reorder-mode flag to every employee. Reordering changes the observable collection
 * in place, so bound views update without a new collection; the new order is kept only once Save
 * is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace V_Shift
{
    public class EmployeeViewModel : INotifyPropertyChanged
    {
        private ObservableCollection<Employee> _employees;

        private bool _isReorderMode;
        public bool IsReorderMode
        {
            get => _isReorderMode;
            set
            {
                // Only a real change raises the event and walks the list, so setting the same
                // value again does nothing.
                if (_isReorderMode != value)
                {
                    _isReorderMode = value;
                    OnPropertyChanged(nameof(IsReorderMode));

                    // 各Employeeにモード切替を通知
                    foreach (var emp in Employees)
                    {
                        emp.IsSortMode = value;
                    }
                }
            }
        }

        public ObservableCollection<Employee> Employees
        {
            get => _employees;
            set
            {
                _employees = value;
                OnPropertyChanged(nameof(Employees));
            }
        }

        public EmployeeViewModel()
        {
            Employees = new ObservableCollection<Employee>(EmployeeManager.LoadEmployees());
        }

        public void Save()
        {
            EmployeeManager.SaveEmployees(new List<Employee>(Employees));
        }

        /// <summary>
        /// Indices follow remove-then-insert order. With [A,B,C], moving 0 to 2 removes A to leave
        /// [B,C], then inserts at 2 to give [B,C,A]. Equal or out-of-range indices are ignored
        /// without error.
        /// </summary>
        public void MoveEmployee(int fromIndex, int toIndex)
        {
            if (fromIndex == toIndex || fromIndex < 0 || toIndex < 0 || fromIndex >= Employees.Count || toIndex >= Employees.Count)
                return;

            var employee = Employees[fromIndex];
            Employees.RemoveAt(fromIndex);
            Employees.Insert(toIndex, employee);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
