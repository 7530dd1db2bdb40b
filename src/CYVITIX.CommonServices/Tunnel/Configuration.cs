namespace CYVITIX.CommonServices.Tunnel
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.Serialization;

  using CommonInterfaces.Tunnel;

  /// <summary>The tunnel configuration. A new one holds the defaults: every section present, every endpoint inactive.</summary>
  [DataContract]
  public class Configuration : IConfiguration
  {
    [DataMember]
    public Guid Id { get; set; }

    [DataMember]
    public EndPoints EndPoints { get; set; } = new EndPoints();

    [DataMember]
    public SystemConfiguration System { get; set; } = new SystemConfiguration();

    IEndPoints IConfiguration.EndPoints => EndPoints;

    ISystemConfiguration IConfiguration.System => System;
  }

  [DataContract]
  public class EndPoints : IEndPoints
  {
    [DataMember]
    public TcpEndPoint Tcp { get; set; } = new TcpEndPoint();

    [DataMember]
    public HttpsEndPoint Https { get; set; } = new HttpsEndPoint();

    [DataMember]
    public AzureEndPoint Azure { get; set; } = new AzureEndPoint();

    ITcpEndPoint IEndPoints.Tcp => Tcp;

    IHttpsEndPoint IEndPoints.Https => Https;

    IAzureEndPoint IEndPoints.Azure => Azure;
  }

  [DataContract]
  public class TcpEndPoint : ITcpEndPoint
  {
    [DataMember]
    public bool Active { get; set; }

    [DataMember]
    public string HostName { get; set; }

    [DataMember]
    public int Port { get; set; }
  }

  [DataContract]
  public class HttpsEndPoint : IHttpsEndPoint
  {
    [DataMember]
    public bool Active { get; set; }

    [DataMember]
    public string Url { get; set; }
  }

  [DataContract]
  public class AzureEndPoint : IAzureEndPoint
  {
    [DataMember]
    public bool Active { get; set; }

    [DataMember]
    public string ServiceNamespace { get; set; }

    [DataMember]
    public string ServicePath { get; set; }

    [DataMember]
    public string SharedSecretProvider { get; set; }

    [DataMember]
    public string SharedSecretValue { get; set; }
  }

  [DataContract]
  public class SystemConfiguration : ISystemConfiguration
  {
    [DataMember]
    public List<UserAuthentication> Authentications { get; set; } = new List<UserAuthentication>();

    [DataMember]
    public int ReconnectTimeout { get; set; } = 30;

    IEnumerable<IUserAuthentication> ISystemConfiguration.Authentications => Authentications;
  }

  [DataContract]
  public class UserAuthentication : IUserAuthentication
  {
    [DataMember]
    public string UserId { get; set; }

    [DataMember]
    public string Thumbprint { get; set; }
  }
}
