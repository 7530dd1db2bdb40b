namespace CYVITIX.TunnelBasics
{
  using System;

  /// <summary>The remote processing is off: no channel to the tunnel server may be used.</summary>
  public class RemoteDisableException : Exception
  {
    /// <summary>
    /// The message is the only detail this exception carries.
    /// </summary>
    public RemoteDisableException(string message)
      : base(message)
    {
    }
  }
}
