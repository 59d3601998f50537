using System;
using System.Windows.Forms;
using CyteRix.Models;
using GetText;

namespace CyteRix.NetworkAccess
{
    /// <summary>
    /// Asks for a network share and the account that reads it. OK is allowed once the path is a
    /// share path (\\server\share); NetworkShareCredential then holds what was entered.
    /// </summary>
    public class AddSharePathDialog : Form
    {
        private readonly TextBox _sharePath = new TextBox();
        private readonly TextBox _username = new TextBox();
        private readonly TextBox _domain = new TextBox();
        /// <summary>
        /// The password is masked and never prefilled; the other fields take the values passed in.
        /// </summary>
        private readonly TextBox _password = new TextBox { UseSystemPasswordChar = true };

        public NetworkShareCredential NetworkShareCredential
        {
            // Trailing backslashes are trimmed, so "\\srv\share\" gives "\\srv\share". Username,
            // domain and password are passed untrimmed.
            get { return new NetworkShareCredential(_sharePath.Text.Trim().TrimEnd('\\'), _username.Text, _domain.Text, _password.Text); }
        }

        public AddSharePathDialog(string sharePath, string username, string domain)
        {
            Text = L._("Add Network Path");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _sharePath.Text = sharePath;
            _username.Text = username;
            _domain.Text = domain;

            TableLayoutPanel table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(10) };
            addRow(table, L._("Network path:"), _sharePath);
            addRow(table, L._("Username:"), _username);
            addRow(table, L._("Domain:"), _domain);
            addRow(table, L._("Password:"), _password);
            Button ok = new Button { Text = L._("OK"), DialogResult = DialogResult.OK, Enabled = false };
            Button cancel = new Button { Text = L._("Cancel"), DialogResult = DialogResult.Cancel };
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            table.Controls.Add(buttons);
            table.SetColumnSpan(buttons, 2);
            Controls.Add(table);
            AcceptButton = ok;
            CancelButton = cancel;

            // Only the prefix and length are checked: "\\s" enables OK, while "\\" or "srv\share"
            // does not.
            EventHandler validate = (s, e) => ok.Enabled = _sharePath.Text.Trim().StartsWith(@"\\") && _sharePath.Text.Trim().Length > 2;
            _sharePath.TextChanged += validate;
            // Runs once at start so a valid prefilled path enables OK straight away.
            validate(null, EventArgs.Empty);
        }

        private static void addRow(TableLayoutPanel table, string caption, TextBox box)
        {
            box.Width = 240;
            table.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(box);
        }
    }
}
