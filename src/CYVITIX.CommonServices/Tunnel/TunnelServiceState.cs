namespace CYVITIX.CommonServices.Tunnel
{
  using System.Collections.Generic;

  /// <summary>What the statistic service knows of the outgoing connections; read and written under <see cref="Lock"/>.</summary>
  public class TunnelServiceState
  {
    public static readonly object Lock = new object();

    public static TunnelServiceState Current { get; } = new TunnelServiceState();

    public List<ConnectionStateInfo> ActiveConnections { get; } = new List<ConnectionStateInfo>();
  }
}
