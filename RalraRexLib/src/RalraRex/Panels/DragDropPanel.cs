/*
 * Turns a Windows Forms panel into a drop target that queues the dropped files and folders for an
 * asynchronous backup and shows its progress. DragEnter picks the drop effect from the restriction
 * checks and the account settings. DragDrop passes each path list to a short-lived thread. That
 * thread prepares the controller, enqueues the list into dropHolder under that queue's own lock,
 * and makes sure one grabber thread is running. The grabber drains dropHolder and walks files and
 * folders into controller queue items. Controller events switch between the initial and progress
 * views and raise the panel's completion events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Windows.Forms;
using RalraRex.Controls;
using RalraRex.Controls.SkinV2;
using CyteRix.InterApp.Remoting.RemotedObjects;
using RalraRex.Utilities;
using Microsoft.Win32;
using System.IO;
using CyteRix.GlobalSettings;
using CyteRix.Models.FileBrowser;
using CyteRix.Properties;
using CyteRix.RemoteData.Backup;
using RalraRex.ResourceLimits;

namespace RalraRex.Panels
{
	public class DragDropPanel : FastDrawPictureBox, IBackupProgressReceiver
	{
		public event EventHandler SingleHitDone;

		public event EventHandler DragDropOperationComplete;

		public event EventHandler DragDropReachedTrialLimit;

		/// <summary>
		/// Consulted twice: in DragEnter to refuse a drop, and again per file while queueing, so
		/// items that fail a check are skipped even after they were accepted.
		/// </summary>
		private FileBrowserCheckRestrictionCollection _checkRestrictions;

		private Color defaultInitTextColor;

		private Color defaultInitTextHighlightColor;

		private Thread grabberThread;

		private ManualResetEvent dropGrabberIdleDone;

		/// <summary>
		/// Written by setView on the UI thread and read by the grabber to decide whether the first
		/// queued file must switch to the progress view.
		/// </summary>
		private Views currentView;

		/// <summary>
		/// Never reset here, so the trial size warning is shown at most once per panel instance.
		/// </summary>
		private bool trialSizeLimitShown;

		private volatile bool stopButtonAbort;

		/// <summary>
		/// Created lazily by the first drop in prepareBackupController and reused for every later
		/// drop.
		/// </summary>
		private RalraRex.RemoteData.Backup.BackupAsync _backupController;

		/// <summary>
		/// Makes DragDropOperationComplete fire once per drop cycle; addToDropHolder clears it on
		/// each new drop.
		/// </summary>
		private bool blockCompleteEvent = false;

		private bool blockLimitEvent;

		/// <summary>
		/// Lower-cased so it can be compared with lower-cased file paths; files under this path are
		/// skipped while queueing.
		/// </summary>
		private string appPath;

		/// <summary>
		/// Shared by the controller and progressPanel1, so one object carries both the queueing
		/// flags and the displayed progress.
		/// </summary>
		private CyteRix.RemoteData.Backup.LocalBackupProgress _progress;

		private bool _fromContextMenu;

		private IContainer components;

		private RalraRex.Controls.SkinV2.Button stopButton;

		private RalraRex.Controls.SkinV2.Button pauseResumeButton;

		private System.Windows.Forms.PictureBox spinnerBox;

		public RalraRex.Controls.SkinV2.ShadowLabel titleLabel;

		private FastTableLayoutPanel fastTableLayoutPanel1;

		private FastTableLayoutPanel progressWrapperTable;

		private ProgressPanel progressPanel1;

		private FastTableLayoutPanel initialTablePanel;

		private RalraRex.Controls.SkinV2.ShadowLabel instructionLabel;

		private RalraRex.Controls.SkinV2.ShadowLabel dragDropLabel;

		/// <summary>
		/// Each entry holds one drop's path array. Drop threads and the grabber use it, and a lock
		/// on the queue object itself guards it.
		/// </summary>
		private Queue<string[]> dropHolder;

		private EventHandler localeChanged;

		public bool fromContextMenu
		{
			get
			{
				return this._fromContextMenu;
			}
			set
			{
				this._fromContextMenu = value;
			}
		}

		public DragDropPanel()
		{
			// Normal and highlighted colours for the initial text; DragEnter switches to the
			// highlight, and DragLeave and DragDrop switch back.
			this.defaultInitTextColor = Color.FromArgb(180, 191, 197);
			this.defaultInitTextHighlightColor = Color.FromArgb(78, 102, 127);
			this.appPath = SystemInfo.getAppPath().ToLower();
			this.InitializeComponent();
			// Called after InitializeComponent because the labels must exist; the localized
			// strings replace the designer defaults.
			this.initText();
			this._checkRestrictions = new FileBrowserCheckRestrictionCollection();
			this.pauseResumeButton.MouseClick += new MouseEventHandler(this.pauseResumeButton_MouseClick);
			this.stopButton.MouseClick += new MouseEventHandler(this.stopButton_MouseClick);
			this.dropHolder = new Queue<string[]>();
			this.dropGrabberIdleDone = new ManualResetEvent(false);
			this.setView(Views.INITIAL);
			// Every layout of this panel also lays out the nested tables, and SizeChanged triggers
			// a layout, so a resize reaches all three.
			this.Layout += delegate(object s, LayoutEventArgs e)
			{
				this.initialTablePanel.PerformLayout();
				this.progressWrapperTable.PerformLayout();
				this.fastTableLayoutPanel1.PerformLayout();
			};
			// Kept in a field so Dispose can unsubscribe the very same delegate instance.
			this.localeChanged = delegate(object s, EventArgs e)
			{
				this.initText();
			};
			GetText.L.LocaleChanged += this.localeChanged;
			this.SizeChanged += new EventHandler(this.DragDropPanel_SizeChanged);
		}

		private void DragDropPanel_SizeChanged(object sender, EventArgs e)
		{
			this.PerformLayout();
		}

		private void initText()
		{
			this.dragDropLabel.text = GetText.L._("Drag & Drop");
			this.instructionLabel.text = GetText.L._("Simply drag and drop files here to backup");
			this.pauseResumeButton.text = GetText.L._("Pause");
			this.stopButton.text = GetText.L._("Stop");
			this.titleLabel.text = GetText.L._("Drag Drop Backup in Progress");
		}

		private void stopButton_MouseClick(object sender, MouseEventArgs e)
		{
			this._backupController.stopBackup();
		}

		private void pauseResumeButton_MouseClick(object sender, MouseEventArgs e)
		{
			// Toggles on the controller's own isPaused state; the BackupPaused and BackupRunning
			// handlers then update the button text and icon.
			if (this._backupController.isPaused)
			{
				this._backupController.resumeBackup();
				return;
			}
			this._backupController.pauseBackup();
		}

		public void cancelAsync()
		{
			// The controller exists only after the first drop, so both members are null-checked.
			if (this._backupController != null)
			{
				this._backupController.stopBackup();
			}
			if (this.dropGrabberIdleDone != null)
			{
				this.dropGrabberIdleDone.Set();
			}
		}

		private void prepareBackupController()
		{
			// First call only: builds the progress object and a controller whose reporter points
			// back to this panel, then subscribes to its state events.
			if (this._backupController == null)
			{
				this._progress = new CyteRix.RemoteData.Backup.LocalBackupProgress();
				this._backupController = new RalraRex.RemoteData.Backup.BackupAsync(new CyteRix.RemoteData.Backup.LocalBackupProgressReporter(this), this._progress);
				this._backupController.BackupStopped += new EventHandler(this._backupController_BackupStopped);
				this._backupController.BackupPaused += new EventHandler(this._backupController_BackupPaused);
				this._backupController.BackupRunning += new EventHandler(this._backupController_BackupRunning);
			}
			// When the run starts with OK, older undelivered drops are discarded; the caller
			// enqueues the new drop after this returns.
			if (this._backupController.runBackup(true) == RalraRex.RemoteData.Backup.RunBackupReturnCode.OK)
			{
				this.dropHolder.Clear();
			}
			// Reopens queueing so the controller keeps waiting for items until the grabber finds
			// dropHolder empty again.
			this._backupController._queueingDone = false;
			this._progress.queueingComplete = false;
			this.progressPanel1.setProgressObject(this._progress);
		}

		public void DragDropPanel_DragDrop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				// With autoConvert true, the result may still be null if the data is not a string
				// array; the worker thread receives it as it is.
				string[] items = e.Data.GetData(DataFormats.FileDrop, true) as string[];
				// Handed to a thread so the UI thread does not wait on the lock or on controller
				// start-up.
				this.addToDropHolderAsync(items);
			}
			this.initialTablePanel.ForeColor = this.defaultInitTextColor;
		}

		private void _backupController_BackupRunning(object sender, EventArgs e)
		{
			this.setView(Views.DROPPED);
			this.pauseResumeButton.icon = Resources.pauseIcon;
			this.pauseResumeButton.text = GetText.L._("Pause");
			this.titleLabel.text = GetText.L._("Backup in Progress");
			this.spinnerBox.Image = Resources.arrowSpinner;
		}

		private void _backupController_BackupPaused(object sender, EventArgs e)
		{
			this.titleLabel.text = GetText.L._("Backup Paused");
			this.pauseResumeButton.text = GetText.L._("Resume");
			this.pauseResumeButton.icon = Resources.playIcon;
			this.spinnerBox.Image = Resources.pauseIcon;
		}

		private void _backupController_BackupStopped(object sender, EventArgs e)
		{
			// In context-menu mode the progress view stays up with a "stopped" title; otherwise
			// the panel returns to the drop prompt and raises the once-per-cycle completion event.
			if (this._fromContextMenu)
			{
				this.titleLabel.text = GetText.L._("Backup Stopped");
				this.OnSingleHitDone();
				return;
			}
			this.setView(Views.INITIAL);
			this.OnDragDropOperationComplete();
		}

		public void DragDropPanel_DragLeave(object sender, EventArgs e)
		{
			this.initialTablePanel.ForeColor = this.defaultInitTextColor;
		}

		public void DragDropPanel_DragEnter(object sender, DragEventArgs e)
		{
			this.initialTablePanel.ForeColor = this.defaultInitTextHighlightColor;
			// Paths are inspected only if restrictions exist, or if the account is neither
			// business nor auto video backup. Example: a business account with no restrictions
			// gets Copy without any check. A personal account with AutoVideoBackup off gets None
			// as soon as any dropped path is a folder.
			if (this._checkRestrictions.Count > 0 || (!CyteRix.GlobalSettings.Settings.cachedSettings.BusinessAccount && !CyteRix.GlobalSettings.Settings.cachedSettings.AutoVideoBackup))
			{
				string[] droppedFiles = e.Data.GetData(DataFormats.FileDrop, true) as string[];
				if (droppedFiles == null)
				{
					e.Effect = DragDropEffects.None;
					return;
				}
				for (int i = 0; i < droppedFiles.Length; i++)
				{
					string file = droppedFiles[i];
					if (Directory.Exists(file))
					{
						if (!CyteRix.GlobalSettings.Settings.cachedSettings.AutoVideoBackup && Directory.Exists(file))
						{
							e.Effect = DragDropEffects.None;
							return;
						}
						else if (this._checkRestrictions.isDirAllowed(file))
						{
							continue;
						}
						else
						{
							e.Effect = DragDropEffects.None;
							return;
						}
					}
					else if (!this._checkRestrictions.isFileAllowed(file))
					{
						e.Effect = DragDropEffects.None;
						return;
					}
				}
			}
			// Reached when no check applied or every path passed.
			e.Effect = DragDropEffects.Copy;
		}

		protected void OnDragDropReachedTrialLimit()
		{
			if (!this.blockLimitEvent)
			{
				this.blockLimitEvent = true;
				if (this.DragDropReachedTrialLimit != null)
				{
					this.DragDropReachedTrialLimit(this, new EventArgs());
				}
			}
		}

		protected void OnDragDropOperationComplete()
		{
			if (!this.blockCompleteEvent)
			{
				// One-shot until the next drop clears blockCompleteEvent, so repeated stop
				// notifications raise it once.
				this.blockCompleteEvent = true;
				if (this.DragDropOperationComplete != null)
				{
					this.DragDropOperationComplete(this, new EventArgs());
				}
			}
		}

		public void addToDropHolderAsync(string[] items)
		{
			// Each drop gets its own background thread with below-normal priority; if the thread
			// fails to start, the exception is swallowed and that drop is dropped.
			try
			{
				(new Thread(new ParameterizedThreadStart(this.addToDropHolder))
				{
					Name = "addToDropHolderThread",
					Priority = ThreadPriority.BelowNormal,
					IsBackground = true
				}).Start(items);
			}
			catch (Exception)
			{
			}
		}

		private void addToDropHolder(object param)
		{
			try
			{
				// The controller is prepared under the holder's lock, so its flag reset and the
				// clearing of old drops happen with this enqueue and cannot fall between the
				// grabber's empty check and its exit.
				lock (this.dropHolder)
				{
					this.prepareBackupController();
					// A new drop also resumes a paused backup.
					this._backupController.resumeBackup();
					this.dropHolder.Enqueue(param as string[]);
				}
				this.dropGrabberIdleDone.Set();
				// The one-shot events are re-armed before the grabber starts, so a cycle ending
				// straight away can still report.
				this.blockCompleteEvent = false;
				this.blockLimitEvent = false;
				this.startDropGrabbing();
				this.stopButtonAbort = false;
			}
			catch (Exception)
			{
			}
		}

		private void startDropGrabbing()
		{
			try
			{
				// A live grabber is reused; it sets grabberThread to null under the lock when it
				// exits, so the next drop starts a fresh one.
				if (this.grabberThread == null || !this.grabberThread.IsAlive)
				{
					this.grabberThread = new Thread(new ThreadStart(this.addItemsToQueue));
					this.grabberThread.IsBackground = true;
					this.grabberThread.Name = "dragDropGrabberThread";
					this.grabberThread.Priority = ThreadPriority.Lowest;
					this.grabberThread.Start();
				}
			}
			catch (Exception)
			{
			}
		}

		private void addItemsToQueue()
		{
			try
			{
				// Runs until the controller signals _threadStop or the holder is found empty.
				while (!this._backupController._threadStop)
				{
					// This unlocked count check is repeated under the lock, because another
					// thread may drain or fill the queue between the two checks.
					if (this.dropHolder.Count == 0)
					{
						// An empty holder marks queueing as finished on both the controller and
						// the progress object. A later drop clears these flags again in
						// prepareBackupController. The grabber gives up its place under the lock,
						// so a drop enqueued before is picked up here and one enqueued after
						// starts a new grabber.
						lock (this.dropHolder)
						{
							if (this.dropHolder.Count > 0)
							{
								continue;
							}
							this._backupController._queueingDone = true;
							this._progress.queueingComplete = true;
							this.grabberThread = null;
						}
						break;
					}
					else
					{
						string[] files = null;
						lock (this.dropHolder)
						{
							if (this.dropHolder.Count == 0)
							{
								break;
							}
							// Only the dequeue holds the lock, so new drops can be enqueued while
							// this list is processed.
							files = this.dropHolder.Dequeue();
						}
						try
						{
							if (files != null)
							{
								this.addItemsToQueue(files);
							}
						}
						catch (Exception exception)
						{
							// A failure in one drop is logged and the loop moves on to the next
							// entry.
							Logger.logException(exception, Logger.LogFile.DRAG_DROP);
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		private void addItemsToQueue(string[] files)
		{
			// For trial users, the whole list is ignored once the trial limit is reached or the
			// backed-up total is at least ResourceLimitAsBytes.
			if (CyteRix.GlobalSettings.Settings.isTrial && RalraRex.ResourceLimits.ResourceLimits.trialLimitationReached() || CyteRix.GlobalSettings.Settings.isTrial && RalraRex.ResourceLimits.ResourceLimits.getBackupStats().totalSize >= CyteRix.GlobalSettings.Settings.cachedSettings.ResourceLimitAsBytes)
			{
				return;
			}
			foreach (string file in files)
			{
				// Blocks here while the controller holds this event reset for a pause; the stop
				// conditions are then rechecked for each file.
				this._backupController._pausingDone.WaitOne();
				if (this.stopButtonAbort || this._backupController._threadStop || CyteRix.GlobalSettings.Settings.isTrial && RalraRex.ResourceLimits.ResourceLimits.trialLimitationReached())
				{
					break;
				}
				if (File.Exists(file))
				{
					if (!this._checkRestrictions.isFileAllowed(file))
					{
						continue;
					}
					try
					{
						if (file.ToLower().StartsWith(this.appPath))
						{
							continue;
						}
						FileInfo fi = new FileInfo(file);
						long fileLength = fi.Length;
						// 2097152 is 2 × 1024 × 1024, matching the 2MB warning text. A 3 MB file
						// on a trial shows the warning and is not queued. Otherwise a file is
						// queued only if its length is at most DragDropSizeLimit, and larger files
						// are skipped silently.
						if (CyteRix.GlobalSettings.Settings.isTrial && fileLength > 2097152L)
						{
							this.showTrialSizeLimitWarning();
						}
						else if (fileLength <= CyteRix.GlobalSettings.Settings.cachedSettings.DragDropSizeLimit)
						{
							this._backupController.addQueueItem(new CyteRix.RemoteData.Backup.BackupQueueItem(file, fileLength, fi.LastWriteTime.ToBinary(), "", ""));
							if (this.currentView == Views.INITIAL || this.currentView == Views.INITIAL_HOVER)
							{
								// The first queued file flips the view from the grabber thread;
								// setView marshals the change to the UI thread.
								this.setView(Views.DROPPED);
							}
						}
					}
					catch (Exception)
					{
					}
				}
				else if (Directory.Exists(file) && CyteRix.GlobalSettings.Settings.cachedSettings.AutoVideoBackup && this._checkRestrictions.isDirAllowed(file))
				{
					try
					{
						this.addItemsToQueue(Directory.GetFiles(file));
					}
					catch (Exception)
					{
					}
					try
					{
						this.addItemsToQueue(Directory.GetDirectories(file));
					}
					catch (Exception)
					{
					}
				}
			}
		}

		private void showTrialSizeLimitWarning()
		{
			if (!this.trialSizeLimitShown)
			{
				try
				{
					// Invoke is needed because this runs on the grabber thread. The flag below is
					// set even if Invoke fails, so the warning is tried only once.
					this.Invoke(new MethodInvoker(() => this.instructionLabel.text = GetText.L._("Simply drag and drop files here to backup") + "\n\r" + GetText.L._("Trial users are limited to 2MB files")));
				}
				catch (Exception)
				{
				}
				this.trialSizeLimitShown = true;
			}
		}

		public void setView(Views view)
		{
			// Called from the controller and grabber threads as well; Invoke re-enters
			// synchronously on the UI thread, and any failure is swallowed.
			if (this.InvokeRequired)
			{
				try
				{
					this.Invoke(new MethodInvoker(() => this.setView(view)));
				}
				catch (Exception)
				{
				}
				return;
			}
			switch (view)
			{
				case Views.INITIAL:
				{
					this.progressWrapperTable.Visible = false;
					this.initialTablePanel.Visible = true;
					break;
				}
				// Shows the same panels as INITIAL; only the value stored in currentView differs.
				case Views.INITIAL_HOVER:
				{
					this.progressWrapperTable.Visible = false;
					this.initialTablePanel.Visible = true;
					break;
				}
				case Views.DROPPED:
				{
					this.initialTablePanel.Visible = false;
					this.progressWrapperTable.Visible = true;
					break;
				}
			}
			this.currentView = view;
			// Invalidate(true) also repaints the child controls that were just shown or hidden.
			this.Invalidate(true);
		}

		protected void OnSingleHitDone()
		{
			if (this.SingleHitDone != null)
			{
				this.SingleHitDone(this, new EventArgs());
			}
		}

		/// <summary>
		/// Implements IBackupProgressReceiver by redrawing the progress panel from the shared
		/// _progress object.
		/// </summary>
		public void progressUpdate()
		{
			this.progressPanel1.updateDisplay(this._progress);
		}

		protected override void Dispose(bool disposing)
		{
			// Unsubscribed whether or not disposing is true.
			GetText.L.LocaleChanged -= this.localeChanged;
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout: initialTablePanel and progressWrapperTable both fill the panel and
		/// overlap. setView keeps only one of them visible, and progressWrapperTable starts hidden.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			ButtonStyle buttonStyle = new ButtonStyle();
			ButtonStyle buttonStyle1 = new ButtonStyle();
			this.stopButton = new RalraRex.Controls.SkinV2.Button();
			this.pauseResumeButton = new RalraRex.Controls.SkinV2.Button();
			this.titleLabel = new RalraRex.Controls.SkinV2.ShadowLabel();
			this.spinnerBox = new System.Windows.Forms.PictureBox();
			this.fastTableLayoutPanel1 = new FastTableLayoutPanel(this.components);
			this.progressWrapperTable = new FastTableLayoutPanel(this.components);
			this.progressPanel1 = new ProgressPanel();
			this.initialTablePanel = new FastTableLayoutPanel(this.components);
			this.instructionLabel = new RalraRex.Controls.SkinV2.ShadowLabel();
			this.dragDropLabel = new RalraRex.Controls.SkinV2.ShadowLabel();
			((System.ComponentModel.ISupportInitialize)(this.spinnerBox)).BeginInit();
			this.fastTableLayoutPanel1.SuspendLayout();
			this.progressWrapperTable.SuspendLayout();
			this.initialTablePanel.SuspendLayout();
			this.SuspendLayout();
			this.stopButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this.stopButton.autoWidth = true;
			this.stopButton.BackColor = System.Drawing.Color.Transparent;
			this.stopButton.buttonStyle = buttonStyle;
			this.stopButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 13.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, 0);
			this.stopButton.ForeColor = System.Drawing.Color.FromArgb(79, 103, 121);
			this.stopButton.hoverIcon = null;
			this.stopButton.icon = Resources.stopIcon;
			this.stopButton.iconLeftPadding = 8;
			this.stopButton.leftAlignIcon = true;
			this.stopButton.Location = new System.Drawing.Point(796, 3);
			this.stopButton.Name = "stopButton";
			this.stopButton.predifinedButtonStyle = RalraRex.Controls.SkinV2.ButtonStyleFactory.ButtonStyles.Blue;
			this.stopButton.radius = 3f;
			this.stopButton.showBackground = true;
			this.stopButton.showIconSeperator = false;
			this.stopButton.Size = new System.Drawing.Size(71, 26);
			this.stopButton.TabIndex = 14;
			this.stopButton.text = "Stop";
			this.stopButton.textAlignment = System.Drawing.StringAlignment.Near;
			this.pauseResumeButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this.pauseResumeButton.autoWidth = true;
			this.pauseResumeButton.BackColor = System.Drawing.Color.Transparent;
			this.pauseResumeButton.buttonStyle = buttonStyle1;
			this.pauseResumeButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 13.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, 0);
			this.pauseResumeButton.ForeColor = System.Drawing.Color.FromArgb(79, 103, 121);
			this.pauseResumeButton.hoverIcon = null;
			this.pauseResumeButton.icon = Resources.pauseIcon;
			this.pauseResumeButton.iconLeftPadding = 8;
			this.pauseResumeButton.leftAlignIcon = true;
			this.pauseResumeButton.Location = new System.Drawing.Point(708, 3);
			this.pauseResumeButton.Name = "pauseResumeButton";
			this.pauseResumeButton.predifinedButtonStyle = RalraRex.Controls.SkinV2.ButtonStyleFactory.ButtonStyles.Blue;
			this.pauseResumeButton.radius = 3f;
			this.pauseResumeButton.showBackground = true;
			this.pauseResumeButton.showIconSeperator = false;
			this.pauseResumeButton.Size = new System.Drawing.Size(82, 26);
			this.pauseResumeButton.TabIndex = 13;
			this.pauseResumeButton.text = "Pause";
			this.pauseResumeButton.textAlignment = System.Drawing.StringAlignment.Near;
			this.titleLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.titleLabel.antiAlias = true;
			this.titleLabel.autoSize = true;
			this.titleLabel.BackColor = System.Drawing.Color.Transparent;
			this.titleLabel.drawShadow = true;
			this.titleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 16.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, 0);
			this.titleLabel.ForeColor = System.Drawing.Color.FromArgb(80, 80, 80);
			this.titleLabel.gradientColor = System.Drawing.Color.Blue;
			this.titleLabel.Location = new System.Drawing.Point(36, 5);
			this.titleLabel.Margin = new System.Windows.Forms.Padding(4, 5, 4, 4);
			this.titleLabel.Name = "titleLabel";
			this.titleLabel.Size = new System.Drawing.Size(253, 23);
			this.titleLabel.TabIndex = 16;
			this.titleLabel.TabStop = false;
			this.titleLabel.text = "Drag Drop Backup in Progress";
			this.titleLabel.textAlignment = System.Drawing.ContentAlignment.MiddleLeft;
			this.titleLabel.useGradient = false;
			this.spinnerBox.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this.spinnerBox.Image = Resources.arrowSpinner;
			this.spinnerBox.Location = new System.Drawing.Point(8, 5);
			this.spinnerBox.Margin = new System.Windows.Forms.Padding(8, 3, 3, 3);
			this.spinnerBox.Name = "spinnerBox";
			this.spinnerBox.Size = new System.Drawing.Size(21, 21);
			this.spinnerBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.spinnerBox.TabIndex = 15;
			this.spinnerBox.TabStop = false;
			this.fastTableLayoutPanel1.AutoSize = true;
			this.fastTableLayoutPanel1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.fastTableLayoutPanel1.ColumnCount = 4;
			this.fastTableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.fastTableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
			this.fastTableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.fastTableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.fastTableLayoutPanel1.Controls.Add(this.stopButton, 3, 0);
			this.fastTableLayoutPanel1.Controls.Add(this.pauseResumeButton, 2, 0);
			this.fastTableLayoutPanel1.Controls.Add(this.spinnerBox, 0, 0);
			this.fastTableLayoutPanel1.Controls.Add(this.titleLabel, 1, 0);
			this.fastTableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.fastTableLayoutPanel1.DrawLines = false;
			this.fastTableLayoutPanel1.Location = new System.Drawing.Point(3, 15);
			this.fastTableLayoutPanel1.Margin = new System.Windows.Forms.Padding(3, 15, 3, 10);
			this.fastTableLayoutPanel1.Name = "fastTableLayoutPanel1";
			this.fastTableLayoutPanel1.RowCount = 1;
			this.fastTableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.fastTableLayoutPanel1.Size = new System.Drawing.Size(870, 32);
			this.fastTableLayoutPanel1.TabIndex = 17;
			this.progressWrapperTable.AutoSize = true;
			this.progressWrapperTable.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.progressWrapperTable.ColumnCount = 1;
			this.progressWrapperTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.progressWrapperTable.Controls.Add(this.fastTableLayoutPanel1, 0, 0);
			this.progressWrapperTable.Controls.Add(this.progressPanel1, 0, 1);
			this.progressWrapperTable.Dock = System.Windows.Forms.DockStyle.Fill;
			this.progressWrapperTable.DrawLines = false;
			this.progressWrapperTable.Location = new System.Drawing.Point(0, 0);
			this.progressWrapperTable.Name = "progressWrapperTable";
			this.progressWrapperTable.RowCount = 2;
			this.progressWrapperTable.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.progressWrapperTable.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.progressWrapperTable.Size = new System.Drawing.Size(876, 373);
			this.progressWrapperTable.TabIndex = 18;
			this.progressWrapperTable.Visible = false;
			this.progressPanel1.Anchor = ((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Top) 
				| System.Windows.Forms.AnchorStyles.Right) 
				| System.Windows.Forms.AnchorStyles.Bottom;
			this.progressPanel1.AutoSize = true;
			this.progressPanel1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.progressPanel1.BackColor = System.Drawing.Color.Transparent;
			this.progressPanel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			this.progressPanel1.ForeColor = System.Drawing.Color.FromArgb(116, 116, 116);
			this.progressPanel1.Location = new System.Drawing.Point(3, 60);
			this.progressPanel1.Name = "progressPanel1";
			this.progressPanel1.Padding = new System.Windows.Forms.Padding(10);
			this.progressPanel1.panelColor = System.Drawing.Color.Transparent;
			this.progressPanel1.Size = new System.Drawing.Size(870, 310);
			this.progressPanel1.TabIndex = 18;
			this.initialTablePanel.AutoSize = true;
			this.initialTablePanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.initialTablePanel.ColumnCount = 1;
			this.initialTablePanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.initialTablePanel.Controls.Add(this.instructionLabel, 0, 1);
			this.initialTablePanel.Controls.Add(this.dragDropLabel, 0, 0);
			this.initialTablePanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.initialTablePanel.DrawLines = false;
			this.initialTablePanel.ForeColor = System.Drawing.Color.FromArgb(180, 191, 197);
			this.initialTablePanel.Location = new System.Drawing.Point(0, 0);
			this.initialTablePanel.Margin = new System.Windows.Forms.Padding(0);
			this.initialTablePanel.Name = "initialTablePanel";
			this.initialTablePanel.RowCount = 2;
			this.initialTablePanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50f));
			this.initialTablePanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50f));
			this.initialTablePanel.Size = new System.Drawing.Size(876, 373);
			this.initialTablePanel.TabIndex = 19;
			this.instructionLabel.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.instructionLabel.antiAlias = true;
			this.instructionLabel.autoSize = true;
			this.instructionLabel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.instructionLabel.BackColor = System.Drawing.Color.Transparent;
			this.instructionLabel.drawShadow = true;
			this.instructionLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 0);
			this.instructionLabel.gradientColor = System.Drawing.SystemColors.ControlText;
			this.instructionLabel.Location = new System.Drawing.Point(281, 198);
			this.instructionLabel.Margin = new System.Windows.Forms.Padding(1, 12, 1, 1);
			this.instructionLabel.Name = "instructionLabel";
			this.instructionLabel.Size = new System.Drawing.Size(314, 22);
			this.instructionLabel.TabIndex = 1;
			this.instructionLabel.text = "Simply drag and drop files here to backup";
			this.instructionLabel.textAlignment = System.Drawing.ContentAlignment.TopCenter;
			this.instructionLabel.useGradient = false;
			this.dragDropLabel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.dragDropLabel.antiAlias = true;
			this.dragDropLabel.autoSize = true;
			this.dragDropLabel.BackColor = System.Drawing.Color.Transparent;
			this.dragDropLabel.drawShadow = true;
			this.dragDropLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 34F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, 0);
			this.dragDropLabel.gradientColor = System.Drawing.SystemColors.ControlText;
			this.dragDropLabel.Location = new System.Drawing.Point(332, 130);
			this.dragDropLabel.Margin = new System.Windows.Forms.Padding(2, 2, 2, 12);
			this.dragDropLabel.Name = "dragDropLabel";
			this.dragDropLabel.Size = new System.Drawing.Size(211, 44);
			this.dragDropLabel.TabIndex = 0;
			this.dragDropLabel.text = "Drag & Drop";
			this.dragDropLabel.textAlignment = System.Drawing.ContentAlignment.BottomCenter;
			this.dragDropLabel.useGradient = false;
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.AutoSize = true;
			base.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.Controls.Add(this.initialTablePanel);
			this.Controls.Add(this.progressWrapperTable);
			this.ForeColor = System.Drawing.Color.FromArgb(116, 116, 116);
			this.Name = "DragDropPanel";
			this.Size = new System.Drawing.Size(876, 373);
			((System.ComponentModel.ISupportInitialize)(this.spinnerBox)).EndInit();
			this.fastTableLayoutPanel1.ResumeLayout(false);
			this.progressWrapperTable.ResumeLayout(false);
			this.progressWrapperTable.PerformLayout();
			this.initialTablePanel.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
