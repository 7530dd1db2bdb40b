/*
 * State of one outgoing connection as reported to the statistic service: owning process, state,
 * S7DOS handles, endpoint kind, remote address, client Id and error code.
 */
namespace CYVITIX.CommonInterfaces
{
  using System;
  using System.Collections.Generic;

  using Tunnel;

  public interface IConnectionStateInfo
  {
    int ProcessId { get; }

    string ProcessName { get; }

    ConnectionStates State { get; }

    List<int> S7DosHandles { get; }

    DateTime Timestamp { get; }

    EndpointTypes EndpointType { get; }

    string RemoteAddress { get; }

    Guid ClientID { get; }

    int ErrorCode { get; }
  }
}
