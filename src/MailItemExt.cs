/*
 * Pairs an Outlook mail item with a destination folder, so the two can be passed around as one
 * object.
 */
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GaldeBex
{
    /// <summary>
    /// add sent out destination folder
    /// </summary>
    public class MailItemExt
    {
        /// <summary>
        /// The constructor stores both arguments without checking them, and either one can later be
        /// replaced through its property.
        /// </summary>
        private Outlook.MailItem _item = null;
        public Outlook.MailItem Item
        {
            get
            {
                return _item;
            }
            set
            {
                _item = value;
            }
        }

        private Outlook.MAPIFolder _destFolder;
        public Outlook.MAPIFolder DestFolder
        {
            get
            {
                return _destFolder;
            }
            set
            {
                _destFolder = value;
            }
        }

        public MailItemExt(Outlook.MailItem item, Outlook.MAPIFolder folder)
        {
            _item = item;
            _destFolder = folder;
        }
    }
}
