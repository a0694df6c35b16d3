namespace GaldeBex
{
    /// <summary>
    /// The kind of Outlook items handed to UploadProgressBar.
    /// </summary>
    public enum OutlookItemType
    {
        Mail,
        Calendar,
        Contact
    }

    /// <summary>
    /// The kinds of contact address sent to the server.
    /// </summary>
    public enum AddressType
    {
        Home,
        Work,
        Other,
        Fax,
        Cell,
        Missing
    }

    /// <summary>
    /// Which reminder a MessageBoxTimeout turns off when its box is ticked.
    /// </summary>
    public enum ReminderType
    {
        Default,
        Calendar,
        Contact
    }
}
