/*
 * Windows form that identifies the attached printer when it opens and, on a button click, streams
 * that model's firmware file to it on a background worker. The constructor finds the device and
 * loads the name-to-file table before the button can be used. The worker looks up the file, writes
 * it in 4096-byte chunks and reports progress, and the completion handler shows I/O errors and
 * re-enables the button. Lookup failures come back as result codes and are shown from the worker
 * thread through Invoke.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;

using System.Windows.Forms;

namespace LFPUpdate
{
	public class LFPUpgForm : Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.StatusStrip statusStrip1;
		private System.Windows.Forms.ToolStripProgressBar toolStripProgressBar;
		private System.Windows.Forms.Label lblName;
		private System.Windows.Forms.Button btnUpgrade;
		private System.ComponentModel.BackgroundWorker backgroundWorker;
		private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel;
		private System.Windows.Forms.TextBox txtBoxErr;

		private USBDevice stylus;
		private Table table;
		private string errStatus = "";
		string errCommunication = "Communication error, retry or\r\nQuit the application\r\nPower off/on the printer and retry";
		string errIO = "Printing I/O error\r\n";
		string errFile = "Test file not found\r\n";
		string errPrnName = "Name not found in TConfig.txt\r\n";

		protected override void Dispose(bool disposing)
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.toolStripProgressBar = new System.Windows.Forms.ToolStripProgressBar();
			this.toolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.lblName = new System.Windows.Forms.Label();
			this.btnUpgrade = new System.Windows.Forms.Button();
			this.backgroundWorker = new System.ComponentModel.BackgroundWorker();
			this.txtBoxErr = new System.Windows.Forms.TextBox();
			this.statusStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// statusStrip1
			// 
			this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripProgressBar,
			this.toolStripStatusLabel});
			this.statusStrip1.Location = new System.Drawing.Point(0, 143);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new System.Drawing.Size(380, 22);
			this.statusStrip1.TabIndex = 0;
			this.statusStrip1.Text = "statusStrip1";
			// 
			// toolStripProgressBar
			// 
			this.toolStripProgressBar.Name = "toolStripProgressBar";
			this.toolStripProgressBar.Size = new System.Drawing.Size(200, 16);
			// 
			// toolStripStatusLabel
			// 
			this.toolStripStatusLabel.Name = "toolStripStatusLabel";
			this.toolStripStatusLabel.Size = new System.Drawing.Size(38, 17);
			this.toolStripStatusLabel.Text = "Ready";
			// 
			// lblName
			// 
			this.lblName.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.lblName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblName.Location = new System.Drawing.Point(12, 23);
			this.lblName.Name = "lblName";
			this.lblName.Size = new System.Drawing.Size(259, 32);
			this.lblName.TabIndex = 1;
			this.lblName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// btnUpgrade
			// 
			this.btnUpgrade.Location = new System.Drawing.Point(293, 12);
			this.btnUpgrade.Name = "btnUpgrade";
			this.btnUpgrade.Size = new System.Drawing.Size(75, 52);
			this.btnUpgrade.TabIndex = 2;
			this.btnUpgrade.Text = "Upgrade Firmware";
			this.btnUpgrade.UseVisualStyleBackColor = true;
			this.btnUpgrade.Click += new System.EventHandler(this.btnUpgrade_Click);
			// 
			// backgroundWorker
			// 
			this.backgroundWorker.WorkerReportsProgress = true;
			this.backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_DoWork);
			this.backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);
			this.backgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker_ProgressChanged);
			// 
			// txtBoxErr
			// 
			this.txtBoxErr.AcceptsReturn = true;
			this.txtBoxErr.Enabled = false;
			this.txtBoxErr.Location = new System.Drawing.Point(13, 89);
			this.txtBoxErr.Multiline = true;
			this.txtBoxErr.Name = "txtBoxErr";
			this.txtBoxErr.Size = new System.Drawing.Size(355, 46);
			this.txtBoxErr.TabIndex = 3;
			// 
			// LFPUpgForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(380, 165);
			this.Controls.Add(this.txtBoxErr);
			this.Controls.Add(this.btnUpgrade);
			this.Controls.Add(this.lblName);
			this.Controls.Add(this.statusStrip1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "LFPUpgForm";
			this.Text = "LFP Firmware Update 1.0";
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		public LFPUpgForm() {
			InitializeComponent();

			stylus = new USBDevice();
			
			table = new Table();
			table.InitTable();

			GetStylusModel();
		}

		public void GetStylusModel()
		{
			// Searches only when no port handle is held yet; NAME stays null unless the device
			// reports the expected manufacturer, which selects the fallback text.
			if(stylus.PORTHANDLE == IntPtr.Zero)
			{
				stylus.USBSearch();
			}
			
			if(stylus.NAME != null)
			{
				this.lblName.Text = stylus.NAME;
			}
			else
			{
				this.lblName.Text = "No EPSON printer found";
			}
			
		}

		private void btnUpgrade_Click(object sender, System.EventArgs e) {
			// Stays disabled until RunWorkerCompleted, since RunWorkerAsync throws while the
			// worker is still busy.
			this.btnUpgrade.Enabled = false;
			this.toolStripProgressBar.Enabled = true;
			this.backgroundWorker.RunWorkerAsync();
		}

		/// <summary>
		/// Returns 0 after the whole file is sent, 1 when no name was found or the name has no
		/// table entry, and 2 when the mapped file does not exist; a failed write throws
		/// IOException out of the method instead.
		/// </summary>
		public int UpgradeFirmwareFile(BackgroundWorker worker,DoWorkEventArgs e)
		{
			string fileFW = "";
			if (stylus.NAME != null && table.TTABLE.Contains(stylus.NAME))
			{
				// The table value is the section name from the config file, used directly as a
				// path, so a relative name resolves against the working directory.
				fileFW = table.TTABLE[stylus.NAME].ToString();

				if (System.IO.File.Exists(fileFW))
				{
					int iRead = 0;
					const int BUFFER_SIZE = 4096;
					
					byte[] buffer = new Byte [BUFFER_SIZE];
					long total = 0;
					System.IO.FileStream fs = new System.IO.FileStream(fileFW, System.IO.FileMode.Open, System.IO.FileAccess.Read);
					System.IO.BinaryReader br = new System.IO.BinaryReader(fs);

					backgroundWorker.ReportProgress(0, "Upgrading...");
					try
					{
						// Read data from the file until end of file.
						do
						{
							iRead = br.Read(buffer, 0, BUFFER_SIZE);
							stylus.Write(buffer, iRead);
							// Stream data to the printer

							total += iRead; // Update progress

							// The product is taken in long before dividing so the percentage is not
							// floored to 0. For a 10000-byte file, after 4096 bytes this gives
							// 100*4096/10000 = 40. An empty file gives 0.
							backgroundWorker.ReportProgress((int)(100*total/Math.Max(fs.Length, 1)), "Upgrading...");
						}while (iRead > 0);
						// If end of file was reached, no more writing is required.
					
						backgroundWorker.ReportProgress(0, "Ready");
					}
					finally
					{
						// Closing the reader also closes the file stream, even when Write throws.
						br.Close();	// Close file.
					}
				}
				else

					return 2;
			}
			else
				return 1;

			return 0;

		}

		private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			// Get the BackgroundWorker that raised this event.
			BackgroundWorker worker = sender as BackgroundWorker;
			// Assign the result of the computation
			// to the Result property of the DoWorkEventArgs
			// object. This is will be available to the
			// RunWorkerCompleted eventhandler.
			e.Result = UpgradeFirmwareFile(worker,e);

			// This handler runs on the worker thread, so the text box is changed through Invoke;
			// an exception from the upgrade skips these checks.
			if ((int)e.Result == 2)
				this.Invoke((MethodInvoker)delegate { txtBoxErr.Text = errFile; });

			if ((int)e.Result == 1)
				this.Invoke((MethodInvoker)delegate { txtBoxErr.Text = stylus.NAME + " " + errPrnName; });
		}

		private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// The progress percentage is a property  of e.
			this.toolStripProgressBar.Value  = e.ProgressPercentage;
			this.toolStripStatusLabel.Text = e.UserState as string;
		}

		private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Error is System.IO.IOException)
			{
				// An IOException thrown by Write arrives here as e.Error; otherwise the error box
				// keeps whatever text it already had.
				txtBoxErr.Text = errIO;
			}
			
			this.toolStripProgressBar.Enabled = false;
			this.btnUpgrade.Enabled = true;
		}
	}
}
