// Stand-in for the tunnel client's statistic service: it keeps TunnelServiceState.Current.ActiveConnections.
namespace S7TunnelServer
{
  using System.Collections.Generic;
  using System.ServiceModel;

  using CYVITIX.CommonInterfaces;
  using CYVITIX.CommonInterfaces.Tunnel;
  using CYVITIX.CommonServices.Tunnel;

  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
  public class StatisticService : IStatisticService
  {
    public void ReportNewOutgoingConnection(IConnectionStateInfo connectionInfo)
    {
      TunnelService.Log("Statistic ReportNewOutgoingConnection pid=" + connectionInfo.ProcessId + " handles=" + connectionInfo.S7DosHandles.Count);
      lock (TunnelServiceState.Lock)
      {
        TunnelServiceState.Current.ActiveConnections.Add((ConnectionStateInfo)connectionInfo);
      }
    }

    public void ReportChangedOutgoingConnection(IConnectionStateInfo connectionInfo)
    {
      TunnelService.Log("Statistic ReportChangedOutgoingConnection pid=" + connectionInfo.ProcessId + " state=" + connectionInfo.State);
      lock (TunnelServiceState.Lock)
      {
        List<ConnectionStateInfo> connections = TunnelServiceState.Current.ActiveConnections;
        connections.RemoveAll(connection => connection.ProcessId == connectionInfo.ProcessId);
        if (connectionInfo.State != ConnectionStates.Disconnected) connections.Add((ConnectionStateInfo)connectionInfo);
      }
    }

    public void KeepAlive()
    {
      TunnelService.Log("Statistic KeepAlive");
    }
  }
}
