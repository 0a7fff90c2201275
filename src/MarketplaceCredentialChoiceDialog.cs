/*
 * Modal picker that asks which site's login to edit for one account. It shows two large buttons,
 * and a button's label gets a saved marker when that login is already configured. Clicking a
 * button records "itemmania" or "barotem" in Marketplace and closes with OK. The close button,
 * Escape or the title-bar close leave Marketplace empty with a non-OK result, so callers should
 * read it only after DialogResult.OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed class MarketplaceCredentialChoiceDialog : Form
    {
        /// <summary>
        /// Stays empty unless a site button was clicked.
        /// </summary>
        internal string Marketplace { get; private set; } = "";

        internal MarketplaceCredentialChoiceDialog(int accountIndex, bool itemManiaConfigured, bool barotemConfigured)
        {
            // accountIndex is zero-based, so index 0 is shown as account 1.
            Text = "계정 " + (accountIndex + 1).ToString() + " 로그인 설정";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(480, 220);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(13, 28, 45);
            ForeColor = Color.White;

            Label title = new Label
            {
                Text = "설정할 사이트를 선택하세요. 두 로그인 정보는 서로 분리되어 저장됩니다.",
                Location = new Point(28, 24), Size = new Size(425, 45),
                Font = new Font("Malgun Gothic", 9.5f), ForeColor = Color.FromArgb(190, 204, 224)
            };
            Controls.Add(title);

            Button itemManiaButton = CreateButton("아이템매니아" + (itemManiaConfigured ? "  ·  저장됨" : ""), new Point(28, 82));
            Button barotemButton = CreateButton("바로템 채팅 알림" + (barotemConfigured ? "  ·  저장됨" : ""), new Point(248, 82));
            itemManiaButton.Click += delegate { Marketplace = ProductMarketplaceKind.ItemMania; DialogResult = DialogResult.OK; Close(); };
            barotemButton.Click += delegate { Marketplace = ProductMarketplaceKind.Barotem; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(itemManiaButton); Controls.Add(barotemButton);

            // Setting DialogResult on the button closes the dialog without a click handler; making
            // it the CancelButton also maps Escape to it.
            Button cancel = new Button { Text = "닫기", Location = new Point(352, 158), Size = new Size(100, 38), DialogResult = DialogResult.Cancel };
            Controls.Add(cancel); CancelButton = cancel;
        }

        private static Button CreateButton(string text, Point location)
        {
            return new Button
            {
                Text = text, Location = location, Size = new Size(204, 58),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White,
                Font = new Font("Malgun Gothic", 10f, FontStyle.Bold), FlatAppearance = { BorderSize = 0 }
            };
        }
    }
}
