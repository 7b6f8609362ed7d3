/*
 * Holds the repo entries of the repository section as a map keyed by each entry's Name. Entries
 * are read from child elements named repo in any letter case. The collection overrides IsReadOnly
 * and clears LockItem before each change, so code can add, remove and clear entries at runtime.
 */
using System;
using System.Configuration;
using System.Linq;

namespace AltaRia.Configs
{
    [ConfigurationCollection(typeof(LocalRepositoryUpdateConfig))]
    public class LocalRepositoryUpdateConfigCollection : ConfigurationElementCollection
    {
        internal const string PropertyName = "repo";
        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                return ConfigurationElementCollectionType.BasicMapAlternate;
            }
        }
        protected override string ElementName
        {
            get
            {
                return PropertyName;
            }
        }
        public void Add(LocalRepositoryUpdateConfig element)
        {
            // A basic map does not throw on duplicate keys, so adding an entry whose Name is
            // already present raises no error.
            this.LockItem = false;
            BaseAdd(element);
        }

        public void Remove(LocalRepositoryUpdateConfig element)
        {
            this.LockItem = false;
            // Removal goes by key, so any entry with the same Name is removed, not only this
            // instance.
            BaseRemove(element.Name);
        }

        public void Clear()
        {
            this.LockItem = false;
            // ToList takes a snapshot first, so removing entries does not change the collection
            // while it is being enumerated.
            this.Cast<LocalRepositoryUpdateConfig>().ToList().ForEach(p => Remove(p));
        }

        protected override bool IsElementName(string elementName)
        {
            // A tag such as REPO or Repo is accepted as an entry element, as well as repo.
            return elementName.Equals(PropertyName, StringComparison.InvariantCultureIgnoreCase);
        }

        public override bool IsReadOnly()
        {
            return false;
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new LocalRepositoryUpdateConfig();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((LocalRepositoryUpdateConfig)(element)).Name;
        }

        public LocalRepositoryUpdateConfig this[int idx]
        {
            get { return (LocalRepositoryUpdateConfig)BaseGet(idx); }
        }
    }
}
