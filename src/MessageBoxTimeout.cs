/*
 * A dialog shows a message with an information icon and an OK button that counts down once per
 * second. When the count reaches the timeout, it closes itself with DialogResult.OK. Its checkbox
 * turns one reminder setting on or off, picked by the ReminderType passed in: it updates the flag
 * on HdxAddInConfig and at once writes the matching appSettings key to the executable's
 * configuration file.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;

namespace GaldeBex
{
    public partial class MessageBoxTimeout : Form
    {
        /// <summary>
        /// Seconds before the dialog closes itself; the constructor always replaces the initial -1.
        /// </summary>
        private int _timeout = -1;
        private string _text;
        private string _caption;
        /// <summary>
        /// Seconds since the form loaded, raised by one on each tick.
        /// </summary>
        private int secondsCount;
        private ReminderType _type;
        public MessageBoxTimeout(string text, string caption, int timeout, ReminderType type)
        {
            InitializeComponent();
            _text = text;
            _caption = caption;
            _timeout = timeout;
            _type = type;
        }

        private void MessageBoxTimeout_Load(object sender, EventArgs e)
        {
            pictureBox1.Image = SystemIcons.Information.ToBitmap();
            txtText.Text = _text;
            txtText.Focus();
            this.Text = _caption;
            btnOk.Text = string.Format("OK ({0})", _timeout);
            // The width is the label's autosized width plus the icon and a 50-pixel margin, and
            // then the button is centred. Example: a label of 200 and an icon of 32 give a width
            // of 282, and the 75-wide button sits at left 103.
            this.Width = txtText.Width + pictureBox1.Width + 50;
            btnOk.Left = (this.Width - btnOk.Width) / 2;
            timer1.Interval = 1000; timer1.Start();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            secondsCount += 1;
            btnOk.Text = string.Format("OK ({0})", (_timeout - secondsCount));
            // Tests for equality, so a timeout of zero or less is never reached: the dialog stays
            // open until OK is clicked, and the button shows negative counts.
            if (secondsCount == _timeout)
            {
                btnOk_Click(sender, e);
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Stops the timer first, so no later tick calls this method again.
            timer1.Stop();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ckReminder_CheckedChanged(object sender, EventArgs e)
        {
            bool reminderOn;
            // Checked means "don't remind", so the stored flag is the inverse of the box.
            if (ckReminder.Checked)
            {
                reminderOn = false;
            }
            else
            {
                reminderOn = true;
            }
            // Any other ReminderType value changes nothing.
            if (_type == ReminderType.Calendar)
            {
                HdxAddInConfig.CalendarReminderOn = reminderOn;
                // Rewrites only this key and saves just the modified settings, then refreshes
                // appSettings so later ConfigurationManager reads see the new value. The key must
                // already exist in the file, because the indexer returns null for a missing key.
                Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (HdxAddInConfig.CalendarReminderOn)
                {
                    configFile.AppSettings.Settings["CalendarReminderOn"].Value = "true";
                }
                else
                {
                    configFile.AppSettings.Settings["CalendarReminderOn"].Value = "false";
                }
                configFile.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
            else if (_type == ReminderType.Default)
            {
                HdxAddInConfig.CategoryReminderOn = reminderOn;
                Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (HdxAddInConfig.CategoryReminderOn)
                {
                    configFile.AppSettings.Settings["CategoryReminderOn"].Value = "true";
                }
                else
                {
                    configFile.AppSettings.Settings["CategoryReminderOn"].Value = "false";
                }
                configFile.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
            else if (_type == ReminderType.Contact)
            {
                HdxAddInConfig.ContactReminderOn = reminderOn;
                Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (HdxAddInConfig.ContactReminderOn)
                {
                    configFile.AppSettings.Settings["ContactReminderOn"].Value = "true";
                }
                else
                {
                    configFile.AppSettings.Settings["ContactReminderOn"].Value = "false";
                }
                configFile.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
        }
    }
}
