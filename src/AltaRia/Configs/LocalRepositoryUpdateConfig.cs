/*
 * Describes one repository entry read from a .NET configuration file. Each property reads and
 * writes a named attribute through the ConfigurationElement indexer. The declared attributes tell
 * the configuration system which attributes must be present and which value to use when one is
 * left out. Entries are keyed by Name, which the collection type uses to find and remove them.
 */
using System;
using System.Configuration;

namespace AltaRia.Configs
{
    public class LocalRepositoryUpdateConfig : ConfigurationElement
    {
        [ConfigurationProperty("Name", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return (this["Name"] as String); }
            set { base["Name"] = value; }
        }

        [ConfigurationProperty("EstablishmentUpdateUID", IsRequired = true)]
        public string EstablishmentUpdateUID
        {
            get { return (this["EstablishmentUpdateUID"] as String); }
            set { base["EstablishmentUpdateUID"] = value; }
        }

        [ConfigurationProperty("DeployFolder", IsRequired = true)]
        public string DeployFolder
        {
            get { return (this["DeployFolder"] as String); }
            set { base["DeployFolder"] = value; }
        }

        [ConfigurationProperty("Automatic", IsRequired = false, DefaultValue = false)]
        public bool Automatic
        {
            // The direct cast is safe on an element that omits the attribute, because DefaultValue
            // supplies false.
            get { return (bool)(this["Automatic"]); }
            set { base["Automatic"] = value; }
        }

        [ConfigurationProperty("ConnectionString", IsRequired = false)]
        public string ConnectionString
        {
            get { return (this["ConnectionString"] as String); }
            set { base["ConnectionString"] = value; }
        }

        /// <summary>
        /// When the attribute is absent, the getter returns System.Data.SqlClient, the declared
        /// default.
        /// </summary>
        [ConfigurationProperty("DataBaseProvider", IsRequired = false, DefaultValue = "System.Data.SqlClient")]
        public string DataBaseProvider
        {
            get { return (this["DataBaseProvider"] as String); }
            set { base["DataBaseProvider"] = value; }
        }

        /// <summary>
        /// An element without this attribute gives the empty string declared as DefaultValue.
        /// </summary>
        [ConfigurationProperty("BackupLocation", IsRequired = false, DefaultValue = "")]
        public string BackupLocation
        {
            get { return (this["BackupLocation"] as String); }
            set { base["BackupLocation"] = value; }
        }
    }
}
