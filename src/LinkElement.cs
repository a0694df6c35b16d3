/*
 * One saved link between an email address and a matter, stored as a configuration element with
 * four string attributes. Each property reads and writes the element's property bag under the same
 * name as its ConfigurationProperty attribute. The email attribute is the key, and
 * LinkInfoCollection identifies entries by it.
 */
using System.Windows.Forms;
using System.Configuration;

namespace GaldeBex
{
    class LinkElement : ConfigurationElement
    {
        public LinkElement()
        {
        }
        /// <summary>
        /// Assigns through the indexer, so the values land in the same bag the attributed
        /// properties read; dt is stored as a string and not parsed.
        /// </summary>
        public LinkElement(string email, string guid, string label, string dt)
        {
            this["email"] = email;
            this["matterGuid"] = guid;
            this["matterLabel"] = label;
            this["lastLinked"] = dt;
        }

        /// <summary>
        /// Declared as the key, matching the value GetElementKey returns in LinkInfoCollection.
        /// </summary>
        [ConfigurationProperty("email", DefaultValue = "", IsKey = true, IsRequired = true)]
        public string Email
        {
            get
            {
                return ((string)this["email"]);
            }
            set
            {
                this["email"] = value;
            }
        }

        [ConfigurationProperty("matterGuid", DefaultValue = "", IsKey = false, IsRequired = true)]
        public string MatterGuid
        {
            get
            {
                return ((string)this["matterGuid"]);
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
                return ((string)this["matterLabel"]);
            }
            set
            {
                this["matterLabel"] = value;
            }
        }

        [ConfigurationProperty("lastLinked", DefaultValue = "", IsKey = false, IsRequired = true)]
        public string LastLinked
        {
            get
            {
                return ((string)this["lastLinked"]);
            }
            set
            {
                this["lastLinked"] = value;
            }
        }

        /// <summary>
        /// Always reports the element as writable, so the setters are not refused as read-only.
        /// </summary>
        public override bool IsReadOnly()
        {
            return (false);
        }
    }
}
