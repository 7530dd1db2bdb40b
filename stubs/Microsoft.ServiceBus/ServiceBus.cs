// Stand-in for the Azure Service Bus relay client library (Microsoft.ServiceBus), which NuGet does not serve:
// the members that the tunnel client calls. The relay is a cloud service that can't be had here, so the
// namespace of a relay address names the host (and port) that listens for it, and NetTcpRelayBinding carries
// the contract straight over TCP to that host.
namespace Microsoft.ServiceBus
{
  using System;
  using System.ServiceModel.Channels;
  using System.ServiceModel.Description;
  using System.ServiceModel.Dispatcher;

  public static class ServiceBusEnvironment
  {
    public static Uri CreateServiceUri(string scheme, string serviceNamespace, string servicePath)
    {
      return new Uri(scheme + "://" + serviceNamespace + "/" + servicePath.Trim('/') + "/");
    }
  }

  public class NetTcpRelayBinding : Binding
  {
    private readonly RelayTransportBindingElement m_Transport = new RelayTransportBindingElement();

    public int MaxBufferSize
    {
      get => m_Transport.MaxBufferSize;
      set => m_Transport.MaxBufferSize = value;
    }

    public long MaxReceivedMessageSize
    {
      get => m_Transport.MaxReceivedMessageSize;
      set => m_Transport.MaxReceivedMessageSize = value;
    }

    public override string Scheme => m_Transport.Scheme;

    public override BindingElementCollection CreateBindingElements()
    {
      return new BindingElementCollection { new BinaryMessageEncodingBindingElement(), m_Transport.Clone() };
    }

    private class RelayTransportBindingElement : TcpTransportBindingElement
    {
      public RelayTransportBindingElement()
      {
      }

      private RelayTransportBindingElement(RelayTransportBindingElement other)
        : base(other)
      {
      }

      public override string Scheme => "sb";

      public override BindingElement Clone()
      {
        return new RelayTransportBindingElement(this);
      }
    }
  }

  public class TokenProvider
  {
    private readonly string m_KeyName;

    private readonly string m_Key;

    private TokenProvider(string keyName, string key)
    {
      m_KeyName = keyName;
      m_Key = key;
    }

    public static TokenProvider CreateSharedAccessSignatureTokenProvider(string keyName, string sharedAccessKey)
    {
      return new TokenProvider(keyName, sharedAccessKey);
    }
  }

  /// <summary>Holds the token provider of a relay client endpoint; the stand-in relay asks for no token.</summary>
  public class TransportClientEndpointBehavior : IEndpointBehavior
  {
    public TokenProvider TokenProvider { get; set; }

    public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
    {
    }

    public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
    {
    }

    public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
    {
    }

    public void Validate(ServiceEndpoint endpoint)
    {
    }
  }
}
