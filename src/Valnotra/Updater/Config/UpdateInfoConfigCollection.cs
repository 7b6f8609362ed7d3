/*
 * Maps conf entries by Name, matching the child element name in any letter case. AddItemName on
 * the attribute and the ElementName override both name it conf. IsReadOnly and the cleared
 * LockItem let code change the collection at runtime.
 */
using System;
using System.Configuration;
using System.Linq;

namespace Valnotra.Updater.Config
{
    [ConfigurationCollection(typeof(UpdateInfoConfig), AddItemName = PropertyName)]
    public class UpdateInfoConfigCollection : ConfigurationElementCollection
    {
        internal const string PropertyName = "conf";

        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMapAlternate; }
        }

        protected override string ElementName
        {
            get
            {
                return PropertyName;
            }
        }

        protected override bool IsElementName(string elementName)
        {
            return elementName.Equals(PropertyName, StringComparison.InvariantCultureIgnoreCase);
        }

        public void Add(UpdateInfoConfig element)
        {
            this.LockItem = false;
            BaseAdd(element);
        }

        public void Remove(UpdateInfoConfig element)
        {
            this.LockItem = false;
            // Removes by key, so an entry with the same Name is removed even when it is a
            // different instance.
            BaseRemove(element.Name);
        }

        public void Clear()
        {
            this.LockItem = false;
            // The snapshot taken by ToList keeps the removals from altering the sequence being
            // enumerated.
            this.Cast<UpdateInfoConfig>().ToList().ForEach(p => Remove(p));
        }
        public override bool IsReadOnly()
        {
            return false;
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new UpdateInfoConfig();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((UpdateInfoConfig)(element)).Name;
        }

        public UpdateInfoConfig this[int idx]
        {
            get { return (UpdateInfoConfig)BaseGet(idx); }
        }
    }
}
