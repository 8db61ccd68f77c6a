using System;
using System.Drawing;
using System.Windows.Forms;

namespace selvovio
{
    /// <summary>
    /// 업데이트 진행 상태를 보여 주는 창
    /// </summary>
    public class UpdateForm : Form
    {
        private readonly string _serverUrl;
        private readonly string _appName;
        private readonly string _currentVersion;
        private readonly string _applicationPath;
        private readonly Label _statusLabel;
        private readonly ProgressBar _overallBar;
        private readonly ProgressBar _downloadBar;
        private readonly ProgressBar _deleteBar;
        private readonly ProgressBar _copyBar;
        private Updater _updater;

        public UpdateForm(string serverUrl, string appName, string currentVersion, string applicationPath)
        {
            _serverUrl = serverUrl;
            _appName = appName;
            _currentVersion = currentVersion;
            _applicationPath = applicationPath;

            Text = "업데이트";
            ClientSize = new Size(420, 250);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            _statusLabel = new Label { Name = "statusLabel", Location = new Point(12, 12), Size = new Size(396, 36) };
            Controls.Add(_statusLabel);
            _overallBar = AddProgressBar("전체 진행률", 56);
            _downloadBar = AddProgressBar("다운로드", 104);
            _deleteBar = AddProgressBar("삭제/백업", 152);
            _copyBar = AddProgressBar("복사", 200);
        }

        private ProgressBar AddProgressBar(string caption, int top)
        {
            Controls.Add(new Label { Text = caption, Location = new Point(12, top), AutoSize = true });
            var bar = new ProgressBar { Location = new Point(12, top + 18), Size = new Size(396, 20) };
            Controls.Add(bar);
            return bar;
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                _updater = new Updater(_serverUrl, _appName, _currentVersion, _applicationPath);
                _updater.StatusChanged += msg => OnUiThread(() => _statusLabel.Text = msg);
                _updater.OverallProgressChanged += p => OnUiThread(() => _overallBar.Value = p);
                _updater.DownloadProgressChanged += (s, args) => OnUiThread(() => _downloadBar.Value = args.ProgressPercentage);
                _updater.DeleteProgressChanged += p => OnUiThread(() => _deleteBar.Value = p);
                _updater.CopyProgressChanged += p => OnUiThread(() => _copyBar.Value = p);

                await _updater.CheckAndUpdateAsync(ConfirmUpdate);
            }
            catch (Exception ex)
            {
                _statusLabel.Text = ex.Message;
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private bool ConfirmUpdate(UpdateInfo updateInfo)
        {
            string message = string.Format("새 버전 {0}이(가) 있습니다. 업데이트하시겠습니까?{1}{1}{2}",
                updateInfo.version, Environment.NewLine, updateInfo.releaseNotes);
            return MessageBox.Show(this, message, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        // 파일 적용 단계의 이벤트는 작업 스레드에서 발생하므로 UI 스레드로 넘깁니다.
        private void OnUiThread(Action action)
        {
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_updater != null)
                _updater.Dispose();
            base.OnFormClosed(e);
        }
    }
}
