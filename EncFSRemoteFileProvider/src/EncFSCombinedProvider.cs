/*
 * Routes file operations on an encrypted volume to one of several providers, chosen by the text
 * the path starts with. SelectProvider checks each path against the LocalPath prefixes in the
 * plugin configuration and returns the matching plugin's provider, or the local provider when
 * there is no configuration or no match. Move and Copy hand off to a provider only when both paths
 * resolve to the same one; otherwise they copy the data across providers here. Init and Dispose
 * reach the local provider first, then each registered plugin provider.
 */
namespace EncFSRemoteFileProvider
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using EncFS;

    public class EncFSCombinedProvider : IEncFSFileProvider, IFilenameEncryptionStrategyProvider, IDisposable
    {
        public static readonly EncFSPath PLUGINS_CONFIG_FILE_NAME = EncFSPath.Root.Append(".pluginsconfig");

        readonly DirectoryInfo rootPath;
        readonly IEncFSFileProvider localProvider;
        /// <summary>
        /// While null, every path resolves to the local provider.
        /// </summary>
        PluginsConfig pluginsConfig = null;
        /// <summary>
        /// Keyed by PluginConfig.ProviderType; SelectProvider indexes it directly, so a configured
        /// type with no entry throws KeyNotFoundException.
        /// </summary>
        Dictionary<string, IEncFSFileProvider> providers = new Dictionary<string, IEncFSFileProvider>();

        public EncFSCombinedProvider(DirectoryInfo rootPath)
        {
            this.rootPath = rootPath;
            this.localProvider = new EncFSLocalFileProvider(rootPath);
        }

        public void Init(EncFSVolume volume)
        {
            this.localProvider.Init(volume);

            foreach (var provider in this.providers.Values)
            {
                provider.Init(volume);
            }
        }

        /// <summary>
        /// Filename strategies always come from the local provider whatever the path; the cast
        /// requires it to implement IFilenameEncryptionStrategyProvider.
        /// </summary>
        public IFilenameDecryptionStrategy GetFilenameDecryptionStrategy(EncFSVolumeInfo volume, EncFSPath volumePath)
        {
            return ((IFilenameEncryptionStrategyProvider)this.localProvider).GetFilenameDecryptionStrategy(volume, volumePath);
        }

        public IFilenameEncryptionStrategy GetFilenameEncryptionStrategy(EncFSVolumeInfo volume, EncFSPath volumePath)
        {
            return ((IFilenameEncryptionStrategyProvider)this.localProvider).GetFilenameEncryptionStrategy(volume, volumePath);
        }

        public String GetFullPath(EncFSPath srcPath)
        {
            return SelectProvider(srcPath).GetFullPath(srcPath);
        }

        public bool IsDirectory(EncFSPath srcPath)
        {
            return SelectProvider(srcPath).IsDirectory(srcPath);
        }

        public bool Exists(EncFSPath srcPath)
        {
            return SelectProvider(srcPath).Exists(srcPath);
        }

        public IEncFSFileInfo GetFileInfo(EncFSPath srcPath)
        {
            return SelectProvider(srcPath).GetFileInfo(srcPath);
        }

        public List<IEncFSFileInfo> ListFiles(EncFSPath dirPath)
        {
            return SelectProvider(dirPath).ListFiles(dirPath);
        }

        public void Move(EncFSPath srcPath, EncFSPath dstPath)
        {
            // Null means the two paths resolve to different providers.
            var provider = SelectProvider(srcPath, dstPath);

            if (provider != null)
            {
                provider.Move(srcPath, dstPath);
            }
            else
            {
                // Delete runs only after Copy returns, so if Copy throws, the source stays in
                // place.
                Copy(srcPath, dstPath);
                Delete(srcPath);
            }
        }

        public void Delete(EncFSPath srcPath)
        {
            SelectProvider(srcPath).Delete(srcPath);
        }

        public void CreateDirectory(EncFSPath dirPath)
        {
            SelectProvider(dirPath).CreateDirectory(dirPath);
        }

        public IEncFSFileInfo CreateFile(EncFSPath dstFilePath)
        {
            return SelectProvider(dstFilePath).CreateFile(dstFilePath);
        }

        public void Copy(EncFSPath srcFilePath, EncFSPath dstFilePath)
        {
            var provider = SelectProvider(srcFilePath, dstFilePath);

            if (provider != null)
            {
                provider.Copy(srcFilePath, dstFilePath);
            }
            else
            {
                // The source length is read first so the destination provider is told the output
                // size before any bytes are written.
                using (var srcStream = OpenInputStream(srcFilePath))
                using (var dstStream = OpenOutputStream(dstFilePath, srcStream.Length))
                {
                    srcStream.CopyTo(dstStream);
                }
            }
        }

        public Stream OpenInputStream(EncFSPath srcFilePath)
        {
            return SelectProvider(srcFilePath).OpenInputStream(srcFilePath);
        }

        public Stream OpenOutputStream(EncFSPath dstFilePath, long outputLength)
        {
            return SelectProvider(dstFilePath).OpenOutputStream(dstFilePath, outputLength);
        }

        public void Dispose()
        {
            ((IDisposable)this.localProvider).Dispose();

            // Entries are removed one at a time instead of inside a foreach, because removing from
            // a Dictionary while enumerating it throws.
            while (this.providers.Keys.Count > 0)
            {
                var provider = this.providers.First();

                ((IDisposable)provider.Value).Dispose();
                this.providers.Remove(provider.Key);
            }
        }

        IEncFSFileProvider SelectProvider(EncFSPath filePath)
        {
            if (this.pluginsConfig != null)
            {
                // Plain prefix test on the path text: a path whose ToString begins with a plugin's
                // LocalPath belongs to that plugin.
                var pluginsFound = this.pluginsConfig.Plugins.Where(pl => filePath.ToString().StartsWith(pl.LocalPath)).ToList();
                // Overlapping prefixes are rejected instead of being settled by list order.
                if (pluginsFound.Count > 1)
                {
                    throw new ApplicationException("Error #653487797654365");
                }
                else if (pluginsFound.Count == 1)
                {
                    var pluginConfig = pluginsFound.Single();
                    return this.providers[pluginConfig.ProviderType];
                }
            }

            return this.localProvider;
        }

        IEncFSFileProvider SelectProvider(EncFSPath filePath1, EncFSPath filePath2)
        {
            var provider1 = SelectProvider(filePath1);
            var provider2 = SelectProvider(filePath2);

            // Interface == compares references, so the paths agree only on the same provider
            // instance; two local paths return the local provider, while one local and one plugin
            // path return null.
            return provider1 == provider2 ? provider1 : null;
        }
    }
}
