/*
 * Holds the counters and current-file details of a backup as a remoted object, so another process
 * can read progress while the backup updates it. Six running totals sit in private fields that are
 * changed by increment methods using Interlocked.Add, so concurrent increments are not lost.
 * currentFileBytesComplete can also be set directly. The remaining details are plain properties.
 * The percent properties return fractions computed from these totals, and resetToDefaults puts
 * every value back to zero or empty.
 */
using System;
using System.Threading;
using CyteRix.InterApp.Remoting.RemotedObjects;

namespace RalraRex.InterApp.Remoting.RemotedObjects
{
	[Serializable]
	public class RemoteBackupProgress : RemoteObject, IBackupProgress
	{
		private long _bytesStored;

		private long _totalFiles;

		private long _filesComplete;

		private long _bytesTotal;

		private long _currentFileBytesComplete;

		private long _bytesUploaded;

		public bool queueingComplete { get; set; }

		public bool queueAnalysisComplete { get; set; }

		public string currentFilePath { get; set; }

		public string currentFileName { get; set; }

		public long currentFileSize { get; set; }

		public string miscAction { get; set; }

		public long bytesPerSecond { get; set; }

		public long queueFilesAnalysed { get; set; }

		public long bytesStored
		{
			get
			{
				return this._bytesStored;
			}
		}

		public long totalFiles
		{
			get
			{
				return this._totalFiles;
			}
		}

		public long filesComplete
		{
			get
			{
				return this._filesComplete;
			}
		}

		public long bytesTotal
		{
			get
			{
				return this._bytesTotal;
			}
		}

		public long currentFileBytesComplete
		{
			get
			{
				return this._currentFileBytesComplete;
			}
			set
			{
				this._currentFileBytesComplete = value;
			}
		}

		public long bytesUploaded
		{
			get
			{
				return this._bytesUploaded;
			}
		}

		public void incrementBytesStored(long increment)
		{
			Interlocked.Add(ref this._bytesStored, increment);
		}

		public void incrementTotalFiles(long increment)
		{
			Interlocked.Add(ref this._totalFiles, increment);
		}

		public void incrementFilesComplete(long increment)
		{
			Interlocked.Add(ref this._filesComplete, increment);
		}

		public void incrementBytesTotal(long increment)
		{
			Interlocked.Add(ref this._bytesTotal, increment);
		}

		public void incrementCurrentFileBytesComplete(long increment)
		{
			Interlocked.Add(ref this._currentFileBytesComplete, increment);
		}

		public void incrementBytesUploaded(long increment)
		{
			Interlocked.Add(ref this._bytesUploaded, increment);
		}

		public float analysedPercent
		{
			get
			{
				if (this.totalFiles != 0L)
				{
					// Returns a fraction, not a percent: 250 analysed of 1,000 files gives 0.25.
					// The zero check returns 0 before any files are counted.
					return (float)this.queueFilesAnalysed / this.totalFiles;
				}
				return 0f;
			}
		}

		public long realTimeBytesUploaded
		{
			get
			{
				// Adds the bytes of the file in progress to the finished uploads. For example,
				// 5,000 uploaded plus 1,200 of the current file gives 6,200.
				return this.bytesUploaded + this.currentFileBytesComplete;
			}
		}

		public long realTimeTotalBytesPending
		{
			get
			{
				// Clamped at zero: 1,100 stored against a total of 1,000 reports 0, not -100.
				long pending = this.bytesTotal - this.bytesStored;
				if (pending < 0L)
				{
					return 0L;
				}
				else
				{
					return pending;
				}
			}
		}

		public float filePercent
		{
			get
			{
				// Only the bytes-complete check guards this division. With a currentFileSize of 0,
				// float division returns Infinity instead of throwing.
				if (this.currentFileBytesComplete <= 0L)
				{
					return 0f;
				}
				return (float)this.currentFileBytesComplete / this.currentFileSize;
			}
		}

		public float totalPercent
		{
			get
			{
				long stored = this.bytesStored;
				// Returns 0 while nothing is stored; otherwise, for example, 400 of 1,000 bytes
				// gives 0.4.
				if (stored <= 0L)
				{
					return 0f;
				}
				else
				{
					return (float)stored / this.bytesTotal;
				}
			}
		}

		public float totalUploadPercent
		{
			get
			{
				long uploaded = this.bytesUploaded;
				if (uploaded <= 0L)
				{
					return 0f;
				}
				else
				{
					return (float)uploaded / this.bytesTotal;
				}
			}
		}

		public RemoteBackupProgress()
		{
		}

		public void resetToDefaults()
		{
			this.queueingComplete = false;
			this.queueAnalysisComplete = false;
			this.currentFilePath = "";
			this.currentFileName = "";
			this.currentFileSize = 0L;
			this._bytesStored = 0L;
			this.bytesPerSecond = 0L;
			this._bytesTotal = 0L;
			this._currentFileBytesComplete = 0L;
			// miscAction is reset to a label, unlike the path and name, which are reset to empty.
			this.miscAction = "File Upload:";
			this._totalFiles = 0L;
			this._filesComplete = 0L;
			this._bytesUploaded = 0L;
		}
	}
}
