/*
 * Configuration section whose one LinkInfo element holds the collection of saved email-to-matter
 * links.
 */
using System.Configuration;

namespace GaldeBex {
    class LinkHistorySettings : ConfigurationSection {
        [ConfigurationProperty("LinkInfo")]
        public LinkInfoCollection LinkItems {
            get {
                return ((LinkInfoCollection)(base["LinkInfo"]));
            }
            set {
                base["LinkInfo"] = value;
            }
        }
    }
}
