/*
 * Edits one account's "barotem" login, shows the chat-alert state, and reports the outcome to the
 * caller after ShowDialog. OK with DeleteRequested false means the trimmed UserId and the Password
 * were both non-empty. OK with DeleteRequested true means the delete button was pressed and the
 * fields were not checked, and Cancel means nothing should change. The password box is prefilled
 * from existing, so the caller should call ClearSensitiveText once it has read Password.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed class BarotemCredentialDialog : Form
    {
        private readonly TextBox _idBox;
        private readonly TextBox _passwordBox;
        /// <summary>
        /// Set only by the delete button, which also returns OK, so check this before treating OK
        /// as a save.
        /// </summary>
        internal bool DeleteRequested { get; private set; }

        /// <summary>
        /// Trimmed on every read, while Password is returned exactly as typed.
        /// </summary>
        internal string UserId { get { return (_idBox.Text ?? "").Trim(); } }
        internal string Password { get { return _passwordBox.Text ?? ""; } }

        internal BarotemCredentialDialog(int accountIndex, AccountCredential existing, bool monitoring, bool monitoringEnabled)
        {
            Text = "계정 " + (accountIndex + 1).ToString() + " 바로템 로그인·채팅 알림";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 390);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(13, 28, 45);
            ForeColor = Color.White;

            // monitoring takes priority over monitoringEnabled: when monitoring is true the banner
            // shows the running state in green; when only monitoringEnabled is true it shows the
            // waiting state in amber; when both are false it shows the stopped state in grey.
            Label stateBanner = new Label
            {
                Text = monitoring
                    ? "●  정상 작동 중\r\n    로그인 완료 · 실시간 채팅 알림을 감지하고 있습니다."
                    : monitoringEnabled
                        ? "●  연결 대기 중\r\n    로그인 확인 또는 재연결을 진행하고 있습니다."
                        : "●  감지 중지됨\r\n    메인 화면의 [바로템 감지 시작] 버튼을 누르면 시작됩니다.",
                Location = new Point(30, 20), Size = new Size(500, 54),
                Padding = new Padding(12, 7, 8, 5),
                BackColor = monitoring ? Color.FromArgb(20, 69, 57) : Color.FromArgb(35, 46, 64),
                ForeColor = monitoring ? Color.FromArgb(92, 220, 161) : monitoringEnabled ? Color.FromArgb(245, 181, 90) : Color.FromArgb(183, 198, 220),
                Font = new Font("Malgun Gothic", 9f, FontStyle.Bold)
            };
            Controls.Add(stateBanner);

            Label idLabel = new Label { Text = "바로템 아이디", Location = new Point(30, 90), Size = new Size(130, 25), Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold) };
            _idBox = new TextBox { Location = new Point(30, 118), Size = new Size(500, 31), Text = existing == null ? "" : existing.UserId };
            Controls.Add(idLabel); Controls.Add(_idBox);

            Label passwordLabel = new Label { Text = "비밀번호", Location = new Point(30, 165), Size = new Size(130, 25), Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold) };
            // Because the box is prefilled, leaving it untouched sends the stored password back on
            // save.
            _passwordBox = new TextBox { Location = new Point(30, 193), Size = new Size(500, 31), UseSystemPasswordChar = true, Text = existing == null ? "" : existing.Password };
            Controls.Add(passwordLabel); Controls.Add(_passwordBox);

            string status = existing != null && !string.IsNullOrEmpty(existing.Password) ? "● 저장된 비밀번호를 서버에서 불러왔습니다. 변경하지 않으면 기존 값이 유지됩니다."
                : "저장 후 비밀번호는 서버의 암호화 영역에 보관됩니다.";
            Label statusLabel = new Label
            {
                Text = status, Location = new Point(30, 237), Size = new Size(500, 43),
                ForeColor = existing != null ? Color.FromArgb(92, 220, 161) : Color.FromArgb(170, 187, 211),
                Font = new Font("Malgun Gothic", 9f)
            };
            Controls.Add(statusLabel);

            Label warning = new Label
            {
                Text = "로그아웃되면 전용 브라우저에 로그인 정보만 자동 입력합니다. 캡차는 직접 확인해야 하며, 로그인 확인 후 실시간 채팅 알림을 수신합니다.",
                Location = new Point(30, 278), Size = new Size(500, 48),
                ForeColor = Color.FromArgb(170, 187, 211), Font = new Font("Malgun Gothic", 8.7f)
            };
            Controls.Add(warning);

            // Only the label depends on monitoring; the click handler does the same check either
            // way.
            Button save = new Button { Text = monitoring ? "로그인 정보 저장·감지 재시작" : "서버에 저장하고 감지 시작", Location = new Point(30, 338), Size = new Size(250, 40), BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            save.Click += delegate
            {
                // Blank fields keep the dialog open and show an information box instead of
                // returning.
                if (UserId.Length == 0 || Password.Length == 0)
                {
                    MessageBox.Show(this, "아이디와 비밀번호를 모두 입력해 주세요.", "바로템 로그인 설정", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                DialogResult = DialogResult.OK; Close();
            };
            Controls.Add(save);

            Button deleteButton = new Button { Text = "저장 정보 삭제", Location = new Point(290, 338), Size = new Size(115, 40), BackColor = Color.FromArgb(92, 53, 58), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            deleteButton.Click += delegate
            {
                // No field check happens here, so empty fields can come back together with a
                // delete request.
                DeleteRequested = true; DialogResult = DialogResult.OK; Close();
            };
            Controls.Add(deleteButton);

            Button cancel = new Button { Text = "닫기", Location = new Point(415, 338), Size = new Size(115, 40), DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            // AcceptButton sends Enter through the save handler and its check.
            AcceptButton = save; CancelButton = cancel;
        }

        /// <summary>
        /// Blanks only the password box; UserId can still be read afterwards.
        /// </summary>
        internal void ClearSensitiveText()
        {
            _passwordBox.Text = "";
        }
    }
}
