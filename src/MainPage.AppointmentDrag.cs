using MaterialDesignThemes.Wpf.Converters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Caching;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using Size = System.Windows.Size;

namespace V_Shift
{
    public partial class MainPage : Page
    {
        /// <summary>
        /// The hit may be the appointment rectangle or one of its text blocks. Both carry the same
        /// Guid in Tag, so a text hit is resolved to the rectangle in the same canvas. The starting
        /// Z-index is kept so FinishAppointmentDrag can restore the label's stacking.
        /// </summary>
        private void InitiateAppointmentDrag(UIElement hitElement, Point clickPoint)
        {
            Guid? appointmentId = null;
            if (hitElement is Rectangle rect && rect.Tag is Guid appId)
            {
                appointmentId = appId;
                _draggedRect = rect;

                _draggedAppointmentZIndex = Panel.GetZIndex(_draggedRect);
                _draggedAppointmentLevel = _draggedAppointmentZIndex;
            }
            else if (hitElement is TextBlock textBlock && textBlock.Tag is Guid textBlockAppId)
            {
                appointmentId = textBlockAppId;
                Canvas parentCanvas = VisualTreeHelper.GetParent(textBlock) as Canvas;
                if (parentCanvas != null)
                {
                    _draggedRect = parentCanvas.Children.OfType<Rectangle>()
                        .FirstOrDefault(r => r.Tag != null && (Guid)r.Tag == appointmentId);
                    
                    // Store the original Z-index
                    if (_draggedRect != null)
                    {
                        _draggedAppointmentZIndex = Panel.GetZIndex(_draggedRect);
                        _draggedAppointmentLevel = _draggedAppointmentZIndex;
                    }
                }
            }

            if (appointmentId.HasValue && _draggedRect != null)
            {
                _draggedAppointment = FindAppointment(appointmentId);
                if (_draggedAppointment != null)
                {
                    double rectLeft = Canvas.GetLeft(_draggedRect);
                    double rectTop = Canvas.GetTop(_draggedRect);

                    double yOffset = _draggedAppointment.OverlapLevel * 50;

                    _originalRow = FindRowContainingAppointment(_draggedAppointment);
                    _currentDragRow = _originalRow;

                    // This keeps the grab point under the cursor, so the rectangle does not jump
                    // to its left edge.
                    _dragOffsetX = clickPoint.X - rectLeft;
                    // For example, OverlapLevel 1, rectTop 55 and a click at Y 70 give 70 - (55 -
                    // 50) = 65.
                    _dragOffsetY = clickPoint.Y - (rectTop - yOffset);

                    _draggedRect.Opacity = 0.7;
                    _draggedRect.StrokeThickness = 2;
                    _draggedRect.Stroke = Brushes.DarkBlue;


                    // The rectangle and its label are raised above every other appointment while
                    // dragged.
                    Panel.SetZIndex(_draggedRect, 9999);
                    if (_draggedRect.Parent is Canvas canvas)
                    {
                        var textBlockInCanvas = canvas.Children.OfType<TextBlock>()
                              .FirstOrDefault(t => t.Tag != null && (Guid)t.Tag == appointmentId);
                        if (textBlockInCanvas != null)
                        {
                            Panel.SetZIndex(textBlockInCanvas, 9999);
                        }
                    }


                    _isAppointmentDragging = true;
                    // This clears the create-by-drag state, so the mouse handlers treat this
                    // gesture only as a move.
                    _isDragging = false;

                }
            }
        }

        private TimelineRow FindRowContainingAppointment(CalendarAppointment appointment)
        {
            return _timelineRows.FirstOrDefault(r => r.Appointments.Contains(appointment));
        }

        /// <summary>
        /// Walks up from the hit visual to the first rectangle, text block, tagged canvas or the
        /// scroll viewer named CalendarScrollViewer. Returns null when nothing is hit or the walk
        /// passes the root.
        /// </summary>
        private UIElement GetElementAtPoint(Point point)
        {
            // Use HitTest to find elements at this point
            HitTestResult hitResult = VisualTreeHelper.HitTest(CalendarGrid, point);
            if (hitResult != null)
            {
                // Start with the actual hit element
                UIElement element = hitResult.VisualHit as UIElement;

                // Walk up the visual tree until we find a Rectangle, Canvas, or reach the root
                while (element != null &&
                       !(element is Rectangle) &&
                       !(element is TextBlock) &&
                       !(element is Canvas canvas && canvas.Tag != null) &&
                       !(element is ScrollViewer sv && sv.Name == "CalendarScrollViewer"))
                {
                    DependencyObject parent = VisualTreeHelper.GetParent(element);
                    element = parent as UIElement;
                }

                return element;
            }

            return null;
        }
        private void InitializePreview(Point relativePosition, double absoluteY)
        {
            _previewRect = new Rectangle
            {
                Fill = new SolidColorBrush(Color.FromArgb(150, 100, 181, 246)),
                RadiusX = 5,
                RadiusY = 5,
                Opacity = 0.7,
                Height = 45
            };

            _previewStartX = relativePosition.X;
            _previewStartY = relativePosition.Y;

            _previewRow = DetermineRowAtPosition(absoluteY);

            if (_previewRow != null && _rowCanvases.TryGetValue(_previewRow.Id, out Canvas canvas))
            {
                // Calculate which time slot we're in (each slot is 50px high)
                double relativeY = absoluteY - GetRowTopPosition(_previewRow);
                // Slots are 50px high. For example, relativeY 130 gives slot 2 and yPos 105.
                int timeSlot = (int)Math.Floor(relativeY / 50);
                // Ensure the timeSlot is valid
                timeSlot = Math.Max(0, timeSlot);

                // Vertical position with 5px offset
                double yPos = timeSlot * 50 + 5;

                // This keeps 5px under the 45px preview. With RowHeight 100, yPos is at most 50.
                yPos = Math.Min(yPos, _previewRow.RowHeight - 45 - 5);

                canvas.Children.Add(_previewRect);
                Canvas.SetTop(_previewRect, yPos);
                Panel.SetZIndex(_previewRect, 99999);

                // The start point is passed as the current X, so the preview begins 0px wide.
                UpdatePreviewRect(_previewStartX);
            }
        }

        /// <summary>
        /// Visible rows are stacked in order, each taking RowHeight - 1. A Y below all rows, or a
        /// negative Y, gives the last visible row. With no visible rows the result is null.
        /// </summary>
        private TimelineRow DetermineRowAtPosition(double absoluteY)
        {
            double yOffset = 0;

            foreach (var row in _timelineRows.Where(r => r.IsVisible))
            {
                // The - 1 must match GetRowTopPosition, or drop targets and row tops drift apart
                // by 1px per row.
                double rowHeight = row.RowHeight - 1;

                if (absoluteY >= yOffset && absoluteY < yOffset + rowHeight)
                {
                    return row;
                }

                yOffset += rowHeight;
            }

            // Default to last row if we're beyond all rows
            return _timelineRows.LastOrDefault(r => r.IsVisible);
        }

        private void UpdatePreviewRect(double currentX)
        {
            if (_previewRect == null || _previewRow == null) return;

            // Dragging leftward works too. Start 300 and current 200 give left 200 and width 100.
            double left = Math.Min(_previewStartX, currentX);
            double width = Math.Abs(currentX - _previewStartX);

            Canvas.SetLeft(_previewRect, left);
            Panel.SetZIndex(_previewRect, 99999);

            if (_previewRect.Parent is Canvas canvas)
            {
                // Re-adding puts the preview last among the canvas children, so it draws above
                // siblings with the same Z-index.
                canvas.Children.Remove(_previewRect);
                canvas.Children.Add(_previewRect);
            }

            _previewRect.Width = width;
        }

        /// <summary>
        /// Rows are matched by Id. A hidden or unknown row returns the total height of all visible
        /// rows.
        /// </summary>
        private double GetRowTopPosition(TimelineRow row)
        {
            double position = 0;

            foreach (var r in _timelineRows.Where(r => r.IsVisible))
            {
                if (r.Id == row.Id)
                {
                    break;
                }
                position += r.RowHeight - 1;
            }

            return position;
        }

        private void CalendarGrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isAppointmentDragging && _draggedAppointment != null && _draggedRect != null)
            {
                Point currentPoint = e.GetPosition(CalendarGrid);

                // Calculate horizontal position - use the full calculated total width
                double newLeft = currentPoint.X - _dragOffsetX;
                newLeft = Math.Max(0, newLeft);

                // Get the accurate total width in pixels (all 24 hours)
                double totalCalendarWidthPx = CalculateTotalCalendarWidth();
                // The right limit is applied after the zero floor, so it wins if the rectangle is
                // wider than the calendar.
                double rightLimit = totalCalendarWidthPx - _draggedRect.Width;

                // Apply the right limit based on accurate width calculation
                newLeft = Math.Min(newLeft, rightLimit);

                // Calculate vertical position - remember this is within a single row
                double cursorY = currentPoint.Y;

                // The target row is chosen from the raw cursor Y, not from the drag offset.
                TimelineRow destinationRow = DetermineRowAtPosition(cursorY);

                // Check if we've changed rows
                if (destinationRow != null && destinationRow != _currentDragRow)
                {
                    MoveAppointmentToNewRow(destinationRow, newLeft, cursorY);
                }
                else if (_currentDragRow != null)
                {
                    UpdateDraggedPosition(newLeft, cursorY);
                }
            }
            else if (_isDragging && _previewRect != null && _previewRow != null)
            {
                Point currentPoint = e.GetPosition(CalendarGrid);
                double currentX = currentPoint.X;

                UpdatePreviewRect(currentX);
            }
        }

        /// <summary>
        /// The rectangle is centred on the cursor inside the new row. Its labels are collected
        /// before detaching, because they are found through the old canvas. If the new row has no
        /// canvas, the method returns before anything moves and _currentDragRow stays the same, so
        /// the next mouse move tries again.
        /// </summary>
        private void MoveAppointmentToNewRow(TimelineRow newRow, double newLeft, double cursorY)
        {
            if (_draggedRect == null || _draggedAppointment == null) return;

            Canvas oldCanvas = _draggedRect.Parent as Canvas;
            if (oldCanvas == null) return;

            // Calculate the vertical position in the new row
            double newRowTopPos = GetRowTopPosition(newRow);
            double relativeY = cursorY - newRowTopPos;

            double yOffset = relativeY - (_draggedRect.Height / 2);

            // Ensure it stays within the new row's boundaries
            yOffset = Math.Max(5, yOffset);
            // The upper bound is applied last, so a row shorter than the rectangle plus 10px
            // pushes the top above 5.
            yOffset = Math.Min(newRow.RowHeight - _draggedRect.Height - 5, yOffset);

            // Set temporary position during drag
            Canvas.SetLeft(_draggedRect, newLeft);
            Canvas.SetTop(_draggedRect, yOffset);
            Panel.SetZIndex(_draggedRect, 9999);

            var textBlocks = oldCanvas.Children.OfType<TextBlock>()
            .Where(t => t.Tag != null && (Guid)t.Tag == (Guid)_draggedRect.Tag)
            .ToList();

            Canvas newCanvas;
            if (!_rowCanvases.TryGetValue(newRow.Id, out newCanvas)) return;

            oldCanvas.Children.Remove(_draggedRect);

            foreach (var textBlock in textBlocks)
            {
                oldCanvas.Children.Remove(textBlock);
            }

            newCanvas.Children.Add(_draggedRect);

            Canvas.SetLeft(_draggedRect, newLeft);
            Canvas.SetTop(_draggedRect, yOffset);
            Panel.SetZIndex(_draggedRect, 9999);


            foreach (var textBlock in textBlocks)
            {
                newCanvas.Children.Add(textBlock);

                double textTopPosition = yOffset + 1;
                if(_timetoggle)
                {
                    if (textBlock.Text.Contains("～"))
                    {
                        textTopPosition = yOffset + 17;
                    }
                }


                Canvas.SetLeft(textBlock, newLeft + 2);
                Canvas.SetTop(textBlock, textTopPosition);
                Panel.SetZIndex(textBlock, 9999);
            }

            _currentDragRow = newRow;
        }

        private void UpdateDraggedPosition(double newLeft, double cursorY)
        {
            if (_draggedRect == null || _draggedAppointment == null) return;

            // Ensure the width of the appointment stays consistent
            var (interval, pixelsPerHour) = GetZoomSettings(_currentZoomLevel);
            double pixelsPerMinute = pixelsPerHour / 60.0;
            // One time unit is the minimum width. For example, 120 px per hour and a 15-minute
            // unit give 30px.
            double appointmentWidth = (pixelsPerMinute * _timeUnit);

            double calendarWidthPx = 24 * pixelsPerHour;
            // Ensure the width doesn't change
            _draggedRect.Width = Math.Max(appointmentWidth, Math.Min(_draggedRect.Width, calendarWidthPx - newLeft));

            // Ensure the appointment stays within the 24-hour timeline
            newLeft = Math.Max(0, Math.Min(newLeft, calendarWidthPx - appointmentWidth));

            // Calculate vertical position within the current row
            double currentRowTopPos = GetRowTopPosition(_currentDragRow);
            double relativeY = cursorY - currentRowTopPos;

            double yOffset = relativeY - (_draggedRect.Height / 2);
            yOffset = Math.Max(5, yOffset);
            yOffset = Math.Min(_currentDragRow.RowHeight - _draggedRect.Height - 5, yOffset);

            Canvas.SetLeft(_draggedRect, newLeft);
            Canvas.SetTop(_draggedRect, yOffset);
            Panel.SetZIndex(_draggedRect, 9999);

            if (_draggedRect.Parent is Canvas canvas)
            {
                // The first text block with this Tag gets the name offset. When times are shown,
                // the "～" label is then moved to its own line, even if it was the first one found.
                var textBlock = canvas.Children.OfType<TextBlock>()
                    .FirstOrDefault(t => t.Tag != null && (Guid)t.Tag == (Guid)_draggedRect.Tag);

                if (textBlock != null)
                {
                    Canvas.SetLeft(textBlock, newLeft + 2);
                    Canvas.SetTop(textBlock, yOffset + 1);
                    Panel.SetZIndex(textBlock, 9999);
                }

                if (_timetoggle)
                {
                    var timeTextBlock = canvas.Children.OfType<TextBlock>()
                    .FirstOrDefault(t => t.Tag != null && (Guid)t.Tag == (Guid)_draggedRect.Tag && t.Text.Contains("～"));

                    if (timeTextBlock != null)
                    {
                        Canvas.SetLeft(timeTextBlock, newLeft + 2);
                        Canvas.SetTop(timeTextBlock, yOffset + 17);
                        Panel.SetZIndex(timeTextBlock, 9999);
                    }
                }
            }
        }

        private void CalendarGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isAppointmentDragging && _draggedAppointment != null)
            {
                // An appointment drag takes priority over creating a new one.
                FinishAppointmentDrag(e.GetPosition(CalendarGrid));
                e.Handled = true;
            }
            else if (_isDragging)
            {
                _isDragging = false;

                Point endPoint = e.GetPosition(CalendarGrid);
                double currentX = endPoint.X;
                double currentY = endPoint.Y;

                // Both axes count toward the click threshold, even though the preview only grows
                // horizontally.
                double distance = (new Point(currentX, currentY) - _dragStartPoint).Length;

                if (distance < DragThreshold)
                {
                    ClearPreview();
                    return;
                }

                // A preview of 5px or less is discarded without opening the dialog.
                if ((_isExistingAppointmentClicked || _previewRow != null) && _previewRect != null && _previewRect.Width > 5)
                {
                    CreateNewAppointment(new Point(currentX, currentY));
                }

                ClearPreview();
            }
        }

        /// <summary>
        /// Only the final X sets the new start, and the vertical drop position is ignored. The row
        /// comes from _currentDragRow. Times are built on DateTime.Today, whatever the
        /// appointment's Day is.
        /// </summary>
        private void FinishAppointmentDrag(Point finalPosition)
        {
            _isAppointmentDragging = false;

            if (_draggedRect != null && _draggedAppointment != null)
            {
                var (interval, pixelsPerHour) = GetZoomSettings(_currentZoomLevel);
                double pixelsPerMinute = pixelsPerHour / 60.0;

                double finalX = Canvas.GetLeft(_draggedRect);


                DateTime originalStartTime = _draggedAppointment.StartTime;
                DateTime originalEndTime = _draggedAppointment.EndTime;

                TimeSpan duration = originalEndTime - originalStartTime;

                double totalMinutes = finalX / pixelsPerMinute;

                int hour = (int)(totalMinutes / 60);

                int minute = (int)(totalMinutes % 60);

                // For example, 2 px per minute and X 570 give 285 minutes, which is 4:45. A
                // 30-minute unit then floors it to 4:30.
                minute = (minute / _timeUnit) * _timeUnit;

                DateTime newTime = DateTime.Today.AddHours(hour).AddMinutes(minute);
                if (_draggedRect.Parent is Canvas canvas)
                {
                    var textBlockInCanvas = canvas.Children.OfType<TextBlock>()
                          .FirstOrDefault(t => t.Tag != null && (Guid)t.Tag == (Guid)_draggedRect.Tag);
                    if (textBlockInCanvas != null)
                    {
                        Panel.SetZIndex(textBlockInCanvas, _draggedAppointmentZIndex);
                    }
                }


                // The end is capped at 23:59 and the start moves back to keep the duration. For
                // example, a 3h shift dropped at 22:00 becomes 20:59 to 23:59. A duration over a
                // day starts at midnight and keeps its full length.
                DateTime maxTime = DateTime.Today.AddDays(1).AddMinutes(-1);
                DateTime adjustedEndTime = newTime + duration;

                if (adjustedEndTime > maxTime)
                {
                    adjustedEndTime = maxTime;
                    newTime = adjustedEndTime - duration;

                    if (newTime < DateTime.Today)
                    {
                        newTime = DateTime.Today;
                        adjustedEndTime = newTime + duration;
                    }
                }

                if (_currentDragRow != null && _currentDragRow != _originalRow)
                {
                    // The appointment leaves the old row before its owner is reassigned. Without a
                    // User or Staff, the row id becomes Guid.Empty.
                    _originalRow.Appointments.Remove(_draggedAppointment);

                    _draggedAppointment.StartTime = newTime;
                    _draggedAppointment.EndTime = adjustedEndTime;

                    if (_isStaffMode)
                    {
                        _draggedAppointment.Staff = _currentDragRow.StaffInfo;
                        _draggedAppointment.StaffRowId = _draggedAppointment.Staff?.StaffID ?? Guid.Empty;
                    }
                    else
                    {
                        _draggedAppointment.User = _currentDragRow.User;
                        _draggedAppointment.RowId = _draggedAppointment.User?.UserID ?? Guid.Empty;
                    }

                    // 新しい行での重複チェック (職員モードでない場合のみ)
                    if (!_isStaffMode && _draggedAppointment.Staff != null)
                    {
                        if (CheckForDoubleBooking(_draggedAppointment, _currentDragRow, out string doubleBookingDetails))
                        {
                            MessageBoxResult result = MessageBox.Show(
                                $"選択した職員は既に次の時間帯にシフトが入っています:\n\n{doubleBookingDetails}\n\nこのまま移動しますか？",
                                "シフトの重複警告",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning);

                            // A refusal restores the times, the user and the old row, then
                            // rebuilds the canvases from the model. It returns before
                            // OnDataChanged.
                            if (result != MessageBoxResult.Yes)
                            {
                                // 移動をキャンセルし、元の位置に戻す
                                _draggedAppointment.StartTime = originalStartTime;
                                _draggedAppointment.EndTime = originalEndTime;
                                _draggedAppointment.User = _originalRow.User;
                                _draggedAppointment.RowId = _draggedAppointment.User?.UserID ?? Guid.Empty;
                                _originalRow.Appointments.Add(_draggedAppointment);
                                ResetAppointmentToOriginalPosition();

                                // ドラッグ状態をリセット
                                _draggedAppointment = null;
                                _draggedRect = null;
                                _originalRow = null;
                                _currentDragRow = null;
                                return;
                            }
                            // Yesの場合はそのまま続行して重複を許可
                        }
                    }

                    // The appointment is added to the destination only after the overlap check
                    // passes or the user accepts it.
                    _currentDragRow.Appointments.Add(_draggedAppointment);
                }
                else
                {
                    // 「元の場所に戻す」処理の部分 - 職員モードでない場合のみ重複チェック
                    if (!_isStaffMode && _draggedAppointment.Staff != null)
                    {
                        // このシフトを一時的に配列から削除してから重複チェック
                        _originalRow.Appointments.Remove(_draggedAppointment);

                        // 新しい重複チェック用のシフトオブジェクト作成（レスポンスに影響しないよう一時オブジェクト）
                        var testAppointment = new CalendarAppointment
                        {
                            StartTime = newTime,
                            EndTime = adjustedEndTime,
                            Staff = _draggedAppointment.Staff,
                            Day = _draggedAppointment.Day,
                            Id = Guid.NewGuid() // チェック用の一時ID
                        };

                        // 重複チェック
                        if (CheckForDoubleBooking(testAppointment, _originalRow, out string doubleBookingDetails))
                        {
                            MessageBoxResult result = MessageBox.Show(
                                $"選択した職員は既に次の時間帯にシフトが入っています:\n\n{doubleBookingDetails}\n\nこのまま変更しますか？",
                                "シフトの重複警告",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning);

                            if (result != MessageBoxResult.Yes)
                            {
                                // 変更をキャンセルし、元の状態に戻す
                                _originalRow.Appointments.Add(_draggedAppointment);
                                _draggedAppointment.StartTime = originalStartTime; // 変更前の時間
                                _draggedAppointment.EndTime = originalEndTime; // 変更前の時間

                                // 表示を更新して元に戻す
                                UpdateAllAppointments();

                                // ドラッグ状態をリセット
                                _draggedAppointment = null;
                                _draggedRect = null;
                                _originalRow = null;
                                _currentDragRow = null;
                                return;
                            }
                            // Yesの場合はそのまま処理を続行
                        }

                        // 重複がない場合は元の配列に戻す
                        _originalRow.Appointments.Add(_draggedAppointment);
                    }

                    _draggedAppointment.StartTime = newTime;
                    _draggedAppointment.EndTime = adjustedEndTime;
                }

                UpdateAllAppointments();
            }

            // This runs after every completed drag, even when the time did not change. Only the
            // refusal paths skip OnDataChanged.
            _draggedAppointment = null;
            _draggedRect = null;
            _originalRow = null;
            _currentDragRow = null;
            _draggedAppointmentZIndex = 0;
            _draggedAppointmentLevel = 0;

            OnDataChanged();
        }

        /// <summary>
        /// Leaving the calendar cancels any move and rebuilds the canvases from the model. It also
        /// drops an unfinished preview.
        /// </summary>
        private void CalendarArea_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_isAppointmentDragging)
            {
                if (_draggedRect != null && _draggedAppointment != null && _originalRow != null)
                {
                    ResetAppointmentToOriginalPosition();
                }

                _isAppointmentDragging = false;
                _draggedAppointment = null;
                _draggedRect = null;
                _originalRow = null;
                _currentDragRow = null;
            }

            if (_isDragging)
            {
                _isDragging = false;

                if (_previewRect != null)
                {
                    if (_previewRect.Parent is Canvas canvas && canvas.Children.Contains(_previewRect))
                    {
                        canvas.Children.Remove(_previewRect);
                    }
                    _previewRect = null;
                    _previewRow = null;
                }
            }
        }

        /// <summary>
        /// Every tagged rectangle and every text block, tagged or not, is removed from every row
        /// canvas. Untagged rectangles such as the preview stay. Each row's appointments are then
        /// rendered again.
        /// </summary>
        private void ResetAppointmentToOriginalPosition()
        {
            foreach (var row in _timelineRows)
            {
                if (_rowCanvases.TryGetValue(row.Id, out Canvas canvas))
                {
                    var appointmentsToRemove = canvas.Children.OfType<FrameworkElement>()
                        .Where(e => (e is Rectangle && e.Tag != null) || e is TextBlock)
                        .ToList();

                    // Remove all current appointment elements
                    foreach (var element in appointmentsToRemove)
                    {
                        canvas.Children.Remove(element);
                    }

                    // Re-render all appointments
                    foreach (var appointment in row.Appointments)
                    {
                        RenderAppointment(row, appointment);
                    }
                }
            }
        }

        private void HandleExistingAppointmentClick(UIElement hitElement)
        {
            if (hitElement == null) return;

            Guid? appointmentId = null;

            if (hitElement is Rectangle rect && rect.Tag is Guid)
            {
                appointmentId = (Guid)rect.Tag;
            }
            else if (hitElement is TextBlock textBlock && textBlock.Tag is Guid)
            {
                appointmentId = (Guid)textBlock.Tag;
            }

            if (appointmentId.HasValue)
            {
                CalendarAppointment appointment = FindAppointment(appointmentId);

                if (appointment != null)
                {
                    Rectangle appointmentRect = null;

                    if (hitElement is Rectangle rectangle)
                    {
                        appointmentRect = rectangle;
                    }
                    else
                    {
                        Canvas canvas = VisualTreeHelper.GetParent(hitElement) as Canvas;
                        if (canvas != null)
                        {
                            appointmentRect = canvas.Children.OfType<Rectangle>()
                                .FirstOrDefault(r => r.Tag != null && (Guid)r.Tag == appointmentId);
                        }
                    }

                    // EditAppointment is the fallback when no rectangle with this Guid shares the
                    // hit element's parent canvas.
                    if (appointmentRect != null)
                    {
                        // Use the visual feedback method
                        EditAppointmentWithVisualFeedback(appointment, appointmentRect);
                    }
                    else
                    {
                        // Fallback if we can't find the rectangle
                        EditAppointment(appointment);
                    }
                }
            }
        }
        /// <summary>
        /// Minutes are floored to the zoom interval, not _timeUnit. For example, 2 px per minute
        /// and X 125 give 62.5 minutes, which floors to 01:00 with a 15-minute interval. Hours are
        /// clamped to 0–23, so X 2880 gives 1440 minutes, which shows as 23:00.
        /// </summary>
        private void CreateNewAppointment(Point absolutePosition)
        {
            if (_previewRow == null || _previewRect == null) return;


            double startX = Math.Min(_previewStartX, absolutePosition.X);
            double endX = Math.Max(_previewStartX, absolutePosition.X);

            var (interval, pixelsPerHour) = GetZoomSettings(_currentZoomLevel);

            double pixelsPerMinute = pixelsPerHour / 60.0;
            double startMinutes = startX / pixelsPerMinute;
            double endMinutes = endX / pixelsPerMinute;

            int startHour = (int)(startMinutes / 60);
            int startMinute = (int)(startMinutes % 60);

            int endHour = (int)(endMinutes / 60);
            int endMinute = (int)(endMinutes % 60);

            startMinute = (startMinute / interval) * interval;
            endMinute = (endMinute / interval) * interval;

            startHour = Math.Max(0, Math.Min(23, startHour));
            endHour = Math.Max(0, Math.Min(23, endHour));

            EditAppointmentDialog dialog = new EditAppointmentDialog(
                $"{startHour:00}:{startMinute:00}",
                $"{endHour:00}:{endMinute:00}",
                _isStaffMode ? _previewRow.StaffInfo?.DisplayName : _previewRow.User?.DisplayName,
                "",
                "LightGreen",
                "LightGreen",
                false,
                _timeUnit,
                _previewRow.User,
                _previewRow.StaffInfo,
                _isStaffMode, // StaffModeのフラグを渡す
                0,
                _selectedDate);

            // The first time slot is preselected only when the row's user has any slots.
            if (_previewRow.User?.TimeSlots != null && _previewRow.User.TimeSlots.Count > 0)
            {
                dialog.TimeSlotComboBox.SelectedIndex = 0;
            }

            if (dialog.ShowDialog() == true)
            {
                CalendarAppointment newAppointment = new CalendarAppointment
                {
                    StartTime = ParseTime(dialog.StartTime),
                    EndTime = ParseTime(dialog.EndTime),
                    Notes = dialog.Notes,
                    User = dialog.SelectedUser,
                    Staff = dialog.SelectedStaff,
                    Day = _selectedDate
                };

                // The row's owner replaces the dialog's choice on that side, and the dialog colour
                // applies to the other side.
                if (_isStaffMode)
                {
                    newAppointment.Staff = _previewRow.StaffInfo;
                    newAppointment.User = dialog.SelectedUser;
                    newAppointment.ActualUserColor = (Color)ColorConverter.ConvertFromString(dialog.SelectedColor);
                    newAppointment.ActualStaffColor = newAppointment.Staff?.Color ?? Colors.LightBlue;
                }
                else
                {
                    newAppointment.User = _previewRow.User;
                    newAppointment.Staff = dialog.SelectedStaff;
                    newAppointment.ActualStaffColor = (Color)ColorConverter.ConvertFromString(dialog.SelectedColor);
                    newAppointment.ActualUserColor = newAppointment.User?.Color ?? Colors.LightBlue;
                }

                newAppointment.RowId = newAppointment.User?.UserID ?? Guid.Empty;
                newAppointment.StaffRowId = newAppointment.Staff?.StaffID ?? Guid.Empty;

                if (!_isStaffMode && newAppointment.Staff != null)
                {
                    if (CheckForDoubleBooking(newAppointment, _previewRow, out string doubleBookingDetails))
                    {
                        MessageBoxResult result = MessageBox.Show(
                            $"選択した職員は既に次の時間帯にシフトが入っています:\n\n{doubleBookingDetails}\n\nこのまま追加しますか？",
                            "シフトの重複警告",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);

                        // Yesを選択した場合のみ続行
                        if (result != MessageBoxResult.Yes)
                        {
                            // キャンセルの場合は処理を中止
                            return;
                        }
                        // Yesの場合はそのまま続行
                    }
                }

                _previewRow.Appointments.Add(newAppointment);
                RenderAppointment(_previewRow, newAppointment);
            }

            OnDataChanged();
        }

        private void ClearPreview()
        {
            if (_previewRow != null && _rowCanvases.TryGetValue(_previewRow.Id, out Canvas canvas))
            {
                canvas.Children.Remove(_previewRect);
            }

            _previewRect = null;
            _previewRow = null;

            // This resets the clicked flag so the next drag is not treated as starting on an
            // existing appointment.
            _isExistingAppointmentClicked = false;
        }


        /// <summary>
        /// Searches every row linearly. A null id or an unknown id gives null.
        /// </summary>
        private CalendarAppointment FindAppointment(Guid? id)
        {
            if (!id.HasValue) return null;

            return _timelineRows.SelectMany(r => r.Appointments)
                .FirstOrDefault(a => a.Id == id.Value);
        }

        /// <summary>
        /// Expects "H:mm" and returns that time on today's date. Without a colon, or with
        /// non-numeric parts, it throws. Hours of 24 or more roll into the next day.
        /// </summary>
        public DateTime ParseTime(string time)
        {
            string[] parts = time.Split(':');

            DateTime today = DateTime.Today.AddHours(int.Parse(parts[0]));
            return today.AddMinutes(int.Parse(parts[1]));
        }
    }
}
