/*
 * Dialog that edits a name: OK accepts only non-blank text, stores it trimmed in NameText and
 * closes with DialogResult true, while Cancel closes with false.
 */
using System.Windows;

namespace V_Shift
{
    /// <summary>
    /// EditNameDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class EditNameDialog : Window
    {
        public string NameText { get; private set; }

        public EditNameDialog(string currentName)
        {
            InitializeComponent();
            NameTextBox.Text = currentName;
            // Selecting the existing text lets typing replace it at once.
            NameTextBox.SelectAll();
            NameTextBox.Focus();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input counts as empty, so the dialog stays open with a warning and
            // NameText stays unset.
            if (!string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                NameText = NameTextBox.Text.Trim();
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("名前を入力してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
