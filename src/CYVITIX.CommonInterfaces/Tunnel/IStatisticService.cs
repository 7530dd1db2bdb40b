/*
 * WCF contract for reporting new and changed outgoing connections as IConnectionStateInfo, plus
 * KeepAlive.
 */
namespace CYVITIX.CommonInterfaces.Tunnel
{
  using System.ServiceModel;

  [ServiceContract]
  public interface IStatisticService
  {
    [OperationContract]
    void ReportNewOutgoingConnection(IConnectionStateInfo connectionInfo);

    [OperationContract]
    void ReportChangedOutgoingConnection(IConnectionStateInfo connectionInfo);

    [OperationContract]
    void KeepAlive();
  }

  /// <summary>
  /// Adds IClientChannel so a channel proxy can also be opened, closed and disposed.
  /// </summary>
  public interface IStatisticServiceChannel : IStatisticService, IClientChannel
  {
  }
}
