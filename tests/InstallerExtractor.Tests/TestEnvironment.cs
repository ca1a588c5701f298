using System;
using System.IO;
using Xunit;

namespace InstallerExtractor.Tests
{
    /// <summary>
    /// One collection, so the tests that share the program's singletons, log and registry run one
    /// at a time. Mono's registry is pointed at a temp folder before anything reads it.
    /// </summary>
    [CollectionDefinition(nameof(TestEnvironment))]
    public sealed class TestEnvironment : ICollectionFixture<TestEnvironment>
    {
        public TestEnvironment()
        {
            var registry = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        /// <summary>
        /// What the action adds to setup.ex.log.
        /// </summary>
        internal static string LogOf(Action action)
        {
            var log = Path.Combine(LogWrapper.Instance.Options.LogPath, "setup.ex.log");
            var before = new FileInfo(log).Length;
            action();
            return File.ReadAllText(log).Substring((int) before);
        }
    }
}
