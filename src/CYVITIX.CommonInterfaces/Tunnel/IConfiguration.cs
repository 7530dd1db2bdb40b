/*
 * Read-only view of the client configuration: an Id, one endpoint entry per kind (TCP, HTTPS,
 * Azure relay) and system settings. Each endpoint has an Active flag beside its own address data:
 * host and port, URL, or relay namespace, path and shared secret. The system part holds the user
 * authentications, each a user Id with a thumbprint, and the reconnect timeout.
 */
namespace CYVITIX.CommonInterfaces.Tunnel
{
  using System;
  using System.Collections.Generic;

  public interface IConfiguration
  {
    Guid Id { get; }

    IEndPoints EndPoints { get; }

    ISystemConfiguration System { get; }
  }

  public interface IEndPoints
  {
    ITcpEndPoint Tcp { get; }

    IHttpsEndPoint Https { get; }

    IAzureEndPoint Azure { get; }
  }

  public interface ITcpEndPoint
  {
    bool Active { get; }

    string HostName { get; }

    int Port { get; }
  }

  public interface IHttpsEndPoint
  {
    bool Active { get; }

    string Url { get; }
  }

  public interface IAzureEndPoint
  {
    bool Active { get; }

    string ServiceNamespace { get; }

    string ServicePath { get; }

    string SharedSecretProvider { get; }

    string SharedSecretValue { get; }
  }

  public interface ISystemConfiguration
  {
    IEnumerable<IUserAuthentication> Authentications { get; }

    /// <summary>Seconds; the agent sends a keep-alive every half of it.</summary>
    int ReconnectTimeout { get; }
  }

  public interface IUserAuthentication
  {
    string UserId { get; }

    string Thumbprint { get; }
  }
}
