/*
 * Exception type with no message or data of its own; only its type tells callers what happened.
 */
using System;
using System.Runtime.CompilerServices;


namespace Alrinor.Scanning.P20
{
  public class PrismDetectedException : Exception
  {
    #region Construction

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PrismDetectedException() { }
    #endregion
  }
}
