/*
 * These xUnit tests drive the add-in through an AddInSession opened in a using block, so it is
 * disposed at the end of each test. They cover the toolbar's matter search box, the buttons and
 * reminder alerts that change with the current folder, and the link history saved on shutdown or
 * power events. Saved settings are read back after AddInSession.Reload through
 * ConfigurationManager's LinkHistory section. The private PowerMode helper raises the add-in's
 * non-public power handler by reflection.
 */
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GaldeBex.Tests
{
    public class ToolbarTests
    {
        [Fact]
        public void MatterSearch_FillsTheBoxAndSelectsTheFirstMatch()
        {
            using (AddInSession s = new AddInSession())
            {
                // Toolbar control 2 is the search combo box; each search refills its list, which
                // this test checks through ListCount and get_List.
                CommandBarComboBox box = (CommandBarComboBox)s.Toolbar(2);
                s.SearchMatter("SMITH");
                Assert.Equal(1, box.ListCount);
                // Office combo box lists start at index 1, so this reads the only entry.
                Assert.Equal("SMITH-001 -- 1001", box.get_List(1));

                // A second search selects its first match; "&" is searched as the server stores it.
                s.SearchMatter("ACME &");
                Assert.Equal("ACME & CO-003 -- 1003", box.Text);
                // Controls 3 and 4 are enabled once a search has selected a match.
                Assert.True(s.Toolbar(3).Enabled && s.Toolbar(4).Enabled);

                s.SearchMatter("NOBODY");
                Assert.Equal(0, box.ListCount);
                // A search with no match empties the list and disables both controls again.
                Assert.False(s.Toolbar(3).Enabled || s.Toolbar(4).Enabled);
            }
        }

        [Fact]
        public void FolderSwitch_ChangesTheButtonsAndRemindsUntilTicked()
        {
            using (AddInSession s = new AddInSession())
            {
                // Moving to Contacts renames button 3, disables the search box and opens a single
                // Contact Sync alert.
                s.Explorer.CurrentFolder = s.Folder(Outlook.OlDefaultFolders.olFolderContacts);
                Assert.Equal("Upload Contacts", s.Toolbar(3).Caption);
                Assert.False(s.Toolbar(2).Enabled);
                Assert.Equal("Contact Sync", Application.OpenForms.OfType<MessageBoxTimeout>().Single().Text);

                s.Explorer.CurrentFolder = s.Folder(Outlook.OlDefaultFolders.olFolderCalendar);
                Assert.Equal("Link", s.Toolbar(3).Caption);
                Assert.True(s.Toolbar(2).Enabled);
                // The calendar alert is found by its title, because the Contact Sync alert opened
                // above was not closed.
                MessageBoxTimeout alert = Application.OpenForms.OfType<MessageBoxTimeout>().Single(f => f.Text == "Calendar Sync");
                // Ticking the reminder box turns the calendar reminder off both in the saved
                // settings and in HdxAddInConfig, while the category reminder stays on.
                AddInSession.Find<CheckBox>(alert, "ckReminder").Checked = true;
                Assert.Equal("false", AddInSession.Setting("CalendarReminderOn"));
                Assert.False(HdxAddInConfig.CalendarReminderOn);
                Assert.True(HdxAddInConfig.CategoryReminderOn);
            }
        }

        [Fact]
        public void ShutdownAndPowerEvents_SaveTheLinksAndCheckSetupAgain()
        {
            using (AddInSession s = new AddInSession())
            {
                ThisAddIn.FindMatterFolder("SMITH-001 -- 1001", "1");
                ThisAddIn.AddUpdateLinkInfo("client@example.com", "1", "SMITH-001 -- 1001");
                // bSetup is cleared so that only the Resume event can set it back to true.
                ThisAddIn.bSetup = false;
                PowerMode(s.AddIn, PowerModes.Resume);
                Assert.True(ThisAddIn.bSetup);

                s.AddIn.RunShutdown();
                s.AddIn = null;
                // Reload reads the settings file written by RunShutdown, so the link added above
                // must have been saved.
                AddInSession.Reload();
                // The folder list is not checked: Mono keeps a removed section's declaration, so
                // SaveFolderInfo's Remove and Add of the FolderList section cannot save there.
                Assert.Equal("1", ((LinkHistorySettings)ConfigurationManager.GetSection("LinkHistory")).LinkItems[0].MatterGuid);
            }
        }

        [Fact]
        public void LinkHistory_KeepsTheLastMatterOfEachSender()
        {
            using (AddInSession s = new AddInSession())
            {
                Outlook.MailItem first = s.ReceiveMail("Will");
                Outlook.MailItem second = s.ReceiveMail("Lease");
                s.SearchMatter("SMITH");
                // The second, narrower search selects SMITH-001 before button 3 links the first
                // mail to it.
                s.SearchMatter("SMITH-001");
                s.Select(s.Folder(Outlook.OlDefaultFolders.olFolderInbox), first);
                s.Click(3);
                s.SearchMatter("JONES-002");
                s.Select(s.Folder(Outlook.OlDefaultFolders.olFolderInbox), second);
                s.Click(3);

                PowerMode(s.AddIn, PowerModes.Suspend);
                AddInSession.Reload();
                // Single fails unless both mails from the one sender left exactly one entry, and
                // that entry holds the later matter, JONES-002.
                LinkElement link = ((LinkHistorySettings)ConfigurationManager.GetSection("LinkHistory")).LinkItems.Cast<LinkElement>().Single();
                Assert.Equal("client@example.com", link.Email);
                Assert.Equal("JONES-002 -- 1002", link.MatterLabel);
            }
        }

        /// <summary>Raises the power event the add-in listens to; resume waits ten seconds first.</summary>
        private static void PowerMode(ThisAddIn addIn, PowerModes mode)
        {
            // The sender is passed as null.
            typeof(ThisAddIn).GetMethod("SystemEvents_PowerModeChanged", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(addIn, new object[] { null, new PowerModeChangedEventArgs(mode) });
        }
    }
}
