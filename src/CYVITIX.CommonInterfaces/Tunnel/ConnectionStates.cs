/*
 * State of a connection, and which configured endpoint kind carries it.
 */
namespace CYVITIX.CommonInterfaces.Tunnel
{
  public enum ConnectionStates
  {
    Disconnected,
    Connected,
    Faulted
  }

  public enum EndpointTypes
  {
    Tcp,
    Https,
    Azure
  }
}
