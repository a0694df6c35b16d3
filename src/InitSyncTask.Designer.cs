namespace GaldeBex
{
    partial class InitSyncTask
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InitSyncTask));
            this.pbDownloadStatus = new System.Windows.Forms.ProgressBar();
            this.syncWorker = new System.ComponentModel.BackgroundWorker();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblProgress = new System.Windows.Forms.Label();
            this.lblContact = new System.Windows.Forms.Label();
            this.lblAppt = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // pbDownloadStatus
            // 
            this.pbDownloadStatus.Location = new System.Drawing.Point(66, 55);
            this.pbDownloadStatus.Name = "pbDownloadStatus";
            this.pbDownloadStatus.Size = new System.Drawing.Size(184, 25);
            this.pbDownloadStatus.Step = 1;
            this.pbDownloadStatus.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.pbDownloadStatus.TabIndex = 0;
            // 
            // syncWorker
            // 
            this.syncWorker.WorkerReportsProgress = true;
            this.syncWorker.WorkerSupportsCancellation = true;
            this.syncWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.SyncWorker_SyncData);
            this.syncWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.SyncWorker_SyncCompleted);
            this.syncWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.SyncWorker_ProgressChanged);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(98, 90);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lblProgress
            // 
            this.lblProgress.AutoSize = true;
            this.lblProgress.Location = new System.Drawing.Point(12, 58);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(48, 13);
            this.lblProgress.TabIndex = 2;
            this.lblProgress.Text = "Progress";
            // 
            // lblContact
            // 
            this.lblContact.AutoEllipsis = true;
            this.lblContact.AutoSize = true;
            this.lblContact.Location = new System.Drawing.Point(8, 9);
            this.lblContact.Name = "lblContact";
            this.lblContact.Size = new System.Drawing.Size(202, 13);
            this.lblContact.TabIndex = 3;
            this.lblContact.Text = "Total contacts needs to be synchronized:";
            // 
            // lblAppt
            // 
            this.lblAppt.AutoEllipsis = true;
            this.lblAppt.AutoSize = true;
            this.lblAppt.Location = new System.Drawing.Point(9, 29);
            this.lblAppt.Name = "lblAppt";
            this.lblAppt.Size = new System.Drawing.Size(221, 13);
            this.lblAppt.TabIndex = 4;
            this.lblAppt.Text = "Total appoinments needs to be synchronized:";
            // 
            // InitSyncTask
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(286, 121);
            this.Controls.Add(this.lblAppt);
            this.Controls.Add(this.lblContact);
            this.Controls.Add(this.lblProgress);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.pbDownloadStatus);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "InitSyncTask";
            this.Text = "Synchronization Progress ...";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ProgressBar pbDownloadStatus;
        private System.ComponentModel.BackgroundWorker syncWorker = new System.ComponentModel.BackgroundWorker();
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label lblProgress;
        private System.Windows.Forms.Label lblContact;
        private System.Windows.Forms.Label lblAppt;
    }
}
