/*
 * A fixed-size dialog asks whether the game client should stay in the folder root, and shows that
 * path under the question. NeedsConfirm returns true while the folder_confirmed flag in the
 * settings loaded for root is unset. Only the OK click sets and saves that flag. Cancel, Esc or
 * closing the window leave it unset, so NeedsConfirm keeps returning true.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SyveZo.Updater
{
    /// <summary>First start: asks whether the game client is kept in root.</summary>
    internal sealed class FolderConfirmForm : Form
    {
        public static bool NeedsConfirm(string root)
        {
            return !AppSettings.Load(root).folder_confirmed;
        }

        public FolderConfirmForm(string root)
        {
            var settings = AppSettings.Load(root);
            // Any language value other than "ru" falls back to the English texts.
            bool ru = settings.language == "ru";
            Text = "SyveZo Updater";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(460, 130);

            var question = new Label
            {
                Bounds = new Rectangle(12, 12, 436, 70),
                Text = (ru ? "Хранить игровой клиент в этой папке?" : "Keep the game client in this folder?") + "\n\n" + root
            };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(262, 92, 90, 26) };
            var cancel = new Button
            {
                Text = ru ? "Отмена" : "Cancel",
                DialogResult = DialogResult.Cancel,
                Bounds = new Rectangle(358, 92, 90, 26)
            };
            // The settings object loaded at construction is modified and written back here, so OK
            // persists every field as it was when the dialog opened.
            ok.Click += (s, e) => {
                settings.folder_confirmed = true;
                settings.Save(root);
            };
            Controls.AddRange(new Control[] { question, ok, cancel });
            // Enter performs the OK click, including its save, and Esc maps to Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
