/*
 * Serializable plugin list: each entry maps a LocalPath prefix to a remote path and a provider
 * type key.
 */
namespace EncFSRemoteFileProvider
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    [Serializable]
    public class PluginsConfig
    {
        [Serializable]
        public class PluginConfig
        {
            public String LocalPath { get; set; }
            public String RemotePath { get; set; }
            public string ProviderType { get; set; }
        }

        /// <summary>
        /// Starts empty, so a configuration with no entries matches no path.
        /// </summary>
        public List<PluginConfig> Plugins = new List<PluginConfig>();
    }
}
