/*
 * Describes one update target read from a .NET configuration file, keyed by Name. It carries a
 * Url, a database name and an establishment identifier, plus optional backup, folder, type,
 * application and update folder settings. Each property stores its attribute through the
 * ConfigurationElement indexer.
 */
using System;
using System.Configuration;

namespace Valnotra.Updater.Config
{
    public class UpdateInfoConfig : ConfigurationElement
    {
        /// <summary>
        /// Url, DataBaseName, Name and EstablishmentUpdateUID are required; a conf element missing
        /// any of them is rejected with a configuration error when the section is read.
        /// </summary>
        [ConfigurationProperty("Url", IsRequired = true)]
        public string Url
        {
            get { return ((string)(base["Url"])); }
            set { base["Url"] = value; }
        }
        [ConfigurationProperty("DataBaseName", IsRequired = true)]
        public string DataBaseName
        {
            get { return ((string)(base["DataBaseName"])); }
            set { base["DataBaseName"] = value; }
        }

        /// <summary>
        /// IsKey makes Name the entry's identity, and UpdateInfoConfigCollection.GetElementKey
        /// returns it.
        /// </summary>
        [ConfigurationProperty("Name", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return ((string)(base["Name"])); }
            set { base["Name"] = value; }
        }

        [ConfigurationProperty("EstablishmentUpdateUID", IsRequired = true)]
        public string EstablishmentUpdateUID
        {
            get
            {
                return (this["EstablishmentUpdateUID"] as String);
            }
            set
            {
                base["EstablishmentUpdateUID"] = value;
            }
        }

        [ConfigurationProperty("BackupLocation", IsRequired = false)]
        public string BackupLocation
        {
            get
            {
                return (this["BackupLocation"] as String);
            }
            set
            {
                base["BackupLocation"] = value;
            }
        }

        [ConfigurationProperty("Folder", IsRequired = false)]
        public string Folder
        {
            get
            {
                return (this["Folder"] as String);
            }
            set
            {
                base["Folder"] = value;
            }
        }
      
        [ConfigurationProperty("Tipo", IsRequired = false)]
        public UpdateType Tipo
        {
            get
            {
                // The configuration system converts the attribute text to an UpdateType value
                // before this cast.
                return (UpdateType)(base["Tipo"]);
            }
            set
            {
                base["Tipo"] = value;
            }
        }

        [ConfigurationProperty("ApplicationID", IsRequired = false)]
        public string ApplicationID
        {
            get
            {
                return (this["ApplicationID"] as String);
            }
            set
            {
                base["ApplicationID"] = value;
            }
        }

        [ConfigurationProperty("ApplicationName", IsRequired = false)]
        public string ApplicationName
        {
            get
            {
                return (this["ApplicationName"] as String);
            }
            set
            {
                base["ApplicationName"] = value;
            }
        }

        [ConfigurationProperty("UpdateFolder", IsRequired = false)]
        public string UpdateFolder
        {
            get
            {
                return (this["UpdateFolder"] as String);
            }
            set
            {
                base["UpdateFolder"] = value;
            }
        }

    }
}
