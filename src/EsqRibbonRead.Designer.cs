namespace GaldeBex
{
    partial class EsqRibbonRead : Microsoft.Office.Tools.Ribbon.RibbonBase
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public EsqRibbonRead()
            : base(Globals.Factory.GetRibbonFactory())
        {
            InitializeComponent();
            this.Close += new System.EventHandler(EsqRibbonRead_Close);
        }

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

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EsqRibbonRead));
            this.tab1 = this.Factory.CreateRibbonTab();
            this.group1 = this.Factory.CreateRibbonGroup();
            this.cmbMatter = this.Factory.CreateRibbonComboBox();
            this.lblTime = this.Factory.CreateRibbonLabel();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.btnLink = this.Factory.CreateRibbonButton();
            this.btnInfo = this.Factory.CreateRibbonButton();
            this.tab1.SuspendLayout();
            this.group1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tab1
            // 
            this.tab1.ControlId.ControlIdType = Microsoft.Office.Tools.Ribbon.RibbonControlIdType.Office;
            this.tab1.ControlId.OfficeId = "TabReadMessage";
            this.tab1.Groups.Add(this.group1);
            this.tab1.Label = "TabReadMessage";
            this.tab1.Name = "tab1";
            // 
            // group1
            // 
            this.group1.Items.Add(this.cmbMatter);
            this.group1.Items.Add(this.btnLink);
            this.group1.Items.Add(this.lblTime);
            this.group1.Items.Add(this.btnInfo);
            this.group1.Label = "MilaNix";
            this.group1.Name = "group1";
            // 
            // cmbMatter
            // 
            this.cmbMatter.Label = "Matter:";
            this.cmbMatter.Name = "cmbMatter";
            this.cmbMatter.ScreenTip = "Type matter reference and hit Enter key to search";
            this.cmbMatter.SuperTip = "Type matter reference and hit Enter key to search";
            this.cmbMatter.Text = null;
            this.cmbMatter.TextChanged += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.cmbMatter_TextChanged);
            // 
            // lblTime
            // 
            this.lblTime.Label = "Time";
            this.lblTime.Name = "lblTime";
            this.lblTime.Visible = false;
            // 
            // btnLink
            // 
            this.btnLink.Image = ((System.Drawing.Image)(resources.GetObject("btnLink.Image")));
            this.btnLink.Label = "Link";
            this.btnLink.Name = "btnLink";
            this.btnLink.ShowImage = true;
            this.btnLink.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.btnLink_Click);
            // 
            // btnInfo
            // 
            this.btnInfo.Image = ((System.Drawing.Image)(resources.GetObject("btnInfo.Image")));
            this.btnInfo.Label = "info";
            this.btnInfo.Name = "btnInfo";
            this.btnInfo.ShowImage = true;
            this.btnInfo.SuperTip = "click for matter details";
            this.btnInfo.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.btnInfo_Click);
            // 
            // EsqRibbonRead
            // 
            this.Name = "EsqRibbonRead";
            this.RibbonType = "Microsoft.Outlook.Mail.Read";
            this.Tabs.Add(this.tab1);
            this.Load += new Microsoft.Office.Tools.Ribbon.RibbonUIEventHandler(this.EsqRibbon_Load);
            this.tab1.ResumeLayout(false);
            this.tab1.PerformLayout();
            this.group1.ResumeLayout(false);
            this.group1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        public Microsoft.Office.Tools.Ribbon.RibbonGroup group1;
        internal Microsoft.Office.Tools.Ribbon.RibbonTab tab1;
        internal Microsoft.Office.Tools.Ribbon.RibbonComboBox cmbMatter;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton btnLink;
        private System.Windows.Forms.Timer timer1;
        internal Microsoft.Office.Tools.Ribbon.RibbonLabel lblTime;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton btnInfo;
    }
}
