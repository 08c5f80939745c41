using System;
using System.Linq;
using System.Xml.Serialization;

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// Checks the version a component reports against the versions this software expects of it, which are listed
    /// as <see cref="Item"/> entries in ExpectedVersions.xml (shipped in this assembly).
    /// </summary>
    public static class VersionValidator
    {
        /// <summary>
        /// Loaded once, on first use, in Lazy's default thread-safe mode; an exception while
        /// loading is cached and rethrown on every later call.
        /// </summary>
        private static readonly Lazy<Item[]> ExpectedVersions = new Lazy<Item[]>(() =>
        {
            using (var stream = typeof(VersionValidator).Assembly.GetManifestResourceStream("Alrinor.Scanning.P20.ExpectedVersions.xml"))
            {
                return (Item[])new XmlSerializer(typeof(Item[]), new XmlRootAttribute("ExpectedVersions")).Deserialize(stream);
            }
        });

        /// <summary>True when the version is one of those expected of the component.</summary>
        public static bool Validate(Component component, Version version)
        {
            // Version.Equals compares all four parts, so a listed "1.2" does not match 1.2.0; a
            // malformed listed version throws here.
            return ExpectedVersions.Value.Any(item => item.Component == component && new Version(item.Version).Equals(version));
        }

        /// <summary>The first version expected of the component, null if none is listed.</summary>
        public static Version GetExpectedVersion(Component component)
        {
            var item = ExpectedVersions.Value.FirstOrDefault(i => i.Component == component);
            return item == null ? null : new Version(item.Version);
        }
    }
}
