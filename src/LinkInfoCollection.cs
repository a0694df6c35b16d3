/*
 * Collection behind the LinkInfo element: it creates empty LinkElement objects when the section is
 * loaded, keys each entry by its email, and adds typed index access and Add.
 */
using System;
using System.Configuration;

namespace GaldeBex {
    [ConfigurationCollection (typeof(LinkElement))]
    class LinkInfoCollection : ConfigurationElementCollection {
        protected override ConfigurationElement CreateNewElement() { 
            return new LinkElement();
        }
        protected override Object GetElementKey(ConfigurationElement element) {
            return ((LinkElement)element).Email;
        }
        /// <summary>
        /// Hides the base indexer so callers get a LinkElement without casting.
        /// </summary>
        public new LinkElement this[int idx] {
            get { 
                return (LinkElement)BaseGet(idx); 
            }
        }
        public void Add (LinkElement element) {
            BaseAdd ((ConfigurationElement)element);
        }
    }
}
