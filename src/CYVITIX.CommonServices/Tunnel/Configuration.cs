/*
 * Data contracts for the tunnel client's settings. A Configuration holds an Id, the EndPoints with
 * a TCP, an HTTPS and an Azure relay section, and a SystemConfiguration with user authentications
 * and a reconnect timeout. Each class meets its CommonInterfaces.Tunnel interface through explicit
 * members that return the same concrete objects, so a section replaced through a setter shows
 * through the interface at once. Every class with nested parts has its constructor call its
 * [OnDeserializing] method, which keeps the defaults in one place for both paths.
 */
namespace CYVITIX.CommonServices.Tunnel
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.Serialization;

  using CommonInterfaces.Tunnel;

  /// <summary>
  /// The tunnel configuration. A new one holds the defaults: every section present, every endpoint inactive. So does a
  /// read one, for what its message leaves out: the serializer runs no constructor, only the OnDeserializing methods.
  /// </summary>
  [DataContract]
  public class Configuration : IConfiguration
  {
    /// <summary>
    /// SetDefaults ignores its StreamingContext, so passing default here is harmless and
    /// construction gets exactly what deserialization gets.
    /// </summary>
    public Configuration() => SetDefaults(default);

    [DataMember]
    public Guid Id { get; set; }

    [DataMember]
    public EndPoints EndPoints { get; set; }

    [DataMember]
    public SystemConfiguration System { get; set; }

    /// <summary>
    /// Returns the EndPoints object itself, not a copy, and gives null if the setter was given
    /// null.
    /// </summary>
    IEndPoints IConfiguration.EndPoints => EndPoints;

    ISystemConfiguration IConfiguration.System => System;

    /// <summary>
    /// Runs before any member is read, so a member present in the message overwrites these objects
    /// and an absent one keeps them. A section that is present is built anew by the serializer,
    /// which then runs that section's own OnDeserializing.
    /// </summary>
    [OnDeserializing]
    private void SetDefaults(StreamingContext context)
    {
      EndPoints = new EndPoints();
      System = new SystemConfiguration();
    }
  }

  [DataContract]
  public class EndPoints : IEndPoints
  {
    public EndPoints() => SetDefaults(default);

    [DataMember]
    public TcpEndPoint Tcp { get; set; }

    [DataMember]
    public HttpsEndPoint Https { get; set; }

    [DataMember]
    public AzureEndPoint Azure { get; set; }

    ITcpEndPoint IEndPoints.Tcp => Tcp;

    IHttpsEndPoint IEndPoints.Https => Https;

    IAzureEndPoint IEndPoints.Azure => Azure;

    [OnDeserializing]
    private void SetDefaults(StreamingContext context)
    {
      Tcp = new TcpEndPoint();
      Https = new HttpsEndPoint();
      Azure = new AzureEndPoint();
    }
  }

  /// <summary>
  /// Has no defaults of its own: a new endpoint, or one read with no fields, is inactive with a
  /// null HostName and Port 0.
  /// </summary>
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
    public SystemConfiguration() => SetDefaults(default);

    [DataMember]
    public List<UserAuthentication> Authentications { get; set; }

    [DataMember]
    public int ReconnectTimeout { get; set; }

    /// <summary>
    /// The list is exposed through IEnumerable covariance as a reference conversion with no copy,
    /// so later changes to the list show through the interface.
    /// </summary>
    IEnumerable<IUserAuthentication> ISystemConfiguration.Authentications => Authentications;

    [OnDeserializing]
    private void SetDefaults(StreamingContext context)
    {
      Authentications = new List<UserAuthentication>();
      // WhatTheSettingsFileLeavesOutKeepsItsDefault reads a file with no System section and
      // expects this 30.
      ReconnectTimeout = 30;
    }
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
