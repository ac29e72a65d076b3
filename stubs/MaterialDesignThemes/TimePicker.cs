// MaterialDesignThemes パッケージの代わりのスタブ (stand-in)。
// 時刻は入力欄に打つか、一覧（15 分刻み）から選ぶ。選ばれた時刻は SelectedTime に入る。
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Derives from ComboBox and offers a fixed list of 15-minute times, unlike the
    /// MaterialDesignThemes TimePicker, which is a Control with a text box and a clock popup.
    /// </summary>
    public class TimePicker : ComboBox
    {
        public static readonly DependencyProperty SelectedTimeProperty = DependencyProperty.Register(
            nameof(SelectedTime), typeof(DateTime?), typeof(TimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((TimePicker)d).ShowSelectedTime()));

        public static readonly DependencyProperty Is24HoursProperty = DependencyProperty.Register(
            nameof(Is24Hours), typeof(bool), typeof(TimePicker),
            new PropertyMetadata(false, (d, e) => ((TimePicker)d).FillItems()));

        public DateTime? SelectedTime
        {
            get => (DateTime?)GetValue(SelectedTimeProperty);
            set => SetValue(SelectedTimeProperty, value);
        }

        public bool Is24Hours
        {
            get => (bool)GetValue(Is24HoursProperty);
            set => SetValue(Is24HoursProperty, value);
        }

        private string TimeFormat => Is24Hours ? "HH:mm" : "h:mm tt";

        public TimePicker()
        {
            IsEditable = true;
            FillItems();
            LostKeyboardFocus += (s, e) => ReadText(Text);
            KeyDown += (s, e) => { if (e.Key == Key.Enter) ReadText(Text); };
        }

        private void FillItems()
        {
            Items.Clear();
            for (var t = TimeSpan.Zero; t < TimeSpan.FromDays(1); t += TimeSpan.FromMinutes(15))
                Items.Add(DateTime.Today.Add(t).ToString(TimeFormat, CultureInfo.InvariantCulture));
            ShowSelectedTime();
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (SelectedItem is string text) ReadText(text);
        }

        private void ReadText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                SelectedTime = null;
                return;
            }
            if (DateTime.TryParseExact(text.Trim(), new[] { "H:mm", "HH:mm", "h:mm tt", "H:mm:ss" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                SelectedTime = (SelectedTime?.Date ?? DateTime.Today).Add(parsed.TimeOfDay);
            else
                ShowSelectedTime(); // 読めない入力は元の時刻に戻す
        }

        private void ShowSelectedTime()
        {
            Text = SelectedTime?.ToString(TimeFormat, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
