/*
 * Lazily creates one shared ResourceManager over the embedded ExtractorStrings table on the first
 * use of Instance. The indexer returns the string for the current UI culture, or null when the key
 * is absent.
 */
using System;
using System.Resources;

namespace InstallerExtractor
{
    /// <summary>
    /// Reads the strings of Resources/ExtractorStrings.resx.
    /// </summary>
    internal sealed class ExtractorResourcesManager
    {
        private readonly ResourceManager _resources =
            new ResourceManager("InstallerExtractor.Resources.ExtractorStrings", typeof(ExtractorResourcesManager).Assembly);

        private ExtractorResourcesManager()
        {
        }

        public string this[string key] => _resources.GetString(key);

        private static Lazy<ExtractorResourcesManager> ManagerFactory { get; } =
            new Lazy<ExtractorResourcesManager>(() => new ExtractorResourcesManager());

        public static ExtractorResourcesManager Instance => ManagerFactory.Value;
    }
}
