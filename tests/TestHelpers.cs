namespace CYVITIX.ServiceAgents.Tests
{
  using System;
  using System.IO;
  using System.Linq;
  using System.Runtime.InteropServices;
  using System.Runtime.Serialization;
  using System.Text;
  using System.Threading;
  using System.Xml;

  using CommonInterfaces;
  using CommonServices;
  using CommonServices.Tunnel;

  using S7TunnelServer;

  internal static class TestHelpers
  {
    public const string RelayNamespace = "localhost:8741";

    /// <summary>
    /// Lazy opens the host once, even when test classes start in parallel; it stays open for the
    /// whole run.
    /// </summary>
    private static readonly Lazy<object> s_Server = new Lazy<object>(() => Program.StartTunnelService(ConfigurationServiceAgent.CurrentInstance.GetClientConfiguration().EndPoints.Tcp.Port, RelayNamespace));

    /// <summary>The agent, with the tunnel stand-in up on the port of the shipped settings file and on the relay address.</summary>
    public static TunnelServiceAgent Agent()
    {
      _ = s_Server.Value;
      return TunnelServiceAgent.CurrentInstance;
    }

    /// <summary>The server's record of the client that has the device open.</summary>
    public static TunnelClient ClientWith(string device)
    {
      return TunnelService.Clients.Single(client => client.Handles.Values.Any(handle => handle.Device == device));
    }

    /// <summary>What the statistic pipe would carry: the data contract, written and read as the interface, with the message changed on the way if asked.</summary>
    public static IConnectionStateInfo OverThePipe(ConnectionStateInfo info, Func<string, string> onTheWay = null)
    {
      // The declared type is the interface, so the concrete type's name is written by the
      // resolver.
      DataContractSerializer serializer = new DataContractSerializer(typeof(IConnectionStateInfo), new DataContractSerializerSettings { DataContractResolver = new TunnelServicesTypeResolver() });
      StringBuilder message = new StringBuilder();
      using (XmlWriter writer = XmlWriter.Create(message)) serializer.WriteObject(writer, info);
      string received = onTheWay == null ? message.ToString() : onTheWay(message.ToString());
      using (XmlReader reader = XmlReader.Create(new StringReader(received))) return (IConnectionStateInfo)serializer.ReadObject(reader);
    }

    /// <summary>Runs the callback in a new application domain, so with a new agent; its results are the domain's data.</summary>
    public static AppDomain RunInNewDomain(CrossAppDomainDelegate callback)
    {
      // Same setup as this domain, so the new domain finds the same folder, the same settings file
      // and the same assemblies.
      AppDomain domain = AppDomain.CreateDomain("fresh agent", null, AppDomain.CurrentDomain.SetupInformation);
      domain.DoCallBack(callback);
      return domain;
    }

    /// <summary>
    /// The field order must match the Win32 MSG structure that PeekMessageW fills; its point is
    /// split into X and Y.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
      public IntPtr HWnd;
      public uint Message;
      public IntPtr WParam;
      public IntPtr LParam;
      public uint Time;
      public int X;
      public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool PeekMessageW(out Msg msg, IntPtr hWnd, uint filterMin, uint filterMax, uint remove);

    /// <summary>The next message that reaches the window within two seconds, or null.</summary>
    public static uint? NextMessage(long window)
    {
      // The sleep also runs after the last try, so the wait totals 40 × 50 = 2000 ms.
      for (int i = 0; i < 40; i++, Thread.Sleep(50))
      {
        // The last argument, 1, removes the message, so each one is seen once; the filter 0, 0
        // accepts any message.
        if (PeekMessageW(out Msg msg, new IntPtr(window), 0, 0, 1)) return msg.Message;
      }

      return null;
    }
  }
}
