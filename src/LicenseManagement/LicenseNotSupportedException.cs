/*
 * Exception type with a parameterless constructor and a message-only constructor; it adds nothing
 * beyond System.Exception.
 */
namespace Alrinor.Scanning.P20.LicenseManagement
{
    using System;
    using System.Runtime.CompilerServices;

    public class LicenseNotSupportedException : Exception
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LicenseNotSupportedException()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LicenseNotSupportedException(string message) : base(message)
        {
        }
    }
}
