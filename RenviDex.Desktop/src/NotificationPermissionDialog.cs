/*
 * Builds a small fixed-size modal dialog that asks about timer notifications. The "나중에" button
 * closes it with DialogResult.Cancel and the "알림 허용" button closes it with DialogResult.Yes, so
 * the caller reads the choice from ShowDialog's return value.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RenviDex.Desktop {
    internal sealed class NotificationPermissionDialog : Form {
        internal NotificationPermissionDialog(string profile) {
            Text = "RenviDex 알림";
            Font = new Font("맑은 고딕", 10f);
            ClientSize = new Size(420, 188);
            // Sizes and positions below are set in pixels and rescaled to the monitor's DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            Label message = new Label {
                AutoSize = false,
                Location = new Point(22, 20),
                Size = new Size(376, 104),
                Text = "알림을 받을까요?\n\n타이머가 끝나면 다른 화면을 보고 있어도\nRenviDex가 알림으로 알려드려요."
            };

            Button cancel = new Button {
                Text = "나중에",
                Location = new Point(174, 136),
                Size = new Size(104, 34),
                DialogResult = DialogResult.Cancel
            };
            Button allow = new Button {
                Text = "알림 허용",
                Location = new Point(288, 136),
                Size = new Size(110, 34),
                DialogResult = DialogResult.Yes
            };
            Controls.Add(message);
            Controls.Add(cancel);
            Controls.Add(allow);
            // Escape and Enter both press the "나중에" button, and it also takes the first focus, so
            // only an explicit choice of the allow button returns Yes.
            CancelButton = cancel;
            AcceptButton = cancel;
            ActiveControl = cancel;
        }
    }
}
