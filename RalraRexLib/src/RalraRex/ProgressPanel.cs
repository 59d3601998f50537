/*
 * Shows backup progress in a WinForms panel: an overall bar with processed and pending counts, and
 * a per-file bar with size text. The constructor starts a background thread that polls an
 * IBackupProgress object, which callers supply through setProgressObject or
 * updateDisplay(IBackupProgress). The polling thread reads and formats every value, then hands
 * only plain values to the many-argument updateDisplay on the UI thread, which writes them into
 * the controls. Locale changes rewrite the fixed captions through initText, and Dispose removes
 * that handler. The polling loop stops once the panel reports IsDisposed.
 */
#region

using System;
using System.Drawing;
using System.Windows.Forms;
using RalraRex.Utilities;
using GetText;
using CyteRix.InterApp.Remoting.RemotedObjects;

#endregion

namespace RalraRex
{
	public class ProgressPanel : Controls.SkinV2.Panel
	{
		/// <summary>
		/// Shared between the polling thread and callers, and read on every poll; while it is null,
		/// updateDisplay returns without touching the controls.
		/// </summary>
		private IBackupProgress _backupProgress;
		/// <summary>
		/// Kept in a field so Dispose can remove this same delegate from L.LocaleChanged; a new
		/// lambda would not match and would stay subscribed.
		/// </summary>
		private EventHandler localeChanged;
        /// <summary>
        /// Owns the three table layout panels created with it, and is disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private RalraRex.Controls.SkinV2.ProgressBar totalProgressBar;
        private RalraRex.Controls.SkinV2.ShadowLabel processedLabel;
        private RalraRex.Controls.SkinV2.ShadowLabel pendingLabel;
        private RalraRex.Controls.SkinV2.ShadowLabel titleLabel;
        private RalraRex.Controls.SkinV2.ShadowLabel currentFileLabel;
        private RalraRex.Controls.SkinV2.ShadowLabel totalPercent;
        private RalraRex.Controls.SkinV2.ShadowLabel filePercent;
        private RalraRex.Controls.SkinV2.ShadowLabel currentActionLabel;
        private RalraRex.Controls.SkinV2.ShadowLabel shadowLabel2;
        private RalraRex.Controls.SkinV2.ShadowLabel shadowLabel3;
        private RalraRex.Controls.SkinV2.ShadowLabel fileSizeLabel;
        public RalraRex.Controls.SkinV2.ProgressBar fileProgressBar;
        private RalraRex.Controls.SkinV2.FastTableLayoutPanel fastTableLayoutPanel1;
        private RalraRex.Controls.SkinV2.FastTableLayoutPanel fastTableLayoutPanel2;
        private RalraRex.Controls.SkinV2.FastTableLayoutPanel fastTableLayoutPanel3;

		public ProgressPanel()
		{
			// Must run first, because initText and the polling thread both write to labels created
			// here.
			InitializeComponent();

			// Replaces the designer's untranslated captions before the first poll.
			initText();

			// Background thread so it never keeps the process alive; it polls until the panel is
			// disposed.
			var updateThread = new System.Threading.Thread(safeDisplayUpdate);
			updateThread.IsBackground = true;
			try
			{
				updateThread.Start();
			}
			catch (Exception ex)
			{
				Logger.logMessage("error starting progress update thread", Logger.LogFile.PROGRESS);
				Logger.logException(ex, Logger.LogFile.PROGRESS);
			}

			// Re-applies translated captions whenever the locale changes.
			localeChanged = (s, e) => initText();
			L.LocaleChanged += localeChanged;

			// The nested tables are laid out inner first, then the outer table, so the outer one
			// sizes from current inner sizes.
			Layout += (s, e) =>
				          {
				          	fastTableLayoutPanel2.PerformLayout();
				          	fastTableLayoutPanel3.PerformLayout();
				          	fastTableLayoutPanel1.PerformLayout();
				          };
		}

		/// <summary>
		/// Also resets currentFileLabel to "starting..." on each locale change; the next successful
		/// poll overwrites it with the real file name.
		/// </summary>
		private void initText()
		{
			titleLabel.text = L._("Overall Progress");
			shadowLabel3.text = L._("Processed:");
			shadowLabel2.text = L._("Pending:");
			currentActionLabel.text = L._("File Progress:");
			currentFileLabel.text = L._("starting...");
		}

		private void safeDisplayUpdate()
		{
			// Exceptions are logged and the loop keeps going, so one failed update does not end
			// polling.
			while (!IsDisposed)
			{
				try
				{
					// Polls about five times a second while the panel has a parent; without one it
					// waits an extra second per loop, about 1.2 s in total.
					System.Threading.Thread.Sleep(200);
					if (Parent != null)
					{
						updateDisplay();
					}
					else
					{
						System.Threading.Thread.Sleep(1000);
					}
				}
				catch (Exception ex)
				{
					Logger.logMessage("progress display update error", Logger.LogFile.PROGRESS);
					Logger.logException(ex, Logger.LogFile.PROGRESS);
				}
			}
		}

		/// <summary>
		/// Marshals to the UI thread when needed; any exception from Invoke is swallowed.
		/// </summary>
		public void setProgressObject(IBackupProgress backupProgress)
		{
			if (InvokeRequired)
			{
				try
				{
					Invoke((MethodInvoker) (() => setProgressObject(backupProgress)));
				}
				catch (Exception)
				{
				}
				return;
			}
			try
			{
				_backupProgress = backupProgress;
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Unlike setProgressObject, this assigns the field on the calling thread without
		/// marshalling.
		/// </summary>
		public void updateDisplay(IBackupProgress newProgress)
		{
			_backupProgress = newProgress;
			updateDisplay();
		}

		/// <summary>
		/// Ignores its argument and runs the parameterless update.
		/// </summary>
		private void updateDisplay(object o)
		{
			updateDisplay();
		}

		/// <summary>
		/// Silently does nothing until the panel is parented and a progress object is set; every
		/// exception is swallowed.
		/// </summary>
		public void updateDisplay()
		{
			try
			{
				if (Parent == null)
				{
					return;
				}
				if (_backupProgress == null)
				{
					return;
				}

				// copy these values to local variables
				float tp = _backupProgress.totalPercent;
				// Clamped to 0..1 before the bar and the percent text see it.
				if (tp < 0f)
				{
					tp = 0f;
				}
				if (tp > 1.0f)
				{
					tp = 1.0f;
				}

				// Each property is read once per pass, so the filesComplete used for the processed
				// count is the same value subtracted for the pending count.
				string currentAction = _backupProgress.miscAction;

				bool queueingComplete = _backupProgress.queueingComplete;
				long filesComplete = _backupProgress.filesComplete;

				// Any action starting with "verifying" (case-insensitive) forces the file bar to
				// full, since the per-file percent is not used during verification.
				float fp =
					(!string.IsNullOrEmpty(currentAction) && currentAction.StartsWith("verifying", StringComparison.OrdinalIgnoreCase)
					 	? 1.0f
						: _backupProgress.filePercent);

				// Normal speed is 2, which matches the value InitializeComponent gives
				// fileProgressBar.
				float fileProgressBarAnimationSpeed = 2.0f;

				if (fp > 1.0f)
				{
					fp = 1.0f;
				}
				if (fp < 0f)
				{
					fp = 0f;
				}
				// A full file bar animates at 10 instead of 2, so it catches up quickly at the end
				// of a file.
				if (fp == 1.0f)
				{
					fileProgressBarAnimationSpeed = 10.0f;
				}

				// Uses the same untranslated key as initText, so after queueing completes both set
				// the same translated title.
				string titleLabelText = queueingComplete ? L._("Overall Progress") : L._("Calculating Progress");

				string processedLabelText = string.Format("{0:N0} ({1})", filesComplete,
				                                           Converters.autoConvertBytes(_backupProgress.bytesStored));
				// Pending count is totalFiles minus filesComplete, e.g. 1,200 - 450 shows "750".
				string pendingLabelText = string.Format("{0:N0} ({1})",
				                                         _backupProgress.totalFiles - filesComplete,
				                                         Converters.autoConvertBytes(_backupProgress.realTimeTotalBytesPending));
                // Green once queueing is complete, silver before it; the bar keeps its designer
                // theme, GHOST, until the first successful poll.
                RalraRex.Controls.SkinV2.ProgressBar.ColorThemeType totalProgressBarType = queueingComplete ? RalraRex.Controls.SkinV2.ProgressBar.ColorThemeType.GREEN : RalraRex.Controls.SkinV2.ProgressBar.ColorThemeType.SILVER;

                // Passed through without the clamping applied to tp and fp.
                float totalProgressSubBarValue = this._backupProgress.totalUploadPercent; 

				// Before queueing completes the total is only an estimate, so text reads
				// "calculating..." and the bar is silver; zero or less shows an empty string, and
				// 0.4567 shows as "45.67%".
				string totalPercentText = queueingComplete
				                          	? tp <= 0f ? "" : string.Format("{0:0.00%}", tp)
				                          	: L._("calculating...");
				// A float division by zero can format as infinity; that is shown as full.
				if (totalPercentText.ToLower().Contains("infinity"))
				{
					totalPercentText = "100.00%";
				}

				string filePercentText = fp <= 0f ? "" : string.Format("{0:0.00%}", fp);
				if (filePercentText.ToLower().Contains("infinity"))
				{
					filePercentText = "100.00%";
				}

				// For example, with 5 MB of a 20 MB file done, this produces the two converted
				// sizes joined as "x / y".
				string fileSizeLabelText = "";
				// Size text appears only while a current file path is set; otherwise the label is
				// cleared.
				if (!string.IsNullOrEmpty(_backupProgress.currentFilePath))
				{
					fileSizeLabelText = string.Format("{0} / {1}", Converters.autoConvertBytes(_backupProgress.currentFileBytesComplete), Converters.autoConvertBytes(_backupProgress.currentFileSize));
				}
				string currentFileLabelText = _backupProgress.currentFileName;
				string currentActionLabelText = currentAction;

				// All values are read and formatted on the polling thread; only plain values cross
				// to the UI thread, so the shared progress object is never read from inside the
				// Invoke.
				if (InvokeRequired)
				{
					// Invoke blocks until the UI thread has applied the values, so the polling
					// thread never queues a second update before the first one finishes.
					Invoke((MethodInvoker)
							(() => updateDisplay(
									tp, fp,
									titleLabelText,
									processedLabelText, pendingLabelText,
									totalProgressBarType,
									totalPercentText, filePercentText, fileSizeLabelText,
									currentFileLabelText, currentActionLabelText,
									fileProgressBarAnimationSpeed, totalProgressSubBarValue
									)
						  )
						);
				}
				else
				{
					updateDisplay(tp, fp,
									titleLabelText,
									processedLabelText, pendingLabelText,
									totalProgressBarType,
									totalPercentText, filePercentText, fileSizeLabelText,
									currentFileLabelText, currentActionLabelText,
									fileProgressBarAnimationSpeed, totalProgressSubBarValue
									);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Must run on the UI thread; it only copies precomputed values into the controls.
		/// </summary>
		public void updateDisplay(float totalPercent, float filePercent,
                                    string titleLabelText,
		                          string processedLabelText, string pendingLabelText,
                                  RalraRex.Controls.SkinV2.ProgressBar.ColorThemeType totalProgresColorTheme,
							string totalPercentLabelText, string filePercentLabelText, string fileSizeLabelText,
							string currentFileLabelText, string currentActionLabelText,
							float fileProgressBarAnimSpeed, float totalProgressBarSubBarValue
			)
		{
			// An exception stops the remaining assignments in this pass, so some controls can show
			// new values while others keep the old ones until the next poll.
			try
			{
				totalProgressBar.value = totalPercent;
				fileProgressBar.value = filePercent;

				titleLabel.text = titleLabelText;

				processedLabel.text = processedLabelText;
				pendingLabel.text = pendingLabelText;

				totalProgressBar.colorThemeType = totalProgresColorTheme;

				this.totalPercent.text = totalPercentLabelText;
				this.filePercent.text = filePercentLabelText;

				fileSizeLabel.text = fileSizeLabelText;
				currentFileLabel.text = currentFileLabelText;
				currentActionLabel.text = currentActionLabelText;

                fileProgressBar.ProgressAnimationSpeed = fileProgressBarAnimSpeed;

                totalProgressBar.subBarValue = totalProgressBarSubBarValue;
				
			}
			catch (Exception ex)
			{
				Logger.logMessage("error updating progress display", Logger.LogFile.PROGRESS);
				Logger.logException(ex, Logger.LogFile.PROGRESS);
			}
		}

        protected override void Dispose(bool disposing)
        {
            // Runs whether or not disposing is true, so a panel that is never explicitly disposed
            // still unhooks when finalized through this path.
            L.LocaleChanged -= localeChanged;
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a six-row outer table: title and total percent, total bar, the processed and
        /// pending table, action caption and file percent, file bar, and the file name and size
        /// table. Layout is suspended while children are added and resumed at the end.
        /// </summary>
        private void InitializeComponent()
        {
            components = new global::System.ComponentModel.Container();
            fileProgressBar = new global::RalraRex.Controls.SkinV2.ProgressBar();
            totalProgressBar = new global::RalraRex.Controls.SkinV2.ProgressBar();
            processedLabel = new global::RalraRex.Controls.SkinV2.ShadowLabel();
            pendingLabel = new global::RalraRex.Controls.SkinV2.ShadowLabel();
            titleLabel = new global::RalraRex.Controls.SkinV2.ShadowLabel();
            currentFileLabel = new global::RalraRex.Controls.SkinV2.ShadowLabel();
            totalPercent = new global::RalraRex.Controls.SkinV2.ShadowLabel();
            filePercent = new global::RalraRex.Controls.SkinV2.ShadowLabel();
            currentActionLabel = new global::RalraRex.Controls.SkinV2.ShadowLabel();
            shadowLabel2 = new global::RalraRex.Controls.SkinV2.ShadowLabel();
            shadowLabel3 = new global::RalraRex.Controls.SkinV2.ShadowLabel();
            fileSizeLabel = new global::RalraRex.Controls.SkinV2.ShadowLabel();
            fastTableLayoutPanel1 = new global::RalraRex.Controls.SkinV2.FastTableLayoutPanel(this.components);
            fastTableLayoutPanel3 = new global::RalraRex.Controls.SkinV2.FastTableLayoutPanel(this.components);
            fastTableLayoutPanel2 = new global::RalraRex.Controls.SkinV2.FastTableLayoutPanel(this.components);
            fastTableLayoutPanel1.SuspendLayout();
            fastTableLayoutPanel3.SuspendLayout();
            fastTableLayoutPanel2.SuspendLayout();
            SuspendLayout();
            // 
            // fileProgressBar
            // 
            fileProgressBar.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right;
            fileProgressBar.AnimatePattern = true;
            fileProgressBar.AnimateProgress = true;
            fileProgressBar.BackColor = global::System.Drawing.Color.Transparent;
            fileProgressBar.colorThemeType = global::RalraRex.Controls.SkinV2.ProgressBar.ColorThemeType.BLUE;
            fastTableLayoutPanel1.SetColumnSpan(fileProgressBar, 2);
            fileProgressBar.Location = new global::System.Drawing.Point(3, 127);
            fileProgressBar.Name = "fileProgressBar";
            fileProgressBar.PatternAnimationSpeed = 0.6F;
            fileProgressBar.ProgressAnimationSpeed = 2F;
            fileProgressBar.Size = new global::System.Drawing.Size(528, 19);
            fileProgressBar.subBarValue = 0F;
            fileProgressBar.TabIndex = 7;
            fileProgressBar.TabStop = false;
            fileProgressBar.value = 0F;
            // 
            // totalProgressBar
            // 
            totalProgressBar.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right;
            totalProgressBar.AnimatePattern = true;
            totalProgressBar.AnimateProgress = true;
            totalProgressBar.BackColor = global::System.Drawing.Color.Transparent;
            totalProgressBar.colorThemeType = global::RalraRex.Controls.SkinV2.ProgressBar.ColorThemeType.GHOST;
            fastTableLayoutPanel1.SetColumnSpan(totalProgressBar, 2);
            totalProgressBar.Location = new global::System.Drawing.Point(3, 32);
            totalProgressBar.Name = "totalProgressBar";
            totalProgressBar.PatternAnimationSpeed = 0.3F;
            totalProgressBar.ProgressAnimationSpeed = 0.6F;
            totalProgressBar.Size = new global::System.Drawing.Size(528, 19);
            totalProgressBar.subBarValue = 0F;
            totalProgressBar.TabIndex = 6;
            totalProgressBar.TabStop = false;
            totalProgressBar.value = 0F;
            // 
            // processedLabel
            // 
            processedLabel.Anchor = global::System.Windows.Forms.AnchorStyles.Bottom | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right;
            processedLabel.antiAlias = false;
            processedLabel.autoSize = false;
            processedLabel.BackColor = global::System.Drawing.Color.Transparent;
            processedLabel.drawShadow = true;
            processedLabel.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 11F, global::System.Drawing.FontStyle.Regular, global::System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            processedLabel.gradientColor = global::System.Drawing.SystemColors.ControlText;
            processedLabel.Location = new global::System.Drawing.Point(78, 5);
            processedLabel.Margin = new global::System.Windows.Forms.Padding(4, 5, 4, 5);
            processedLabel.Name = "processedLabel";
            processedLabel.Size = new global::System.Drawing.Size(265, 13);
            processedLabel.TabIndex = 9;
            processedLabel.TabStop = false;
            processedLabel.text = "...";
            processedLabel.textAlignment = global::System.Drawing.ContentAlignment.TopLeft;
            processedLabel.useGradient = false;
            // 
            // pendingLabel
            // 
            pendingLabel.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right;
            pendingLabel.antiAlias = false;
            pendingLabel.autoSize = false;
            pendingLabel.BackColor = global::System.Drawing.Color.Transparent;
            pendingLabel.drawShadow = true;
            pendingLabel.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 11F, global::System.Drawing.FontStyle.Regular, global::System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            pendingLabel.gradientColor = global::System.Drawing.SystemColors.ControlText;
            pendingLabel.Location = new global::System.Drawing.Point(78, 23);
            pendingLabel.Margin = new global::System.Windows.Forms.Padding(4, 0, 4, 5);
            pendingLabel.Name = "pendingLabel";
            pendingLabel.Size = new global::System.Drawing.Size(265, 13);
            pendingLabel.TabIndex = 10;
            pendingLabel.TabStop = false;
            pendingLabel.text = "...";
            pendingLabel.textAlignment = global::System.Drawing.ContentAlignment.TopLeft;
            pendingLabel.useGradient = false;
            // 
            // titleLabel
            // 
            titleLabel.antiAlias = true;
            titleLabel.autoSize = true;
            titleLabel.BackColor = global::System.Drawing.Color.Transparent;
            titleLabel.drawShadow = true;
            titleLabel.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 14F, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            titleLabel.ForeColor = global::System.Drawing.Color.Black;
            titleLabel.gradientColor = global::System.Drawing.SystemColors.ControlText;
            titleLabel.Location = new global::System.Drawing.Point(4, 5);
            titleLabel.Margin = new global::System.Windows.Forms.Padding(4, 5, 4, 5);
            titleLabel.MinimumSize = new global::System.Drawing.Size(122, 19);
            titleLabel.Name = "titleLabel";
            titleLabel.Size = new global::System.Drawing.Size(122, 19);
            titleLabel.TabIndex = 11;
            titleLabel.TabStop = false;
            titleLabel.text = "Overall Progress";
            titleLabel.textAlignment = global::System.Drawing.ContentAlignment.BottomLeft;
            titleLabel.useGradient = false;
            // 
            // currentFileLabel
            // 
            currentFileLabel.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right;
            currentFileLabel.antiAlias = false;
            currentFileLabel.autoSize = false;
            currentFileLabel.BackColor = global::System.Drawing.Color.Transparent;
            currentFileLabel.drawShadow = true;
            currentFileLabel.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 11F, global::System.Drawing.FontStyle.Regular, global::System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            currentFileLabel.gradientColor = global::System.Drawing.SystemColors.ControlText;
            currentFileLabel.Location = new global::System.Drawing.Point(4, 5);
            currentFileLabel.Margin = new global::System.Windows.Forms.Padding(4, 5, 10, 5);
            currentFileLabel.Name = "currentFileLabel";
            currentFileLabel.Size = new global::System.Drawing.Size(320, 15);
            currentFileLabel.TabIndex = 12;
            currentFileLabel.TabStop = false;
            currentFileLabel.text = "Starting...";
            currentFileLabel.textAlignment = global::System.Drawing.ContentAlignment.TopLeft;
            currentFileLabel.useGradient = false;
            // 
            // totalPercent
            // 
            totalPercent.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            totalPercent.antiAlias = false;
            totalPercent.autoSize = true;
            totalPercent.BackColor = global::System.Drawing.Color.Transparent;
            totalPercent.drawShadow = true;
            totalPercent.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 12.5F, global::System.Drawing.FontStyle.Regular, global::System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            totalPercent.gradientColor = global::System.Drawing.SystemColors.ControlText;
            totalPercent.Location = new global::System.Drawing.Point(484, 5);
            totalPercent.Margin = new global::System.Windows.Forms.Padding(4, 5, 4, 5);
            totalPercent.Name = "totalPercent";
            totalPercent.Size = new global::System.Drawing.Size(46, 17);
            totalPercent.TabIndex = 13;
            totalPercent.TabStop = false;
            totalPercent.text = "0.00%";
            totalPercent.textAlignment = global::System.Drawing.ContentAlignment.BottomRight;
            totalPercent.useGradient = false;
            // 
            // filePercent
            // 
            filePercent.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Right;
            filePercent.antiAlias = false;
            filePercent.autoSize = true;
            filePercent.BackColor = global::System.Drawing.Color.Transparent;
            filePercent.drawShadow = true;
            filePercent.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 12.5F, global::System.Drawing.FontStyle.Regular, global::System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            filePercent.gradientColor = global::System.Drawing.SystemColors.ControlText;
            filePercent.Location = new global::System.Drawing.Point(484, 100);
            filePercent.Margin = new global::System.Windows.Forms.Padding(4, 5, 4, 5);
            filePercent.Name = "filePercent";
            filePercent.Size = new global::System.Drawing.Size(46, 17);
            filePercent.TabIndex = 14;
            filePercent.TabStop = false;
            filePercent.text = "0.00%";
            filePercent.textAlignment = global::System.Drawing.ContentAlignment.BottomRight;
            filePercent.useGradient = false;
            // 
            // currentActionLabel
            // 
            currentActionLabel.antiAlias = true;
            currentActionLabel.autoSize = true;
            currentActionLabel.BackColor = global::System.Drawing.Color.Transparent;
            currentActionLabel.drawShadow = true;
            currentActionLabel.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 14F, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            currentActionLabel.ForeColor = global::System.Drawing.Color.Black;
            currentActionLabel.gradientColor = global::System.Drawing.SystemColors.ControlText;
            currentActionLabel.Location = new global::System.Drawing.Point(4, 100);
            currentActionLabel.Margin = new global::System.Windows.Forms.Padding(4, 5, 4, 5);
            currentActionLabel.MinimumSize = new global::System.Drawing.Size(99, 19);
            currentActionLabel.Name = "currentActionLabel";
            currentActionLabel.Size = new global::System.Drawing.Size(99, 19);
            currentActionLabel.TabIndex = 15;
            currentActionLabel.TabStop = false;
            currentActionLabel.text = "File Progress";
            currentActionLabel.textAlignment = global::System.Drawing.ContentAlignment.BottomLeft;
            currentActionLabel.useGradient = false;
            // 
            // shadowLabel2
            // 
            shadowLabel2.antiAlias = false;
            shadowLabel2.autoSize = false;
            shadowLabel2.BackColor = global::System.Drawing.Color.Transparent;
            shadowLabel2.drawShadow = true;
            shadowLabel2.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 11F, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            shadowLabel2.gradientColor = global::System.Drawing.SystemColors.ControlText;
            shadowLabel2.Location = new global::System.Drawing.Point(4, 23);
            shadowLabel2.Margin = new global::System.Windows.Forms.Padding(4, 0, 4, 5);
            shadowLabel2.Name = "shadowLabel2";
            shadowLabel2.Size = new global::System.Drawing.Size(54, 13);
            shadowLabel2.TabIndex = 17;
            shadowLabel2.TabStop = false;
            shadowLabel2.text = "Pending:";
            shadowLabel2.textAlignment = global::System.Drawing.ContentAlignment.TopLeft;
            shadowLabel2.useGradient = false;
            // 
            // shadowLabel3
            // 
            shadowLabel3.Anchor = global::System.Windows.Forms.AnchorStyles.Bottom | global::System.Windows.Forms.AnchorStyles.Left;
            shadowLabel3.antiAlias = false;
            shadowLabel3.autoSize = false;
            shadowLabel3.BackColor = global::System.Drawing.Color.Transparent;
            shadowLabel3.drawShadow = true;
            shadowLabel3.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 11F, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            shadowLabel3.gradientColor = global::System.Drawing.SystemColors.ControlText;
            shadowLabel3.Location = new global::System.Drawing.Point(4, 5);
            shadowLabel3.Margin = new global::System.Windows.Forms.Padding(4, 5, 4, 5);
            shadowLabel3.Name = "shadowLabel3";
            shadowLabel3.Size = new global::System.Drawing.Size(66, 13);
            shadowLabel3.TabIndex = 16;
            shadowLabel3.TabStop = false;
            shadowLabel3.text = "Processed:";
            shadowLabel3.textAlignment = global::System.Drawing.ContentAlignment.TopLeft;
            shadowLabel3.useGradient = false;
            // 
            // fileSizeLabel
            // 
            fileSizeLabel.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right;
            fileSizeLabel.antiAlias = false;
            fileSizeLabel.autoSize = false;
            fileSizeLabel.BackColor = global::System.Drawing.Color.Transparent;
            fileSizeLabel.drawShadow = true;
            fileSizeLabel.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 11F, global::System.Drawing.FontStyle.Regular, global::System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            fileSizeLabel.gradientColor = global::System.Drawing.SystemColors.ControlText;
            fileSizeLabel.Location = new global::System.Drawing.Point(338, 5);
            fileSizeLabel.Margin = new global::System.Windows.Forms.Padding(4, 5, 4, 5);
            fileSizeLabel.Name = "fileSizeLabel";
            fileSizeLabel.Size = new global::System.Drawing.Size(192, 15);
            fileSizeLabel.TabIndex = 18;
            fileSizeLabel.TabStop = false;
            fileSizeLabel.text = "";
            fileSizeLabel.textAlignment = global::System.Drawing.ContentAlignment.TopRight;
            fileSizeLabel.useGradient = false;
            // 
            // fastTableLayoutPanel1
            // 
            fastTableLayoutPanel1.AutoSize = true;
            fastTableLayoutPanel1.AutoSizeMode = global::System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            fastTableLayoutPanel1.ColumnCount = 2;
            fastTableLayoutPanel1.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            fastTableLayoutPanel1.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle());
            fastTableLayoutPanel1.Controls.Add(fastTableLayoutPanel3, 0, 5);
            fastTableLayoutPanel1.Controls.Add(fastTableLayoutPanel2, 0, 2);
            fastTableLayoutPanel1.Controls.Add(titleLabel, 0, 0);
            fastTableLayoutPanel1.Controls.Add(filePercent, 1, 3);
            fastTableLayoutPanel1.Controls.Add(fileProgressBar, 0, 4);
            fastTableLayoutPanel1.Controls.Add(currentActionLabel, 0, 3);
            fastTableLayoutPanel1.Controls.Add(totalPercent, 1, 0);
            fastTableLayoutPanel1.Controls.Add(totalProgressBar, 0, 1);
            fastTableLayoutPanel1.Dock = global::System.Windows.Forms.DockStyle.Fill;
            fastTableLayoutPanel1.DrawLines = false;
            fastTableLayoutPanel1.Location = new global::System.Drawing.Point(10, 10);
            fastTableLayoutPanel1.Margin = new global::System.Windows.Forms.Padding(0);
            fastTableLayoutPanel1.Name = "fastTableLayoutPanel1";
            fastTableLayoutPanel1.RowCount = 6;
            fastTableLayoutPanel1.RowStyles.Add(new global::System.Windows.Forms.RowStyle());
            fastTableLayoutPanel1.RowStyles.Add(new global::System.Windows.Forms.RowStyle());
            fastTableLayoutPanel1.RowStyles.Add(new global::System.Windows.Forms.RowStyle());
            fastTableLayoutPanel1.RowStyles.Add(new global::System.Windows.Forms.RowStyle());
            fastTableLayoutPanel1.RowStyles.Add(new global::System.Windows.Forms.RowStyle());
            fastTableLayoutPanel1.RowStyles.Add(new global::System.Windows.Forms.RowStyle());
            fastTableLayoutPanel1.Size = new global::System.Drawing.Size(534, 174);
            fastTableLayoutPanel1.TabIndex = 19;
            // 
            // fastTableLayoutPanel3
            // 
            fastTableLayoutPanel3.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right;
            fastTableLayoutPanel3.AutoSize = true;
            fastTableLayoutPanel3.AutoSizeMode = global::System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            fastTableLayoutPanel3.ColumnCount = 2;
            fastTableLayoutPanel1.SetColumnSpan(fastTableLayoutPanel3, 2);
            fastTableLayoutPanel3.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            fastTableLayoutPanel3.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Absolute, 200F));
            fastTableLayoutPanel3.Controls.Add(currentFileLabel, 0, 0);
            fastTableLayoutPanel3.Controls.Add(fileSizeLabel, 1, 0);
            fastTableLayoutPanel3.DrawLines = false;
            fastTableLayoutPanel3.Location = new global::System.Drawing.Point(0, 149);
            fastTableLayoutPanel3.Margin = new global::System.Windows.Forms.Padding(0);
            fastTableLayoutPanel3.Name = "fastTableLayoutPanel3";
            fastTableLayoutPanel3.RowCount = 1;
            fastTableLayoutPanel3.RowStyles.Add(new global::System.Windows.Forms.RowStyle());
            fastTableLayoutPanel3.Size = new global::System.Drawing.Size(534, 25);
            fastTableLayoutPanel3.TabIndex = 20;
            // 
            // fastTableLayoutPanel2
            // 
            fastTableLayoutPanel2.AutoSize = true;
            fastTableLayoutPanel2.AutoSizeMode = global::System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            fastTableLayoutPanel2.ColumnCount = 2;
            fastTableLayoutPanel2.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle());
            fastTableLayoutPanel2.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle());
            fastTableLayoutPanel2.Controls.Add(shadowLabel3, 0, 0);
            fastTableLayoutPanel2.Controls.Add(shadowLabel2, 0, 1);
            fastTableLayoutPanel2.Controls.Add(processedLabel, 1, 0);
            fastTableLayoutPanel2.Controls.Add(pendingLabel, 1, 1);
            fastTableLayoutPanel2.DrawLines = false;
            fastTableLayoutPanel2.Location = new global::System.Drawing.Point(0, 54);
            fastTableLayoutPanel2.Margin = new global::System.Windows.Forms.Padding(0);
            fastTableLayoutPanel2.Name = "fastTableLayoutPanel2";
            fastTableLayoutPanel2.RowCount = 2;
            fastTableLayoutPanel2.RowStyles.Add(new global::System.Windows.Forms.RowStyle());
            fastTableLayoutPanel2.RowStyles.Add(new global::System.Windows.Forms.RowStyle());
            fastTableLayoutPanel2.Size = new global::System.Drawing.Size(347, 41);
            fastTableLayoutPanel2.TabIndex = 20;
            // 
            // ProgressPanel
            // 
            AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.None;
            AutoSize = true;
            AutoSizeMode = global::System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            Controls.Add(fastTableLayoutPanel1);
            Font = new global::System.Drawing.Font("Microsoft Sans Serif", 11F, global::System.Drawing.FontStyle.Regular, global::System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            ForeColor = global::System.Drawing.Color.FromArgb(116, 116, 116);
            Name = "ProgressPanel";
            Padding = new global::System.Windows.Forms.Padding(10);
            Size = new global::System.Drawing.Size(554, 194);
            fastTableLayoutPanel1.ResumeLayout(false);
            fastTableLayoutPanel1.PerformLayout();
            fastTableLayoutPanel3.ResumeLayout(false);
            fastTableLayoutPanel2.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();

        }
	}
}
