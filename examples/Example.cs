// The library's example: each WinForms control on one form, with the library's own classes
// behind it. Example.exe [--instant file...] (--instant opens the Instant Backup dialog).
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CyteRix.Controls;
using CyteRix.GlobalSettings;
using CyteRix.InterApp.Remoting.RemotedObjects;
using CyteRix.Models.FileBrowser;
using CyteRix.RemoteData.Backup;
using EvveLio.Request.RequestObjects;
using GetText;
using RalraRex;
using RalraRex.Components;
using RalraRex.Controls;
using RalraRex.Controls.SkinV2;
using RalraRex.DragDropV2;
using RalraRex.InterApp.Remoting.ClientServer;
using RalraRex.Models;
using RalraRex.Panels;
using RalraRex.RemoteData.FileManagement;
using RalraRex.Scheduling;

namespace RalraRex.Example
{
    public static class Program
    {
        /// <summary>
        /// WinForms, OLE drag and drop and OpenFileDialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // --instant is recognised only as the first argument. Every later argument is a file
            // for the dialog, and no main form opens.
            if (args.Length > 0 && args[0] == "--instant")
            {
                new DragDropContextForm().ShowDialog(args.Skip(1).ToArray());
                return;
            }
            Application.Run(new ExampleForm());
        }
    }

    public class ExampleForm : Form
    {
        private readonly FileSystemTreeView tree = new FileSystemTreeView();
        private readonly FileListView files = new FileListView { Dock = DockStyle.Fill };
        private readonly RestoreFolderTreeView restoreTree = new RestoreFolderTreeView();
        private readonly RestoreFileListView restoreFiles = new RestoreFileListView { Dock = DockStyle.Fill };
        private readonly AutoHeightLabel status = new AutoHeightLabel { Dock = DockStyle.Bottom };
        private readonly System.Collections.Generic.Dictionary<TreeNode, string> restoreDirs = new System.Collections.Generic.Dictionary<TreeNode, string>();

        public ExampleForm()
        {
            Text = "RalraRex controls";
            Width = 900;
            Height = 600;
            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(page("Backup selection", split(tree, files)));
            tabs.TabPages.Add(page("Restore", split(restoreTree, restoreFiles)));
            tabs.TabPages.Add(page("Progress", progressPage()));
            tabs.TabPages.Add(page("Drag && Drop", dragDropPage()));
            tabs.TabPages.Add(page("Schedule", schedulePage()));
            // The filled tab control is added first. Docking lays out the last-added controls
            // first, so the toolbar and status bar claim their edges and the tabs fill what is
            // left.
            Controls.Add(tabs);
            Controls.Add(toolbar());
            Controls.Add(status);

            // Local selection: the stored one, with the backup's restrictions on ticks.
            FileBrowserStatePersistence selection = StatePersistence.getStatePersistence();
            selection.CheckRestrictions.Add(new VideoCheckRestriction());
            selection.CheckRestrictions.Add(new FileSizeCheckRestriction());
            // The tree and the list share one selection object, so a tick in either shows in both.
            tree.statePersistance = files.statePersistance = selection;
            BackupFilterConfiguration filter = new BackupFilterConfiguration();
            filter.LoadUserSettings();
            files.fileFilterConfig = filter;
            tree.AfterSelect += (s, e) => listFiles();
            // Every tick rewrites the whole stored selection, all four tables, and then relists
            // the files.
            tree.AfterCheck += (s, e) => { StatePersistence.saveStatePersistence(selection); listFiles(); };
            files.ItemChecked += (s, e) => StatePersistence.saveStatePersistence(selection);
            // The tree is filled only after the form is shown, so the window appears first.
            Shown += (s, e) => tree.populateAsync();

            // Restore: folders and files handed over as the server lists them; here, the
            // folders under the home folder.
            restoreTree.statePersistance = restoreFiles.statePersistance = new FileBrowserStatePersistence();
            TreeNode root = restoreTree.Nodes.Add(L._("Computer"));
            // Depth 2 gives the home folder plus two levels of subfolders below it.
            addRestoreFolder(root.Nodes, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), 2);
            root.Expand();
            restoreTree.refreshAllNodes();
            restoreTree.AfterSelect += (s, e) => listRestoreFiles(e.Node);
            restoreTree.AfterCheck += (s, e) => restoreFiles.refreshList();
        }

        private static TabPage page(string title, Control content)
        {
            TabPage tabPage = new TabPage(title);
            content.Dock = DockStyle.Fill;
            tabPage.Controls.Add(content);
            return tabPage;
        }

        private static SplitContainer split(Control left, Control right)
        {
            // Width is set before SplitterDistance. With the default width, a distance of 320
            // would be out of range and throw.
            SplitContainer container = new SplitContainer { Width = 880, SplitterDistance = 320 };
            container.Panel1.Controls.Add(left);
            container.Panel2.Controls.Add(right);
            return container;
        }

        private void listFiles()
        {
            // The list is cleared before the null check, so a node without a Folder shows an empty
            // list rather than stale entries.
            files.clearList();
            Folder folder = tree.SelectedNode == null ? null : tree.SelectedNode.Tag as Folder;
            if (folder == null) return;
            try
            {
                // If listing throws, the message goes to the status bar. Files added before the
                // failure are still shown by the refresh below.
                foreach (FileInfo file in new DirectoryInfo(folder.path).GetFiles())
                {
                    files.Add(new FileListViewItem(file, files.statePersistance.CheckRestrictions.isFileAllowed(file.FullName)));
                }
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
            files.refreshList();
        }

        private void addRestoreFolder(TreeNodeCollection parent, string path, int depth)
        {
            TreeNode node = parent.Add(Path.GetFileName(path));
            node.Tag = new FolderDetail();
            restoreDirs[node] = path;
            // A node at depth 0 gets no children.
            if (depth == 0) return;
            try
            {
                // Folders whose names start with a dot are skipped. A folder that cannot be listed
                // stays without children.
                foreach (string dir in Directory.GetDirectories(path).Where(d => !Path.GetFileName(d).StartsWith(".")))
                {
                    addRestoreFolder(node.Nodes, dir, depth - 1);
                }
            }
            catch (Exception)
            {
            }
        }

        private void listRestoreFiles(TreeNode node)
        {
            restoreFiles.clearList();
            string dir;
            // Only nodes created by addRestoreFolder have a path. The "Computer" root is not in
            // the dictionary, so selecting it lists nothing.
            if (!restoreDirs.TryGetValue(node, out dir)) return;
            // Drops the root's text and the separator after it, so "Computer\home\Docs" becomes
            // "home\Docs".
            string nodePath = node.FullPath.Substring(restoreTree.Nodes[0].Text.Length + 1);
            foreach (FileInfo file in new DirectoryInfo(dir).GetFiles())
            {
                FileDetail detail = new FileDetail { filename = file.Name, size = file.Length, modified = file.LastWriteTime };
                restoreFiles.Add(new RestoreFileListViewItem(detail, Path.Combine(nodePath, file.Name)));
            }
            restoreFiles.refreshList();
        }

        /// <summary>The running service's progress, or an idle one while the service is not up.</summary>
        private Control progressPage()
        {
            ProgressPanel progress = new ProgressPanel();
            // An idle local progress object is shown until the service connects. The Connected
            // handler then swaps in the remote one.
            progress.setProgressObject(new LocalBackupProgress());
            SingleInstanceClients.connectClients();
            SingleInstanceClients.backupProgress.Connected += (s, e) =>
                progress.setProgressObject((IBackupProgress)SingleInstanceClients.backupProgress.remoteObject.remotedObject);
            return progress;
        }

        private Control dragDropPage()
        {
            DragDropPanel panel = new DragDropPanel { AllowDrop = true };
            panel.DragEnter += panel.DragDropPanel_DragEnter;
            panel.DragDrop += panel.DragDropPanel_DragDrop;
            panel.DragLeave += panel.DragDropPanel_DragLeave;
            // BeginInvoke posts the status update to the form's thread, whichever thread raises
            // the event.
            panel.DragDropOperationComplete += (s, e) => BeginInvoke((MethodInvoker)(() => status.Text = L._("Drag & drop backup done")));
            return panel;
        }

        private Control schedulePage()
        {
            DayOfWeekSelector weekDays = new DayOfWeekSelector();
            DayOfMonthSelector monthDays = new DayOfMonthSelector();
            TimeRangeSelector autoPause = new TimeRangeSelector { checkBoxText = L._("Pause backups") };
            // Stored states are applied before the ChangesMade handlers are attached, so applying
            // them is never written back.
            weekDays.setFromStringState(Settings.GetSetting(Settings.SettingKey.WeekDaySelectionState).value);
            monthDays.setFromStateString(Settings.GetSetting(Settings.SettingKey.MonthDaySelectionState).value);
            autoPause.setFromStateString(Settings.GetSetting(Settings.SettingKey.BackupAutoPauseSelection).value);
            weekDays.ChangesMade += (s, e) => save(Settings.SettingKey.WeekDaySelectionState, weekDays.getStateString());
            monthDays.ChangesMade += (s, e) => save(Settings.SettingKey.MonthDaySelectionState, monthDays.getStateString());
            autoPause.ChangesMade += (s, e) => save(Settings.SettingKey.BackupAutoPauseSelection, autoPause.getStateString());
            FlowLayoutPanel flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown };
            flow.Controls.AddRange(new Control[] { weekDays, monthDays, autoPause });
            return flow;
        }

        private void save(Settings.SettingKey key, string state)
        {
            Settings.SetValue(key, state);
            status.Text = key + " = " + state;
        }

        private Control toolbar()
        {
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            LanguagePopupSelector language = new LanguagePopupSelector();
            language.SelectedItemChanged += (s, e) =>
            {
                L.setLanguage(language.SelectedItem.IetfLanguageTag);
                status.Text = language.SelectedItem.ToString();
            };
            bar.Controls.Add(language);
            // One button for each predefined style.
            foreach (ButtonStyleFactory.ButtonStyles style in Enum.GetValues(typeof(ButtonStyleFactory.ButtonStyles)))
            {
                RalraRex.Controls.SkinV2.Button button = new RalraRex.Controls.SkinV2.Button { predifinedButtonStyle = style, text = style.ToString(), Height = 28, autoWidth = true };
                // Each handler captures the button from its own iteration.
                button.Click += (s, e) => status.Text = button.text + " " + L._("clicked");
                bar.Controls.Add(button);
            }
            NavButton instant = new NavButton { buttonImage = CyteRix.Properties.Resources.playIcon, text = L._("Instant Backup..."), Height = 40 };
            instant.Click += (s, e) =>
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true })
                {
                    // Nothing opens when the dialog is cancelled.
                    if (dialog.ShowDialog() == DialogResult.OK)
                        new DragDropContextForm().ShowDialog(dialog.FileNames);
                }
            };
            bar.Controls.Add(instant);
            return bar;
        }
    }
}
