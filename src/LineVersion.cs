/*
 * Attribute that attaches one integer version to a class, set once by the constructor and read
 * back through Version.
 */
using System;
using System.Runtime.CompilerServices;
namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// AllowMultiple keeps its default of false, so a class can carry at most one LineVersion.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    class LineVersion : Attribute
    {
        int version;

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>The version.</value>
        public int Version { [MethodImpl(MethodImplOptions.NoInlining)]get { return version; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LineVersion(int version)
        {
            this.version = version;
        }
    }
}
