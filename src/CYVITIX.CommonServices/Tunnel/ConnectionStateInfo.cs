/*
 * Data contract that implements IConnectionStateInfo with settable properties, so a filled
 * instance can be sent through IStatisticService; all nine properties are data members.
 */
namespace CYVITIX.CommonServices.Tunnel
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.Serialization;

  using CommonInterfaces;
  using CommonInterfaces.Tunnel;

  [DataContract]
  public class ConnectionStateInfo : IConnectionStateInfo
  {
    [DataMember]
    public int ProcessId { get; set; }

    [DataMember]
    public string ProcessName { get; set; }

    [DataMember]
    public ConnectionStates State { get; set; }

    /// <summary>
    /// This list has no initializer, so it stays null until it is set.
    /// </summary>
    [DataMember]
    public List<int> S7DosHandles { get; set; }

    [DataMember]
    public DateTime Timestamp { get; set; }

    [DataMember]
    public EndpointTypes EndpointType { get; set; }

    [DataMember]
    public string RemoteAddress { get; set; }

    [DataMember]
    public Guid ClientID { get; set; }

    [DataMember]
    public int ErrorCode { get; set; }
  }
}
