/*
 * Opens a dialog titled with the matter label and fills a two-column list with one matter's
 * fields. The constructor sends the query for the given matter GUID, and the reply callback adds
 * one row per field, sorted by field name.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace GaldeBex
{
    /// <summary>
    /// Shows the fields of one matter as the server returns them.
    /// </summary>
    public partial class MatterDetail : Form
    {
        public MatterDetail(string matterGuid, string matterLabel)
        {
            InitializeComponent();
            this.Text = matterLabel;

            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.MatterForm";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetMatterDetailResp);
            // The reply fills lvDetail through processGetMatterDetailResp; on an error reply the
            // server's message is shown and the list stays empty.
            databus.SendQuery(databus.ServiceName, "R", "where=esq.matter.guid=" + matterGuid, " ", databus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
        }

        private void processGetMatterDetailResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
            Hashtable matter = databus.HdxRecordSet[0];
            // Keys are sorted as full strings before the prefix is removed, so the rows appear in
            // order of the full field name.
            ArrayList fields = new ArrayList(matter.Keys);
            fields.Sort();
            foreach (string field in fields)
            {
                // Fields are listed without their "esq.matter." prefix.
                lvDetail.Items.Add(new ListViewItem(new string[] { field.Replace("esq.matter.", ""), (string)matter[field] }));
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
