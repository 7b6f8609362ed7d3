/*
 * Exposes the repository entries as the Repos collection of a configuration section. The
 * constructor assigns an empty collection, so Repos is set on a fresh section before any file is
 * read.
 */
using System.Configuration;

namespace AltaRia.Configs
{
    public class LocalRepositoryUpdateConfigSection : ConfigurationSection
    {
        public LocalRepositoryUpdateConfigSection()
        {
            this.Repos = new LocalRepositoryUpdateConfigCollection();
        }

        [ConfigurationProperty("Repos")]
        public LocalRepositoryUpdateConfigCollection Repos
        {
            get { return (LocalRepositoryUpdateConfigCollection)this["Repos"]; }
            set { this["Repos"] = value; }
        }
    }
}
