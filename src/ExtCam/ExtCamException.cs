/*
 * Wraps a numeric camera error code in an exception whose message shows the code and whose Error
 * field keeps the raw value.
 */
using System;
using System.Runtime.CompilerServices;


namespace Alrinor.Scanning.P20.ExtCam
{
  internal class ExtCamException : Exception
  {
    public readonly UInt32 Error;


    #region Construction

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ExtCamException(UInt32 error)
      : base(String.Format("EDS_ERR: {0}", error))
    {
      Error = error;
    }
    #endregion
  }
}
