// Stand-in for DotNetNuke's configuration classes: the data provider settings of the
// dotnetnuke/data section and the site connection string, read from the app's or site's config file.
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.Xml;

namespace DotNetNuke.Framework.Providers
{
    public class Provider
    {
        private NameValueCollection _attributes = new NameValueCollection();

        public Provider(XmlAttributeCollection attributes)
        {
            foreach (XmlAttribute a in attributes)
                _attributes.Add(a.Name, a.Value);
        }

        public string Name { get { return _attributes["name"]; } }
        public NameValueCollection Attributes { get { return _attributes; } }
    }

    public class ProviderConfiguration
    {
        private Hashtable _providers = new Hashtable();
        private string _defaultProvider;

        public static ProviderConfiguration GetProviderConfiguration(string strProvider)
        {
            return (ProviderConfiguration)ConfigurationManager.GetSection("dotnetnuke/" + strProvider);
        }

        public string DefaultProvider { get { return _defaultProvider; } }
        public Hashtable Providers { get { return _providers; } }

        internal void LoadValuesFromConfigurationXml(XmlNode node)
        {
            _defaultProvider = node.Attributes["defaultProvider"].Value;
            foreach (XmlNode child in node.SelectNodes("providers/add"))
            {
                Provider provider = new Provider(child.Attributes);
                _providers[provider.Name] = provider;
            }
        }
    }

    /// <summary>Reads a dotnetnuke/* provider section.</summary>
    public class ProviderConfigurationHandler : IConfigurationSectionHandler
    {
        public object Create(object parent, object context, XmlNode node)
        {
            ProviderConfiguration config = new ProviderConfiguration();
            config.LoadValuesFromConfigurationXml(node);
            return config;
        }
    }
}

namespace DotNetNuke.Common.Utilities
{
    using DotNetNuke.Framework.Providers;

    public class Config
    {
        private static Provider DataProvider()
        {
            ProviderConfiguration config = ProviderConfiguration.GetProviderConfiguration("data");
            return (Provider)config.Providers[config.DefaultProvider];
        }

        /// <summary>The connection string the data provider names (SiteSqlServer), or "".</summary>
        public static string GetConnectionString()
        {
            string name = DataProvider().Attributes["connectionStringName"];
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[string.IsNullOrEmpty(name) ? "SiteSqlServer" : name];
            // In this stub, a name missing from connectionStrings gives "". DNN would instead fall
            // back to the appSettings entry with that name.
            return settings == null ? "" : settings.ConnectionString;
        }

        /// <summary>The database owner with its trailing dot, e.g. "dbo.", or "".</summary>
        public static string GetDataBaseOwner()
        {
            string owner = DataProvider().Attributes["databaseOwner"] ?? "";
            return owner != "" && !owner.EndsWith(".") ? owner + "." : owner;
        }

        /// <summary>The object qualifier with its trailing underscore, e.g. "dnn_", or "".</summary>
        public static string GetObjectQualifer()
        {
            string qualifier = DataProvider().Attributes["objectQualifier"] ?? "";
            return qualifier != "" && !qualifier.EndsWith("_") ? qualifier + "_" : qualifier;
        }
    }
}
