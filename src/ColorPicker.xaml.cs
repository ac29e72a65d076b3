/*
 * Shows a palette of fixed colors, sorted by hue, then saturation, then brightness, and a row of
 * up to ten recent colors that RecentColorManager loads and saves. Clicking a swatch, or picking a
 * color in the Windows Forms color dialog, moves that color to the front of the recent list. The
 * list is then saved and the recent row redrawn, and ColorSelected is raised with the color. Each
 * swatch is a small button whose Tag holds its Color, which lets one shared click handler tell
 * which color was picked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace V_Shift
{
    /// <summary>
    /// ColorPicker.xaml の相互作用ロジック
    /// </summary>
    public partial class ColorPicker : UserControl
    {
        // 色選択時のイベント
        public event ColorSelectedHandler ColorSelected;

        // デフォルトの色リスト
        private List<Color> _defaultColors = new List<Color>
        {
            Colors.LightBlue,     // 淡い青
            Colors.LightGreen,     // 淡い緑
            Colors.LightCoral,     // 淡い珊瑚色
            Colors.Khaki,      // 淡いカーキ
            Colors.LightPink,     // 淡いピンク
            Colors.LightSalmon,   // 淡いサーモン
            Colors.MediumAquamarine, // 淡い青緑
            Colors.SkyBlue,        // 淡い空色
            Colors.CornflowerBlue, // コーンフラワーブルー
            Colors.Moccasin        // 淡いクリーム
        };

        // 最近選択した色を保持するリスト
        private List<Color> _recentColors = new List<Color>();

        /// <summary>
        /// Both loaders set ItemsSource on named panels, so they must run after InitializeComponent
        /// has created those elements.
        /// </summary>
        public ColorPicker()
        {
            InitializeComponent();
            LoadDefaultColors();
            LoadRecentColors();
        }

        // デフォルトの色をロードして表示
        private void LoadDefaultColors()
        {
            // Sorting uses System.Drawing's HSB values; hue is the main key, so similar hues sit
            // together, and saturation and brightness only break ties.
            var sortedColors = _defaultColors
                .OrderBy(c => GetHue(c))
                .ThenBy(c => GetSaturation(c))
                .ThenBy(c => GetBrightness(c));

            DefaultColorsPanel.ItemsSource = sortedColors
                .Select(c => CreateColorButton(c));
        }

        private double GetHue(Color c)
        {
            // Only R, G and B are copied; alpha plays no part in the hue, saturation or brightness
            // that System.Drawing computes.
            var drawingColor = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
            return drawingColor.GetHue();
        }

        private double GetSaturation(Color c)
        {
            var drawingColor = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
            return drawingColor.GetSaturation();
        }

        private double GetBrightness(Color c)
        {
            var drawingColor = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
            return drawingColor.GetBrightness();
        }

        // 最近選択した色をロードして表示
        private void LoadRecentColors()
        {
            _recentColors = RecentColorManager.LoadRecentColors();
            UpdateRecentColorsUI();
        }

        // 最近選択した色のUIを更新
        private void UpdateRecentColorsUI()
        {
            // With no recent colors the whole recent section is collapsed instead of showing an
            // empty row.
            if (_recentColors.Any())
            {
                RecentColorsContainer.Visibility = Visibility.Visible;
                RecentColorsPanel.ItemsSource = _recentColors
                    .Select(c => CreateColorButton(c));
            }
            else
            {
                RecentColorsContainer.Visibility = Visibility.Collapsed;
            }
        }

        // 色を最近選択した色リストに追加
        private void AddToRecentColors(Color color)
        {
            // 既にあれば削除
            _recentColors.Remove(color);

            // 先頭に追加
            _recentColors.Insert(0, color);

            // 最大10個まで
            if (_recentColors.Count > 10)
            {
                // Remove uses Color equality, so a color already in the list is moved rather than
                // duplicated; after the insert the list holds at most eleven items, e.g. ten
                // stored plus one new, and removing index 10 drops the oldest to leave ten.
                _recentColors.RemoveAt(10);
            }

            // 保存して表示更新
            RecentColorManager.SaveRecentColors(_recentColors);
            UpdateRecentColorsUI();
        }

        // 色ボタンを作成
        private Button CreateColorButton(Color color)
        {
            // The Tag carries the color so ColorButton_Click can read it back without inspecting
            // the brush.
            var button = new Button
            {
                Width = 20,
                Height = 20,
                Margin = new Thickness(2),
                Background = new SolidColorBrush(color),
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Gray,
                Tag = color
            };
            button.Click += ColorButton_Click;
            return button;
        }

        // 色ボタンのクリックイベント
        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button?.Tag is Color selectedColor)
            {
                AddToRecentColors(selectedColor);
                // The recent list is recorded before ColorSelected fires; listeners get new event
                // args holding the chosen color.
                ColorSelected?.Invoke(this, new ColorSelectedEventArgs(selectedColor));
            }
        }

        // その他の色ボタンのクリックイベント
        private void OtherColorsButton_Click(object sender, RoutedEventArgs e)
        {
            var colorDialog = new System.Windows.Forms.ColorDialog();
            // Cancelling the dialog leaves the recent list unchanged and raises no event.
            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The dialog returns a System.Drawing color; building from R, G and B gives an
                // opaque WPF color, so any alpha is dropped.
                var selectedColor = Color.FromRgb(
                    colorDialog.Color.R,
                    colorDialog.Color.G,
                    colorDialog.Color.B);

                AddToRecentColors(selectedColor);
                ColorSelected?.Invoke(this, new ColorSelectedEventArgs(selectedColor));
            }
        }

        // 色選択イベントのデリゲート
        public delegate void ColorSelectedHandler(object sender, ColorSelectedEventArgs e);

        // 色選択イベントの引数
        public class ColorSelectedEventArgs : RoutedEventArgs
        {
            public Color SelectedColor { get; private set; }

            public ColorSelectedEventArgs(Color selectedColor)
            {
                SelectedColor = selectedColor;
            }
        }
    }
}
