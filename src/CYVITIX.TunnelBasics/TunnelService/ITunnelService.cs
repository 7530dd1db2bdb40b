/*
 * Session-based WCF contract for the tunnel server, with a duplex callback. InitRemoteConnection
 * returns the client Configuration. Most operations carry the client's Guid id; ScpGetErrno and
 * Ping do not. A handle from ScpOpenW or ScpOpenAsync is passed to ScpSend, ScpReceive,
 * ScpSendReceive and SetSinecHWnd/SetSinecHWndMsg until ScpClose. Because a session is required,
 * these calls share one session on a channel.
 */
namespace CYVITIX.TunnelBasics.TunnelService
{
  using System;
  using System.ServiceModel;

  using CommonServices.Tunnel;

  /// <summary>The S7 tunnel server: S7DOS calls of a client, known by the Id that InitRemoteConnection gave it.</summary>
  [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ITunnelServiceCallback))]
  public interface ITunnelService
  {
    [OperationContract]
    Configuration InitRemoteConnection(int processId, string processName);

    [OperationContract]
    void KeepAlive(Guid id, int processId, string processName);

    [OperationContract]
    int ScpOpenW(Guid id, string device);

    [OperationContract]
    int ScpOpenAsync(Guid id, string device);

    [OperationContract]
    int ScpSend(Guid id, int handle, ushort length, byte[] buffer);

    [OperationContract]
    ScpReceiveData ScpReceive(Guid id, int handle, short timeout, ushort bufferLength);

    [OperationContract]
    ScpSendReceiveData ScpSendReceive(Guid id, int handle, uint sndLength, byte[] sndBuffer, uint rcvLength, byte[] rcvBuffer);

    [OperationContract]
    int ScpClose(Guid id, int handle);

    [OperationContract]
    int ScpGetErrno();

    [OperationContract]
    int SetSinecHWnd(Guid id, int handle, long hWnd);

    [OperationContract]
    int SetSinecHWndMsg(Guid id, int handle, long hWnd, ushort message);

    [OperationContract]
    int CheckDevOpen(Guid id, string device, int queryType);

    [OperationContract]
    int Ping();
  }

  /// <summary>
  /// Adds IClientChannel so a channel proxy can also be opened, closed and disposed.
  /// </summary>
  public interface ITunnelServiceChannel : ITunnelService, IClientChannel
  {
  }

  public interface ITunnelServiceCallback
  {
    /// <summary>
    /// The call is one-way, so the server does not wait for the client to handle the event.
    /// </summary>
    [OperationContract(IsOneWay = true)]
    void OnSinecHwdEventReceived(int handle, long hWnd, ushort message, int wParam, int lParam);
  }
}
