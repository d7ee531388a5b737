/*
 * Declares a configuration section holding an application's name and path, each a required string
 * attribute of at most 255 characters, read and written through the base class's indexer.
 */
using System;
using System.Configuration;

namespace Eldetec.StudioUpdater.Core.Configuration
{
    public class ClickOnceApplicationConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// The section has to be registered under this same name for a lookup by it to succeed.
        /// </summary>
        public static String GetName()
        {
            return "ClickOnceApplicationConfiguration";
        }

        /// <summary>
        /// IsRequired makes loading the section fail when the attribute is absent.
        /// </summary>
        [ConfigurationProperty("ApplicationName", DefaultValue = "", IsKey = true, IsRequired = true)]
        [StringValidator(MaxLength = 255)]
        public string ApplicationName
        {
            get
            {
                return (string)this["ApplicationName"];
            }
            set
            {
                this["ApplicationName"] = value;
            }
        }

        [ConfigurationProperty("ApplicationPath", DefaultValue = "", IsKey = true, IsRequired = true)]
        [StringValidator(MaxLength = 255)]
        public string ApplicationPath
        {
            get
            {
                return (string)this["ApplicationPath"];
            }
            set
            {
                this["ApplicationPath"] = value;
            }
        }
    }
}
