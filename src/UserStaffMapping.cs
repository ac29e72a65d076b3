/*
 * Loads every user and employee once and indexes them for lookup: users under newly generated
 * Guids and employees under their full name.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace V_Shift
{
    public class UserStaffMapping
    {
        public Dictionary<Guid, User> UserMap { get; set; } = new Dictionary<Guid, User>();
        public Dictionary<string, Employee> StaffMap { get; set; } = new Dictionary<string, Employee>();

        public void Initialize()
        {
            // 获取所有用户和员工
            var users = UserManager.LoadUsers();
            var staff = EmployeeManager.LoadEmployees();

            // 创建映射
            foreach (var user in users)
            {
                // A new key is made on each call, so a second Initialize adds every user again.
                UserMap[Guid.NewGuid()] = user; // 使用新的Guid作为键
            }

            foreach (var emp in staff)
            {
                // A repeated FullName keeps only the last employee, and a null FullName makes the
                // dictionary throw.
                StaffMap[emp.FullName] = emp; // 使用员工全名作为键
            }
        }
    }
}
