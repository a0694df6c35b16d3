/*
 * Maps a configuration section to a list of folder entries, each storing a matter ID and label as
 * attributes. The section's "FolderInfo" property holds the collection, which builds a
 * FolderElement for each child the framework reads and accepts new ones through Add.
 */
using System.Configuration;
using System.Windows.Forms;

namespace GaldeBex
{
    class FolderListSettings : ConfigurationSection
    {
        [ConfigurationProperty("FolderInfo")]
        public FolderInfoCollection LinkItems
        {
            // The framework creates this collection from the property's declared type, so the cast
            // matches what the base indexer stores.
            get { return (FolderInfoCollection)this["FolderInfo"]; }
            set { this["FolderInfo"] = value; }
        }
    }

    [ConfigurationCollection(typeof(FolderElement))]
    class FolderInfoCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            // The framework calls this for each child it reads, and GetElementKey's cast depends
            // on it returning a FolderElement.
            return new FolderElement();
        }

        //We specify to use matterGuid property as key throught out the code.
        protected override object GetElementKey(ConfigurationElement element)
        {
            // Entries are keyed by matter ID, so BaseAdd of an element whose MatterGuid matches an
            // existing one throws (unless the two are equal) rather than adding a second.
            return ((FolderElement)element).MatterGuid;
        }

        /// <summary>
        /// This lookup is by position only, so finding an entry by matter ID means scanning the
        /// collection.
        /// </summary>
        public FolderElement this[int idx]
        {
            get { return (FolderElement)BaseGet(idx); }
        }

        public void Add(FolderElement element)
        {
            BaseAdd(element);
        }
    }

    class FolderElement : ConfigurationElement
    {
        public FolderElement()
        { }

        public FolderElement(string guid, string label)
        {
            this["matterGuid"] = guid;
            this["matterLabel"] = label;
        }

        [ConfigurationProperty("matterGuid", DefaultValue = "", IsKey = false, IsRequired = true)]
        public string MatterGuid
        {
            get
            {
                return (string)this["matterGuid"];
            }
            set
            {
                this["matterGuid"] = value;
            }
        }

        [ConfigurationProperty("matterLabel", DefaultValue = "", IsKey = false, IsRequired = true)]
        public string MatterLabel
        {
            get
            {
                return (string)this["matterLabel"];
            }
            set
            {
                this["matterLabel"] = value;
            }
        }

        /// <summary>
        /// Returning false keeps loaded entries editable, so the property setters can write even
        /// when the base class would mark the element read-only.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }
    }
}
