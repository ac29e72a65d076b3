/*
 * Sends the user's title and content as a feedback email over SMTP with SSL enabled. When the
 * signed-in user's email can be obtained, it is placed before the body. The parent StartupPage's
 * loading overlay covers the send, and the form is cleared only after a successful send.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;

namespace V_Shift
{
    public partial class FeedbackControl : UserControl
    {
        private ShellWindow _shell;
        public FeedbackControl(ShellWindow shell)
        {
            InitializeComponent();
            _shell = shell;
            SendButton.Click += SendButton_Click;
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            string title = TitleBox.Text.Trim();
            string content = ContentBox.Text.Trim();
            string email = null;
            // A failed user lookup is swallowed and leaves email null, so the feedback is still
            // sent without a sender line.
            try
            {
                var user = await AuthStateManager.Instance.GetCurrentUserAsync();
                email = user?.Email;
            }
            catch { }

            // Both fields must be non-empty after trimming, so input made only of whitespace is
            // rejected.
            if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(content))
            {
                MessageBox.Show("タイトルと内容を入力してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // With an address, the body is a labelled sender line, a blank line and then the
            // content; without one, it is the content alone.
            string body = string.IsNullOrEmpty(email) ? $"{content}" : $"【送信者メールアドレス】{email}\n\n{content}";

            try
            {
                var startupPage = FindParentStartupPage();
                startupPage?.ShowLoadingOverlay();
                // The using declarations dispose the message and client even when the send throws.
                using var mail = new MailMessage();
                mail.From = new MailAddress("feedback@mail.example");
                mail.To.Add("feedback@mail.example");
                mail.Subject = $"V-Shiftフィードバック：{title}";
                mail.Body = body;

                using (var smtp = new SmtpClient("smtp.gmail.com", 587))
                {
                    // SMTP のアプリパスワードはコードに書かず、環境変数 VSHIFT_SMTP_PASSWORD から読む
                    smtp.Credentials = new System.Net.NetworkCredential("feedback@mail.example", Environment.GetEnvironmentVariable("VSHIFT_SMTP_PASSWORD"));
                    // EnableSsl makes the client switch to TLS on port 587 before authenticating
                    // with the password read from the environment.
                    smtp.EnableSsl = true;
                    await smtp.SendMailAsync(mail);
                }
                // The overlay is hidden before the blocking success message box appears.
                startupPage?.HideLoadingOverlay();
                MessageBox.Show("フィードバックを送信しました。ご協力ありがとうございます。", "送信完了", MessageBoxButton.OK, MessageBoxImage.Information);
                TitleBox.Text = string.Empty;
                ContentBox.Text = string.Empty;
            }
            catch (Exception ex)
            {
                // The ancestor is looked up again because startupPage is scoped to the try block.
                FindParentStartupPage()?.HideLoadingOverlay();
                MessageBox.Show("送信に失敗しました: " + ex.Message, "送信エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same upward visual-tree search as the other controls: it returns the first StartupPage
        /// ancestor, or null.
        /// </summary>
        private StartupPage FindParentStartupPage()
        {
            DependencyObject parent = this;
            while (parent != null)
            {
                if (parent is StartupPage sp)
                    return sp;
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
            return null;
        }
    }
}
