/*
 * Starts the add-in with appointment downloads on, declines the initial-sync prompt, and checks
 * the setup flag, the loaded staff id, the toolbar and the prompt text.
 */
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GaldeBex.Tests
{
    public class StartupTests
    {
        [Fact]
        public void Startup_FindsTheStaffBuildsTheToolbarAndAsksForTheInitialSync()
        {
            using (AddInSession s = new AddInSession(false, "DownloadAppointment", "true"))
            {
                // The answer is queued before Start because the prompt is raised during Start.
                s.Answer(DialogResult.No);
                s.Start();

                Assert.True(ThisAddIn.bSetup);
                Assert.Equal("1", HdxAddInConfig.StaffGUID);
                // Equal compares the sequence in order, so the toolbar must hold exactly these
                // four captions in this order.
                Assert.Equal(new[] { "Setup", "Matter:", "Link", "Info" },
                    s.Explorer.CommandBars["MilaNix"].Controls.Cast<CommandBarControl>().Select(c => c.Caption));
                Assert.Contains("initial synchronization", s.Messages.Single());
                Assert.Equal("MilaNix", ThisAddIn.brimeviaFolder.Name);
            }
        }
    }
}
