namespace GaldeBex
{
    using System.Windows.Forms;

    partial class SyncConfig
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SyncConfig));
            this.btnStart = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.gbCalendar = new System.Windows.Forms.GroupBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.label5 = new System.Windows.Forms.Label();
            this.rbAllAppointment = new System.Windows.Forms.RadioButton();
            this.rbMyAppointment = new System.Windows.Forms.RadioButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this.rbCalendarNoSync = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.rbBrimeviaMyAppointment = new System.Windows.Forms.RadioButton();
            this.gbContact = new System.Windows.Forms.GroupBox();
            this.panel4 = new System.Windows.Forms.Panel();
            this.rbContactNoSync = new System.Windows.Forms.RadioButton();
            this.label8 = new System.Windows.Forms.Label();
            this.rbBrimeviaMyContact = new System.Windows.Forms.RadioButton();
            this.rbBrimeviaAllContact = new System.Windows.Forms.RadioButton();
            this.panel3 = new System.Windows.Forms.Panel();
            this.label6 = new System.Windows.Forms.Label();
            this.rbAllContact = new System.Windows.Forms.RadioButton();
            this.rbMyContact = new System.Windows.Forms.RadioButton();
            this.label3 = new System.Windows.Forms.Label();
            this.lblMsg = new System.Windows.Forms.Label();
            this.timerSyncStatus = new System.Windows.Forms.Timer(this.components);
            this.gbCalendar.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel1.SuspendLayout();
            this.gbContact.SuspendLayout();
            this.panel4.SuspendLayout();
            this.panel3.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnStart
            // 
            this.btnStart.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnStart.Location = new System.Drawing.Point(125, 436);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(75, 23);
            this.btnStart.TabIndex = 0;
            this.btnStart.Text = "Start";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancel.Location = new System.Drawing.Point(402, 436);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // gbCalendar
            // 
            this.gbCalendar.Controls.Add(this.panel2);
            this.gbCalendar.Controls.Add(this.panel1);
            this.gbCalendar.Location = new System.Drawing.Point(12, 32);
            this.gbCalendar.Name = "gbCalendar";
            this.gbCalendar.Size = new System.Drawing.Size(596, 175);
            this.gbCalendar.TabIndex = 2;
            this.gbCalendar.TabStop = false;
            this.gbCalendar.Text = "Calendar";
            // 
            // panel2
            // 
            this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel2.Controls.Add(this.label5);
            this.panel2.Controls.Add(this.rbAllAppointment);
            this.panel2.Controls.Add(this.rbMyAppointment);
            this.panel2.Location = new System.Drawing.Point(6, 14);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(584, 75);
            this.panel2.TabIndex = 3;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label5.Location = new System.Drawing.Point(10, 33);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(137, 13);
            this.label5.TabIndex = 4;
            this.label5.Text = "Outlook => MilaNix";
            // 
            // rbAllAppointment
            // 
            this.rbAllAppointment.AutoSize = true;
            this.rbAllAppointment.Location = new System.Drawing.Point(157, 5);
            this.rbAllAppointment.Name = "rbAllAppointment";
            this.rbAllAppointment.Size = new System.Drawing.Size(340, 30);
            this.rbAllAppointment.TabIndex = 0;
            this.rbAllAppointment.Text = "Copy my appointments starting from the last 30 days to MilaNix \r\nTotal ";
            this.rbAllAppointment.UseVisualStyleBackColor = true;
            // 
            // rbMyAppointment
            // 
            this.rbMyAppointment.AutoSize = true;
            this.rbMyAppointment.Checked = true;
            this.rbMyAppointment.Location = new System.Drawing.Point(157, 36);
            this.rbMyAppointment.Name = "rbMyAppointment";
            this.rbMyAppointment.Size = new System.Drawing.Size(360, 30);
            this.rbMyAppointment.TabIndex = 1;
            this.rbMyAppointment.TabStop = true;
            this.rbMyAppointment.Text = "I will select my appointments and copy them \r\nRecommended.  You should link appo" +
    "intments to matter first, then copy";
            this.rbMyAppointment.UseVisualStyleBackColor = true;
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel1.Controls.Add(this.rbCalendarNoSync);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.rbBrimeviaMyAppointment);
            this.panel1.Location = new System.Drawing.Point(6, 95);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(583, 64);
            this.panel1.TabIndex = 2;
            // 
            // rbCalendarNoSync
            // 
            this.rbCalendarNoSync.AutoSize = true;
            this.rbCalendarNoSync.Location = new System.Drawing.Point(159, 41);
            this.rbCalendarNoSync.Name = "rbCalendarNoSync";
            this.rbCalendarNoSync.Size = new System.Drawing.Size(66, 17);
            this.rbCalendarNoSync.TabIndex = 8;
            this.rbCalendarNoSync.Text = "No Sync";
            this.rbCalendarNoSync.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(10, 26);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(137, 13);
            this.label1.TabIndex = 7;
            this.label1.Text = "MilaNix => Outlook";
            // 
            // rbBrimeviaMyAppointment
            // 
            this.rbBrimeviaMyAppointment.AutoSize = true;
            this.rbBrimeviaMyAppointment.Checked = true;
            this.rbBrimeviaMyAppointment.Location = new System.Drawing.Point(159, 9);
            this.rbBrimeviaMyAppointment.Name = "rbBrimeviaMyAppointment";
            this.rbBrimeviaMyAppointment.Size = new System.Drawing.Size(240, 30);
            this.rbBrimeviaMyAppointment.TabIndex = 2;
            this.rbBrimeviaMyAppointment.TabStop = true;
            this.rbBrimeviaMyAppointment.Text = "My Appointment only;  Duplicates are skipped\r\nTotal ";
            this.rbBrimeviaMyAppointment.UseVisualStyleBackColor = true;
            // 
            // gbContact
            // 
            this.gbContact.Controls.Add(this.panel4);
            this.gbContact.Controls.Add(this.panel3);
            this.gbContact.Location = new System.Drawing.Point(12, 213);
            this.gbContact.Name = "gbContact";
            this.gbContact.Size = new System.Drawing.Size(596, 204);
            this.gbContact.TabIndex = 3;
            this.gbContact.TabStop = false;
            this.gbContact.Text = "Contact";
            // 
            // panel4
            // 
            this.panel4.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel4.Controls.Add(this.rbContactNoSync);
            this.panel4.Controls.Add(this.label8);
            this.panel4.Controls.Add(this.rbBrimeviaMyContact);
            this.panel4.Controls.Add(this.rbBrimeviaAllContact);
            this.panel4.Location = new System.Drawing.Point(7, 105);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(583, 93);
            this.panel4.TabIndex = 6;
            // 
            // rbContactNoSync
            // 
            this.rbContactNoSync.AutoSize = true;
            this.rbContactNoSync.Location = new System.Drawing.Point(158, 66);
            this.rbContactNoSync.Name = "rbContactNoSync";
            this.rbContactNoSync.Size = new System.Drawing.Size(66, 17);
            this.rbContactNoSync.TabIndex = 9;
            this.rbContactNoSync.Text = "No Sync";
            this.rbContactNoSync.UseVisualStyleBackColor = true;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label8.Location = new System.Drawing.Point(6, 38);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(137, 13);
            this.label8.TabIndex = 6;
            this.label8.Text = "MilaNix => Outlook";
            // 
            // rbBrimeviaMyContact
            // 
            this.rbBrimeviaMyContact.AutoSize = true;
            this.rbBrimeviaMyContact.Checked = true;
            this.rbBrimeviaMyContact.Location = new System.Drawing.Point(158, 1);
            this.rbBrimeviaMyContact.Name = "rbBrimeviaMyContact";
            this.rbBrimeviaMyContact.Size = new System.Drawing.Size(244, 30);
            this.rbBrimeviaMyContact.TabIndex = 3;
            this.rbBrimeviaMyContact.TabStop = true;
            this.rbBrimeviaMyContact.Text = "Copy MY contacts from MilaNix to Outlook\r\nTotal ";
            this.rbBrimeviaMyContact.UseVisualStyleBackColor = true;
            // 
            // rbBrimeviaAllContact
            // 
            this.rbBrimeviaAllContact.AutoSize = true;
            this.rbBrimeviaAllContact.Location = new System.Drawing.Point(158, 33);
            this.rbBrimeviaAllContact.Name = "rbBrimeviaAllContact";
            this.rbBrimeviaAllContact.Size = new System.Drawing.Size(291, 30);
            this.rbBrimeviaAllContact.TabIndex = 4;
            this.rbBrimeviaAllContact.Text = "Copy ALL PUBLIC  contacts from MilaNix to Outlook\r\nTotal ";
            this.rbBrimeviaAllContact.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.rbBrimeviaAllContact.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.rbBrimeviaAllContact.UseVisualStyleBackColor = true;
            // 
            // panel3
            // 
            this.panel3.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel3.Controls.Add(this.label6);
            this.panel3.Controls.Add(this.rbAllContact);
            this.panel3.Controls.Add(this.rbMyContact);
            this.panel3.Location = new System.Drawing.Point(6, 17);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(584, 82);
            this.panel3.TabIndex = 5;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new System.Drawing.Point(4, 33);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(137, 13);
            this.label6.TabIndex = 5;
            this.label6.Text = "Outlook => MilaNix";
            // 
            // rbAllContact
            // 
            this.rbAllContact.AutoSize = true;
            this.rbAllContact.Location = new System.Drawing.Point(159, 3);
            this.rbAllContact.Name = "rbAllContact";
            this.rbAllContact.Size = new System.Drawing.Size(191, 30);
            this.rbAllContact.TabIndex = 1;
            this.rbAllContact.Text = "Copy all my contacts to MilaNix\r\nTotal ";
            this.rbAllContact.UseVisualStyleBackColor = true;
            // 
            // rbMyContact
            // 
            this.rbMyContact.AutoSize = true;
            this.rbMyContact.CausesValidation = false;
            this.rbMyContact.Checked = true;
            this.rbMyContact.Location = new System.Drawing.Point(157, 35);
            this.rbMyContact.Name = "rbMyContact";
            this.rbMyContact.Size = new System.Drawing.Size(371, 30);
            this.rbMyContact.TabIndex = 2;
            this.rbMyContact.TabStop = true;
            this.rbMyContact.Text = "I will select my contacts and copy them to MilaNix\r\nRecommended.  You may want" +
    " to exclude private and duplicate contacts";
            this.rbMyContact.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(102, 12);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(290, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Synchronization between Outlook and MilaNix";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblMsg
            // 
            this.lblMsg.AutoSize = true;
            this.lblMsg.Location = new System.Drawing.Point(147, 420);
            this.lblMsg.Name = "lblMsg";
            this.lblMsg.Size = new System.Drawing.Size(325, 13);
            this.lblMsg.TabIndex = 5;
            this.lblMsg.Text = "Synchronization may take a few minutes.  Please don\'t exit Outlook.";
            this.lblMsg.Visible = false;
            // 
            // timerSyncStatus
            // 
            this.timerSyncStatus.Interval = 1000;
            this.timerSyncStatus.Tick += new System.EventHandler(this.CheckInitSyncStatus);
            // 
            // SyncConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(620, 471);
            this.Controls.Add(this.lblMsg);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.gbContact);
            this.Controls.Add(this.gbCalendar);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnStart);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SyncConfig";
            this.Text = "Initial Synchronization Configuration";
            this.gbCalendar.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.gbContact.ResumeLayout(false);
            this.panel4.ResumeLayout(false);
            this.panel4.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.GroupBox gbCalendar;
        private System.Windows.Forms.GroupBox gbContact;
        private System.Windows.Forms.RadioButton rbMyAppointment;
        private System.Windows.Forms.RadioButton rbAllAppointment;
        private System.Windows.Forms.RadioButton rbMyContact;
        private System.Windows.Forms.RadioButton rbAllContact;
        private System.Windows.Forms.RadioButton rbBrimeviaAllContact;
        private System.Windows.Forms.RadioButton rbBrimeviaMyContact;
        private Panel panel1;
        private Panel panel2;
        private Panel panel4;
        private Panel panel3;
        private RadioButton rbBrimeviaMyAppointment;
        private Label label3;
        private Label label5;
        private Label label8;
        private Label label6;
        private Label lblMsg;
        private Label label1;
        private RadioButton rbCalendarNoSync;
        private RadioButton rbContactNoSync;
        private Timer timerSyncStatus;
    }
}
