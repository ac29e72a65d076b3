/*
 * Tests for the shift-copy dialog's view model: one checks that OK tracks the source date order,
 * the specific-user choice and a set target start, and one checks the exclusion calendar's leading
 * padding and excluded-date marking.
 */
using System;
using System.Linq;
using V_Shift;
using Xunit;

namespace VShift.Tests
{
    public class ShiftCopyDialogViewModelTests
    {
        [Fact]
        public void OkIsEnabledOnlyForAnOrderedSourceRangeAndChosenUsers()
        {
            var vm = new ShiftCopyDialogViewModel();
            // A fresh model already allows OK, so its default dates must form a valid range.
            Assert.True(vm.CanOk);
            Assert.True(vm.OkCommand.CanExecute(null));

            vm.SourceStartDate = new DateTime(2026, 3, 10);
            vm.SourceEndDate = new DateTime(2026, 3, 9);
            Assert.False(vm.CanOk);
            Assert.False(vm.OkCommand.CanExecute(null));

            // Equal start and end dates count as ordered.
            vm.SourceEndDate = new DateTime(2026, 3, 10);
            Assert.True(vm.CanOk);

            vm.IsSpecificUsers = true;
            Assert.False(vm.CanOk);
            vm.SelectedUsers.Add(new UserOrStaffItem { Name = "山田 花子" });
            Assert.True(vm.CanOk);

            // A default target start blocks OK even when everything else is valid.
            vm.TargetStartDate = default;
            Assert.False(vm.CanOk);
        }

        [Fact]
        public void ExcludeCalendarStartsOnTheMonthsWeekdayAndMarksExcludedDates()
        {
            var vm = new ShiftCopyDialogViewModel();
            vm.ExcludeDates.Add(new DateTime(2026, 2, 11));
            vm.SelectedYear = 2026;
            vm.SelectedMonth = 2; // 2026年2月1日は日曜日

            // February 2026 starts on Sunday, so there are no padding cells, only its 28 days.
            Assert.Equal(28, vm.CalendarDays.Count);
            Assert.Equal(new DateTime(2026, 2, 1), vm.CalendarDays[0].Date);

            vm.SelectedMonth = 4; // 2026年4月1日は水曜日
            // April 1 is a Wednesday, giving three blank, unselectable cells before day 1.
            Assert.Equal(3 + 30, vm.CalendarDays.Count);
            Assert.All(vm.CalendarDays.Take(3), d => Assert.False(d.IsSelectable));
            Assert.Equal("1", vm.CalendarDays[3].Label);

            vm.ExcludeDates.Add(new DateTime(2026, 4, 29));
            // The month is set again so the calendar reflects the newly added exclusion.
            vm.SelectedMonth = 4;
            var excluded = vm.CalendarDays.Where(d => d.IsSelected).Select(d => d.Date).ToList();
            Assert.Equal(new[] { new DateTime(2026, 4, 29) }, excluded);
        }
    }
}
