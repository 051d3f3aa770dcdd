/*
 * Builds a dialog that asks for an FTP proxy's host, port, kind and login, prefilled from the
 * caller's values except the password. After it closes, the caller reads the entries back through
 * the properties, and SaveFtpSettings copies them into the shared global settings and writes those
 * to disk. The kind list begins with a text entry that stands for no fixed kind, followed by every
 * FtpProxyType value.
 */
using ComponentPro.Net;
using MekmGlobals;
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace RENVATIX
{
    /// <summary>Asks for the FTP proxy's host, port, kind and login.</summary>
    public class frmFtpProxy : Form
    {
        const string EveryKind = "Try every kind";
        TextBox txtHost = new TextBox { Name = "txtHost" };
        /// <summary>
        /// Setting Value outside 0 to 65535 throws, so the constructor fails on a port beyond that
        /// range.
        /// </summary>
        NumericUpDown numPort = new NumericUpDown { Name = "numPort", Maximum = 65535 };
        ComboBox cmbType = new ComboBox { Name = "cmbType", DropDownStyle = ComboBoxStyle.DropDownList };
        TextBox txtUserName = new TextBox { Name = "txtUserName" };
        TextBox txtPassword = new TextBox { Name = "txtPassword", UseSystemPasswordChar = true };

        public frmFtpProxy(string host, int port, FtpProxyType? type, string userName, bool wrongPassword)
        {
            Text = "FTP proxy";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            ClientSize = new Size(360, 240);
            cmbType.Items.Add(EveryKind);
            foreach (FtpProxyType kind in Enum.GetValues(typeof(FtpProxyType))) cmbType.Items.Add(kind);
            // Selecting the text entry makes Type read back as null, since the as-cast to
            // FtpProxyType? fails on a string; the object cast lets both branches share a type.
            cmbType.SelectedItem = type == null ? (object)EveryKind : type.Value;
            txtHost.Text = host;
            numPort.Value = port;
            txtUserName.Text = userName;
            string[] labels = { "Host", "Port", "Proxy kind", "User name", "Password" };
            Control[] fields = { txtHost, numPort, cmbType, txtUserName, txtPassword };
            int y = 12;
            // Rows sit 30 pixels apart from y = 12, so after five rows y is 162 and the
            // wrong-password note lands under the last field.
            for (int i = 0; i < fields.Length; i++)
            {
                Controls.Add(new Label { Text = labels[i], Location = new Point(12, y + 3), AutoSize = true });
                fields[i].Location = new Point(110, y);
                fields[i].Width = 238;
                Controls.Add(fields[i]);
                y += 30;
            }
            Controls.Add(new Label { Name = "lblWrongPassword", Text = "The proxy refused the user name or the password.", ForeColor = Color.Red, Location = new Point(12, y + 3), AutoSize = true, Visible = wrongPassword });
            Button btnOK = new Button { Name = "btnOK", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 205) };
            Button btnCancel = new Button { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, 205) };
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        public string Host { get { return txtHost.Text.Trim(); } }
        public int Port { get { return (int)numPort.Value; } }
        /// <summary>null tries every kind.</summary>
        public FtpProxyType? Type { get { return cmbType.SelectedItem as FtpProxyType?; } }
        /// <summary>
        /// Built anew on each read from the text as typed; unlike Host, nothing is trimmed.
        /// </summary>
        public NetworkCredential Credential { get { return new NetworkCredential(txtUserName.Text, txtPassword.Text); } }

        /// <summary>Stores the entries as the FTP proxy and saves the settings.</summary>
        public void SaveFtpSettings()
        {
            MekmGlobalSettings settings = MekmGlobalSettings.GlobalSettings;
            settings.FtpProxyUse = true;
            settings.FtpProxyAddress = Host;
            settings.FtpProxyPort = Port;
            // The every-kind entry is stored as null, any other kind as its integer value.
            settings.FtpProxyType = (int?)Type;
            settings.FtpProxyUsername = Credential.UserName;
            settings.FtpProxyPassword = Credential.Password;
            settings.Save();
        }
    }
}
