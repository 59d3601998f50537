using System.Collections.Generic;
using System.Windows.Forms;
using GetText;

namespace CyteRix.NetworkAccess
{
    /// <summary>
    /// Tells the user which known folders are kept on a server (name and server folder) and asks
    /// whether to add those server folders; Yes or No.
    /// </summary>
    public class FoundRedirectedFolderDialog : Form
    {
        /// <summary>
        /// One label per entry, in dictionary order, showing the key as the name and the value as
        /// the server folder.
        /// </summary>
        public FoundRedirectedFolderDialog(Dictionary<string, string> redirectedFolders)
        {
            Text = L._("Redirected Folders Found");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            FlowLayoutPanel content = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
            content.Controls.Add(new Label { AutoSize = true, Text = L._("These folders are kept on a network server. Add the server folders to the backup?") });
            foreach (KeyValuePair<string, string> folder in redirectedFolders)
            {
                content.Controls.Add(new Label { AutoSize = true, Text = folder.Key + ": " + folder.Value });
            }
            Button yes = new Button { Text = L._("Yes"), DialogResult = DialogResult.Yes };
            Button no = new Button { Text = L._("No"), DialogResult = DialogResult.No };
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true };
            buttons.Controls.Add(yes);
            buttons.Controls.Add(no);
            content.Controls.Add(buttons);
            Controls.Add(content);
            // Enter answers Yes and Escape answers No. Closing with the title bar button returns
            // Cancel, not No.
            AcceptButton = yes;
            CancelButton = no;
        }
    }
}
