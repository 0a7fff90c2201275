/*
 * Exercises the marketplace chooser and the barotem credential dialog by showing each modally and
 * acting on its controls from the Shown event. Buttons are located by the start of their text. The
 * tests cover the dialogs' captions, the marketplace or delete choice they report, and the refusal
 * to close on blank fields.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    /// <summary>
    /// Job 9 under Xvfb: each dialog is shown as the dashboard shows it and driven through its
    /// own controls once it is on screen.
    /// </summary>
    public class DialogTests
    {
        /// <summary>
        /// Searches only the form's direct child controls. First throws if no control's text starts
        /// with the given prefix.
        /// </summary>
        private static T Find<T>(Form form, string textStart) where T : Control
        {
            return form.Controls.OfType<T>().First(control => control.Text.StartsWith(textStart, StringComparison.Ordinal));
        }

        /// <summary>
        /// The handler must be attached before ShowDialog, which blocks until the form closes. The
        /// action therefore runs inside the modal loop and has to close the dialog itself, or the
        /// test never returns.
        /// </summary>
        private static DialogResult ShowAndDo(Form dialog, Action<Form> action)
        {
            dialog.Shown += delegate { action(dialog); };
            return dialog.ShowDialog();
        }

        [Fact]
        public void ChooserReportsThePickedMarketplace()
        {
            // Index 2 shows as "계정 3", so the caption counts from one. The two flags mark which
            // marketplaces already have a saved login, which adds the "저장됨" suffix to that button.
            using (var chooser = new MarketplaceCredentialChoiceDialog(2, true, false))
            {
                Assert.Equal("계정 3 로그인 설정", chooser.Text);
                Assert.Equal("아이템매니아  ·  저장됨", Find<Button>(chooser, "아이템매니아").Text);
                Assert.Equal("바로템 채팅 알림", Find<Button>(chooser, "바로템").Text);
                Assert.Equal(DialogResult.OK, ShowAndDo(chooser, form => Find<Button>(form, "바로템").PerformClick()));
                Assert.Equal("barotem", chooser.Marketplace);
            }
            using (var chooser = new MarketplaceCredentialChoiceDialog(0, false, true))
            {
                Assert.EndsWith("저장됨", Find<Button>(chooser, "바로템").Text);
                // Closing returns Cancel and leaves Marketplace as the empty string.
                Assert.Equal(DialogResult.Cancel, ShowAndDo(chooser, form => Find<Button>(form, "닫기").PerformClick()));
                Assert.Equal("", chooser.Marketplace);
            }
        }

        [Fact]
        public void BarotemDialogSavesDeletesAndKeepsBlankFieldsOpen()
        {
            var existing = new AccountCredential { UserId = "baro", Password = "old" };
            using (var dialog = new BarotemCredentialDialog(0, existing, true, true))
            {
                TextBox[] boxes = dialog.Controls.OfType<TextBox>().ToArray();
                Assert.Equal("baro", boxes[0].Text);
                Assert.Equal("old", boxes[1].Text);
                DialogResult result = ShowAndDo(dialog, form =>
                {
                    // The user id is expected back trimmed while the password keeps its spaces.
                    // ClearSensitiveText then empties only the password.
                    boxes[0].Text = "  renamed  ";
                    boxes[1].Text = " new pw ";
                    Find<Button>(form, "로그인 정보 저장").PerformClick();
                });
                Assert.Equal(DialogResult.OK, result);
                Assert.False(dialog.DeleteRequested);
                Assert.Equal("renamed", dialog.UserId);
                Assert.Equal(" new pw ", dialog.Password);
                dialog.ClearSensitiveText();
                Assert.Equal("", dialog.Password);
                Assert.Equal("renamed", dialog.UserId);
            }
            using (var dialog = new BarotemCredentialDialog(1, null, false, false))
            {
                // Delete works even with no existing credential, returning OK with DeleteRequested
                // set and an empty user id.
                Assert.Equal(DialogResult.OK, ShowAndDo(dialog, form => Find<Button>(form, "저장 정보 삭제").PerformClick()));
                Assert.True(dialog.DeleteRequested);
                Assert.Equal("", dialog.UserId);
            }
            using (var dialog = new BarotemCredentialDialog(1, null, false, false))
            {
                bool stayedOpen = false;
                // Saving with blank fields opens another form, and PerformClick blocks until it is
                // gone. This timer, ticking on the UI thread inside that nested loop every 300 ms,
                // closes the first other visible form it finds.
                var closer = new Timer { Interval = 300 };
                closer.Tick += delegate
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != dialog && form.Visible);
                    if (box != null) { closer.Stop(); box.Close(); }
                };
                DialogResult result = ShowAndDo(dialog, form =>
                {
                    closer.Start();
                    Find<Button>(form, "서버에 저장하고").PerformClick();
                    // Read after the other form has closed: the dialog must still be visible, and
                    // only the close button ends it with Cancel.
                    stayedOpen = form.Visible;
                    Find<Button>(form, "닫기").PerformClick();
                });
                closer.Dispose();
                Assert.True(stayedOpen);
                Assert.Equal(DialogResult.Cancel, result);
            }
        }
    }
}
