/*
 * Shows a fixed-size modal dialog with an error number and its enum name, a message and an
 * exception's message. Callers use the static ShowDialog overloads, which build the form, show it
 * over the given owner and dispose it once it closes, returning the button's result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RENVATIX
{
    /// <summary>
    /// The numeric value is printed in the dialog's first line, so changing it changes what users
    /// see.
    /// </summary>
    public enum ErrorNums { FtpUploadFailedFtpLoginSettings = 1 }

    /// <summary>A modal box over its owner: the error number, the message and the exception's message.</summary>
    public class frmErrorBox : Form
    {
        frmErrorBox(ErrorNums errorNum, string caption, string message, Exception exception)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            ClientSize = new Size(460, 200);
            Button btnOK = new Button { Name = "btnOK", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(370, 165) };
            // A null message or exception becomes empty text, leaving only blank lines; error 1
            // begins "Error 1 (FtpUploadFailedFtpLoginSettings)".
            Label lblMessage = new Label
            {
                Name = "lblMessage",
                Location = new Point(12, 12),
                Size = new Size(436, 145),
                Text = "Error " + (int)errorNum + " (" + errorNum + ")\r\n\r\n" + message + "\r\n\r\n" + (exception == null ? "" : exception.Message)
            };
            Controls.Add(lblMessage);
            Controls.Add(btnOK);
            AcceptButton = btnOK;
        }

        public static DialogResult ShowDialog(IWin32Window owner, ErrorNums errorNum, string caption, Exception exception)
        {
            return ShowDialog(owner, errorNum, caption, null, exception);
        }

        public static DialogResult ShowDialog(IWin32Window owner, ErrorNums errorNum, string caption, string message, Exception exception)
        {
            using (frmErrorBox form = new frmErrorBox(errorNum, caption, message, exception))
            {
                return form.ShowDialog(owner);
            }
        }
    }
}
