/*
 * Points ConfigurationClient at a temporary copy of the settings file with chosen entries
 * overwritten, for the lifetime of a using block. Dispose restores the previous file and deletes
 * the copy. Test parallelization is disabled for the assembly because SettingsFile and the list
 * indexes are static and shared across tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SaciReferences.ConfigurationServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CFDStamp.Tests
{
    /// <summary>
    /// Runs a test on a copy of Settings.xml with some values changed.
    /// </summary>
    internal sealed class TestSettings : IDisposable
    {
        /// <summary>
        /// Captured at construction, so nested instances restore correctly when disposed in reverse
        /// order.
        /// </summary>
        private readonly string _original = ConfigurationClient.SettingsFile;
        private readonly string _copy = Path.GetTempFileName();

        /// <summary>
        /// Arguments alternate key, value. An odd count throws IndexOutOfRangeException, and Single
        /// throws if a key is missing or appears twice.
        /// </summary>
        public TestSettings(params string[] keyValues)
        {
            XDocument doc = XDocument.Load(_original);
            for (int i = 0; i < keyValues.Length; i += 2)
                doc.Descendants("entry").Single(e => (string)e.Attribute("key") == keyValues[i]).SetAttributeValue("value", keyValues[i + 1]);
            doc.Save(_copy);
            // Switching only after the save means readers never see a half-written copy.
            ConfigurationClient.SettingsFile = _copy;
        }

        public void Dispose()
        {
            ConfigurationClient.SettingsFile = _original;
            File.Delete(_copy);
        }
    }
}
