namespace GaldeBex
{
    partial class EsqCalendarRibbon : Microsoft.Office.Tools.Ribbon.RibbonBase
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public EsqCalendarRibbon()
            : base(Globals.Factory.GetRibbonFactory())
        {
            InitializeComponent();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EsqCalendarRibbon));
            this.tab1 = this.Factory.CreateRibbonTab();
            this.esq = this.Factory.CreateRibbonGroup();
            this.cmbMatter = this.Factory.CreateRibbonComboBox();
            this.cbType = this.Factory.CreateRibbonDropDown();
            this.chkBillable = this.Factory.CreateRibbonCheckBox();
            this.btnLink = this.Factory.CreateRibbonButton();
            this.btnInfo = this.Factory.CreateRibbonButton();
            this.tab1.SuspendLayout();
            this.esq.SuspendLayout();
            this.SuspendLayout();
            // 
            // tab1
            // 
            this.tab1.ControlId.ControlIdType = Microsoft.Office.Tools.Ribbon.RibbonControlIdType.Office;
            this.tab1.ControlId.OfficeId = "TabAppointment";
            this.tab1.Groups.Add(this.esq);
            this.tab1.Label = "TabAppointment";
            this.tab1.Name = "tab1";
            // 
            // esq
            // 
            this.esq.Items.Add(this.cmbMatter);
            this.esq.Items.Add(this.cbType);
            this.esq.Items.Add(this.chkBillable);
            this.esq.Items.Add(this.btnLink);
            this.esq.Items.Add(this.btnInfo);
            this.esq.Label = "MilaNix";
            this.esq.Name = "esq";
            this.esq.Position = this.Factory.RibbonPosition.AfterOfficeId("GroupShow");
            // 
            // cmbMatter
            // 
            this.cmbMatter.Label = "Matter:";
            this.cmbMatter.Name = "cmbMatter";
            this.cmbMatter.ScreenTip = "Type matter reference and hit Enter key to search";
            this.cmbMatter.Text = null;
            this.cmbMatter.TextChanged += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.cmbMatter_TextChanged);

            this.cbType.Label = "Type";
            this.cbType.Name = "cbType";
            this.cbType.SelectionChanged += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.cbType_SelectionChanged);
            // 
            // chkBillable
            // 
            this.chkBillable.Label = "Billable";
            this.chkBillable.Name = "chkBillable";
            this.chkBillable.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.chkBillable_Click);
            // 
            // btnLink
            // 
            this.btnLink.Image = global::GaldeBex.Properties.Resources.link_delete;
            this.btnLink.Label = "Link";
            this.btnLink.Name = "btnLink";
            this.btnLink.ShowImage = true;
            this.btnLink.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.btnLink_Click);
            // 
            // btnInfo
            // 
            this.btnInfo.Image = ((System.Drawing.Image)(resources.GetObject("btnInfo.Image")));
            this.btnInfo.Label = "Info";
            this.btnInfo.Name = "btnInfo";
            this.btnInfo.ShowImage = true;
            this.btnInfo.ShowLabel = false;
            this.btnInfo.SuperTip = "click for matter details";
            this.btnInfo.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.btnInfo_Click);
            // 
            // EsqCalendarRibbon
            // 
            this.Name = "EsqCalendarRibbon";
            this.RibbonType = "Microsoft.Outlook.Appointment";
            this.Tabs.Add(this.tab1);
            this.Load += new Microsoft.Office.Tools.Ribbon.RibbonUIEventHandler(this.EsqCalendarRibbon_Load);
            this.tab1.ResumeLayout(false);
            this.tab1.PerformLayout();
            this.esq.ResumeLayout(false);
            this.esq.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        internal Microsoft.Office.Tools.Ribbon.RibbonTab tab1;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup esq;
        internal Microsoft.Office.Tools.Ribbon.RibbonComboBox cmbMatter;
        internal Microsoft.Office.Tools.Ribbon.RibbonCheckBox chkBillable;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton btnLink;
        internal Microsoft.Office.Tools.Ribbon.RibbonDropDown cbType;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton btnInfo;
    }

    partial class ThisRibbonCollection
    {
        internal EsqCalendarRibbon EsqCalendarRibbon
        {
            get { return this.GetRibbon<EsqCalendarRibbon>(); }
        }
    }
}
