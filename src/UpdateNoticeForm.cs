/*
 * Builds the update notice in code from an UpdateRelease. It shows a message with the offered
 * version beside the installed one, and two buttons made by MakeButton whose dialog results tell
 * the caller what was chosen.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LorreTec
{
    /// <summary>
    /// Modal notice of a newer release. Enter and Escape both choose LaterButton; only
    /// DownloadButton closes with OK, the choice to open the download.
    /// </summary>
    internal sealed class UpdateNoticeForm : Form
    {
        public readonly Button LaterButton;
        public readonly Button DownloadButton;

        public UpdateNoticeForm(UpdateRelease release)
        {
            Text = "Atualizações · MIDETRO LAB";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(440, 170);
            BackColor = Color.FromArgb(14, 14, 14);
            ForeColor = Color.FromArgb(245, 245, 245);
            Font = new Font("Segoe UI", 9f);

            Label message = new Label();
            // The installed version is fixed text, matching the one in TermsForm; only the offered
            // version comes from the release.
            message.Text = "Nova versão disponível: " + release.VersionText + "\r\nVersão instalada: 4.10.0\r\n\r\n" +
                "O download abre no navegador, no site MIDETRO LAB.";
            message.Location = new Point(20, 18);
            message.Size = new Size(400, 90);
            Controls.Add(message);

            // At 110 pixels wide, x 196 and 310 leave a 4-pixel gap, and the second button ends 20
            // short of the 440-wide window.
            LaterButton = MakeButton("MAIS TARDE", DialogResult.Cancel, 196);
            DownloadButton = MakeButton("BAIXAR", DialogResult.OK, 310);
            DownloadButton.BackColor = Color.FromArgb(255, 112, 22);
            AcceptButton = LaterButton;
            CancelButton = LaterButton;
        }

        private Button MakeButton(string text, DialogResult result, int x)
        {
            // Every button shares this flat style and the row at y 122; each is added to Controls
            // before being returned, so callers only set what differs.
            Button button = new Button
            {
                Text = text,
                DialogResult = result,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(22, 22, 22),
                Location = new Point(x, 122),
                Size = new Size(110, 32)
            };
            Controls.Add(button);
            return button;
        }
    }
}
