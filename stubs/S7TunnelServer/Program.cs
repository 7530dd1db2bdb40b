// Stand-in for the S7 tunnel server (see TunnelService.cs) and the statistic service, in one console program.
namespace S7TunnelServer
{
  using System;
  using System.ServiceModel;
  using System.ServiceModel.Description;
  using System.Threading;

  using CYVITIX.CommonInterfaces.Tunnel;
  using CYVITIX.CommonServices;
  using CYVITIX.ServiceAgents;
  using CYVITIX.TunnelBasics.TunnelService;

  using Microsoft.ServiceBus;

  public static class Program
  {
    public const string RelayServicePath = "S7Tunnel";

    /// <summary>Args: [relay namespace, the host:port that the relay endpoint listens on].</summary>
    public static void Main(string[] args)
    {
      Console.WriteLine("S7 tunnel server STAND-IN: loopback devices, not the real server.");
      int port = ConfigurationServiceAgent.CurrentInstance.GetClientConfiguration().EndPoints.Tcp.Port;
      StartTunnelService(port, args.Length > 0 ? args[0] : null);
      try
      {
        StartStatisticService();
      }
      catch (Exception e)
      {
        TunnelService.Log("statistic service not hosted <" + e.Message + ">");
      }

      TunnelService.Log("Enter 'forget' to forget every client, as a restarted server would.");
      for (string line = Console.ReadLine(); ; line = Console.ReadLine())
      {
        if (line == null) Thread.Sleep(Timeout.Infinite);
        if (line.Trim() == "forget") ForgetClients();
      }
    }

    public static void ForgetClients()
    {
      TunnelService.ForgetClients();
      TunnelService.Log("every client forgotten");
    }

    public static ServiceHost StartTunnelService(int port, string relayNamespace)
    {
      ServiceHost host = new ServiceHost(typeof(TunnelService));
      host.AddServiceEndpoint(typeof(ITunnelService),
                              new NetTcpBinding(SecurityMode.None) { MaxBufferSize = 133118, MaxReceivedMessageSize = 133118 },
                              "net.tcp://localhost:" + port + "/S7Tunnel");
      if (relayNamespace != null)
      {
        host.AddServiceEndpoint(typeof(ITunnelService),
                                new NetTcpRelayBinding { MaxBufferSize = 133118, MaxReceivedMessageSize = 133118 },
                                ServiceBusEnvironment.CreateServiceUri("sb", relayNamespace, RelayServicePath));
      }

      host.Open();
      foreach (ServiceEndpoint endpoint in host.Description.Endpoints) TunnelService.Log("listening on " + endpoint.Address);
      return host;
    }

    public static ServiceHost StartStatisticService()
    {
      ServiceHost host = new ServiceHost(new StatisticService());
      ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IStatisticService), new NetNamedPipeBinding(), "net.pipe://localhost/S7TunnelStatistic");
      foreach (OperationDescription operation in endpoint.Contract.Operations)
      {
        DataContractSerializerOperationBehavior behavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
        if (behavior == null) operation.Behaviors.Add(behavior = new DataContractSerializerOperationBehavior(operation));
        behavior.DataContractResolver = new TunnelServicesTypeResolver();
      }

      host.Open();
      TunnelService.Log("listening on " + endpoint.Address);
      return host;
    }
  }
}
