/*
 * Holds the conf entries under Configs. The constructor gives a fresh section an empty collection,
 * so Configs is set before any file is read.
 */
using System.Configuration;

namespace Valnotra.Updater.Config
{
    public class UpdateInfoConfigSection : ConfigurationSection
    {
        public UpdateInfoConfigSection()
        {
            this.Configs = new UpdateInfoConfigCollection();
        }

        [ConfigurationProperty("Configs")]
        public UpdateInfoConfigCollection Configs
        {
            get { return (UpdateInfoConfigCollection)this["Configs"]; }
            set { this["Configs"] = value; }
        }

    }
}
