using System.Windows.Forms;

namespace CyteRix.Debuggers
{
    /// <summary>
    /// A debugging window that shows how many items wait in each queue of the upload pipeline.
    /// </summary>
    public class BackupQueueMonitorDebugger : Form
    {
        public Label datacheckPopulateLabel, dataCheckProcessLabel, uploadQueueLabel, resumableUploadQueueLabel,
            uploadFinalizerLabel, folderCreateLabel, fileStoreLabel, versionQueueLabel;

        public BackupQueueMonitorDebugger()
        {
            Text = "Backup queues";
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            Controls.Add(panel);
            // Names, labels and fields line up by index. A new queue needs the array size, a name
            // and a field assignment, all at the same position.
            Label[] labels = new Label[8];
            string[] names = { "data check populate", "data check", "upload", "resumable upload", "upload finaliser", "folder create", "file store", "version" };
            for (int i = 0; i < labels.Length; i++)
            {
                panel.Controls.Add(new Label { Text = names[i], AutoSize = true });
                // Each caption is followed by its count label, which starts at "0".
                panel.Controls.Add(labels[i] = new Label { Text = "0", AutoSize = true });
            }
            datacheckPopulateLabel = labels[0];
            dataCheckProcessLabel = labels[1];
            uploadQueueLabel = labels[2];
            resumableUploadQueueLabel = labels[3];
            uploadFinalizerLabel = labels[4];
            folderCreateLabel = labels[5];
            fileStoreLabel = labels[6];
            versionQueueLabel = labels[7];
        }
    }
}
