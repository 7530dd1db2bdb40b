namespace CYVITIX.ServiceAgents.Tests
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Runtime.Serialization;
  using System.Text;
  using System.Threading;

  using CommonInterfaces;
  using CommonInterfaces.Tunnel;
  using CommonServices.Tunnel;

  using CYVITIX.TunnelBasics.TunnelService;

  using S7TunnelServer;

  using Xunit;

  using static TestHelpers;

  public class ConfigurationTests
  {
    [Fact]
    public void WithoutSettingsFileTheAgentComesUpWithDefaultsAndOpenFailsWith928()
    {
      string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationServiceAgent.ClientConfigurationFileName);
      // The file is moved rather than deleted, so the finally block can put it back even if an
      // assertion throws.
      File.Move(file, file + ".away");
      try
      {
        // A new domain gives a CurrentInstance that reads the settings now, while the file is
        // away; the agent in this domain may already have read them.
        AppDomain domain = RunInNewDomain(OpenWithoutSettings);
        Assert.Equal(-1, domain.GetData("open"));
        Assert.Equal(928, domain.GetData("errno"));
        Assert.Contains("All known channels are disabled", (string)domain.GetData("trace"));
      }
      finally
      {
        File.Move(file + ".away", file);
      }
    }

    private static void OpenWithoutSettings()
    {
      StringWriter trace = new StringWriter();
      // The listener is added before CurrentInstance is first touched, so anything the agent
      // traces while it starts up reaches the StringWriter.
      Trace.Listeners.Add(new TextWriterTraceListener(trace));
      TunnelServiceAgent agent = TunnelServiceAgent.CurrentInstance;
      AppDomain.CurrentDomain.SetData("open", agent.ScpOpenW("PLC1"));
      AppDomain.CurrentDomain.SetData("errno", agent.ScpGetErrno());
      // Flushes the listener's buffered output into the StringWriter before the text is read.
      Trace.Flush();
      AppDomain.CurrentDomain.SetData("trace", trace.ToString());
    }

    [Fact]
    public void ConnectionStateInfoTravelsAsTheInterface()
    {
      ConnectionStateInfo sent = new ConnectionStateInfo
      {
        ProcessId = 7, ProcessName = "app", State = ConnectionStates.Faulted, S7DosHandles = new List<int> { 1, 4 }, Timestamp = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
        EndpointType = EndpointTypes.Azure, RemoteAddress = "sb://relay/S7Tunnel/", ClientID = Guid.NewGuid(), ErrorCode = 928
      };

      // IsType proves the resolver brought back the concrete class itself, not only something that
      // implements the interface.
      ConnectionStateInfo read = Assert.IsType<ConnectionStateInfo>(OverThePipe(sent));

      Assert.Equal(new object[] { sent.ProcessId, sent.ProcessName, sent.State, sent.Timestamp, sent.EndpointType, sent.RemoteAddress, sent.ClientID, sent.ErrorCode },
                   new object[] { read.ProcessId, read.ProcessName, read.State, read.Timestamp, read.EndpointType, read.RemoteAddress, read.ClientID, read.ErrorCode });
      // The handle list is compared element by element, apart from the scalar fields.
      Assert.Equal(sent.S7DosHandles, read.S7DosHandles);
    }

    [Fact]
    public void OnlyAProjectTypeOfTheDeclaredTypeIsReadBack()
    {
      ConnectionStateInfo sent = new ConnectionStateInfo();
      // The new name keeps the project prefix and a loaded assembly. ResolveName therefore finds
      // TcpEndPoint but rejects it because it is no IConnectionStateInfo, and the serializer
      // throws.
      Assert.Throws<SerializationException>(() => OverThePipe(sent, message => message.Replace(typeof(ConnectionStateInfo).FullName, typeof(TcpEndPoint).FullName)));
      const string OtherAssembly = "System.Data.OracleClient, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
      // The namespace now names an assembly that is not loaded. The next line checks that the
      // resolver failed without loading it to look.
      Assert.Throws<SerializationException>(() => OverThePipe(sent, message => message.Replace("\"CYVITIX.CommonServices\"", "\"" + OtherAssembly + "\"")));
      Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), assembly => assembly.GetName().Name == "System.Data.OracleClient");
    }
  }

  public class DeviceTests
  {
    /// <summary>
    /// Every test instance gets the same singleton agent; the first call to Agent also starts the
    /// server.
    /// </summary>
    private readonly TunnelServiceAgent m_Agent = Agent();

    [Fact]
    public void OpenGivesHandlesAndTheKeepAliveRuns()
    {
      int first = m_Agent.ScpOpenW("PLC-KEEPALIVE");
      int second = m_Agent.ScpOpenAsync("PLC-KEEPALIVE");
      Assert.True(first >= 0 && second >= 0 && first != second);

      TunnelClient client = ClientWith("PLC-KEEPALIVE");
      int keepAlives = client.KeepAlives;
      // Waits up to ten seconds for the first keep-alive, so that the timed count below starts
      // with the timer already running.
      Assert.True(SpinWait.SpinUntil(() => client.KeepAlives > keepAlives, 10000));
      keepAlives = client.KeepAlives;
      // ReconnectTimeout * 500 is the keep-alive period in milliseconds: 2 * 500 = 1000. Three
      // periods plus 300 ms of slack is 3300 ms, which should bring 3 keep-alives; the range 2 to
      // 4 allows for timer drift.
      Thread.Sleep(TunnelService.ReconnectTimeout * 500 * 3 + 300);
      Assert.InRange(client.KeepAlives - keepAlives, 2, 4);
    }

    [Fact]
    public void SentBytesComeBack()
    {
      int handle = m_Agent.ScpOpenW("PLC-LOOP");
      // Length 3 of a 4-byte buffer: the receive below shows that only the stated length travels.
      Assert.Equal(0, m_Agent.ScpSend(handle, 3, new byte[] { 1, 2, 3, 4 }));

      // The arguments are the handle, a timeout of 100 and a buffer of 64 bytes, which is larger
      // than the 3 queued bytes.
      ScpReceiveData received = m_Agent.ScpReceive(handle, 100, 64);
      Assert.Equal(new byte[] { 1, 2, 3 }, received.Data.Take(received.DataLength));

      // The loopback answers min(sndLength 2, rcvLength 64) = 2 bytes, taken from the front of the
      // 3-byte send buffer, so 5 and 6.
      ScpSendReceiveData answer = m_Agent.ScpSendReceive(handle, 2, new byte[] { 5, 6, 7 }, 64, new byte[64]);
      Assert.Equal(0, answer.OperationResult);
      Assert.Equal(2u, answer.DataLength);
      Assert.Equal(new byte[] { 5, 6 }, answer.Data);
    }

    [Fact]
    public void BufferOverTheLimitGives206WithoutCall()
    {
      // An agent that reached the server would add a client through InitRemoteConnection, so an
      // unchanged count means no call was made.
      int clients = TunnelService.Clients.Count;
      AppDomain domain = RunInNewDomain(SendTooMuch);
      Assert.Equal(-1, domain.GetData("send"));
      Assert.Equal(206, domain.GetData("errno"));
      Assert.Equal(clients, TunnelService.Clients.Count);
    }

    private static void SendTooMuch()
    {
      TunnelServiceAgent agent = TunnelServiceAgent.CurrentInstance;
      AppDomain.CurrentDomain.SetData("send", agent.ScpSend(0, 1, new byte[133119]));
      AppDomain.CurrentDomain.SetData("errno", agent.ScpGetErrno());
    }

    [Fact]
    public void CloseForgetsTheHandleAndErrnoIsTheServers()
    {
      int handle = m_Agent.ScpOpenW("PLC-CLOSE");
      Assert.Equal(1, m_Agent.CheckDevOpen("PLC-CLOSE", 0));

      // Nothing was sent on this handle, so the server finds an empty queue, fails and records 206
      // as the error that the agent's next ScpGetErrno returns.
      Assert.Equal(-1, m_Agent.ScpReceive(handle, 0, 64).OperationResult);
      Assert.Equal(206, m_Agent.ScpGetErrno());

      Assert.Equal(0, m_Agent.ScpClose(handle));
      Assert.Equal(0, m_Agent.CheckDevOpen("PLC-CLOSE", 0));
      // Sending on the closed handle fails, because the server no longer knows the handle.
      Assert.Equal(-1, m_Agent.ScpSend(handle, 1, new byte[1]));
    }

    [Fact]
    public void AgentCloseEndsTheKeepAliveAndTheNextOpenConnectsAnew()
    {
      m_Agent.ScpOpenW("PLC-BEFORE-CLOSE");
      TunnelClient before = ClientWith("PLC-BEFORE-CLOSE");

      m_Agent.Close();
      int keepAlives = before.KeepAlives;
      // Two keep-alive periods plus slack (2 * 500 * 2 + 300 = 2300 ms) pass with no keep-alive
      // after Close.
      Thread.Sleep(TunnelService.ReconnectTimeout * 500 * 2 + 300);
      Assert.Equal(keepAlives, before.KeepAlives);

      Assert.True(m_Agent.ScpOpenW("PLC-AFTER-CLOSE") >= 0);
      // A different client Id shows that the open after Close ran InitRemoteConnection again.
      Assert.NotEqual(before.Id, ClientWith("PLC-AFTER-CLOSE").Id);
    }
  }

  public class WindowTests
  {
    private readonly TunnelServiceAgent m_Agent = Agent();

    [Fact]
    public void DataOnAHandleReachesItsWindow()
    {
      int first = m_Agent.ScpOpenW("PLC-WINDOW");
      int second = m_Agent.ScpOpenW("PLC-WINDOW");
      Assert.Equal(0, m_Agent.SetSinecHWndMsg(first, 0x2001, 0x0402));
      Assert.Equal(0, m_Agent.SetSinecHWnd(second, 0x2002));

      m_Agent.ScpSend(first, 1, new byte[1]);
      // The server's callback makes the client post the message to the window; NextMessage polls
      // it for up to two seconds.
      Assert.Equal(0x0402u, NextMessage(0x2001));
      // Only the window of the handle that received data is told.
      Assert.Null(NextMessage(0x2002));

      m_Agent.ScpSend(second, 1, new byte[1]);
      Assert.Equal(0u, NextMessage(0x2002));
    }

    [Fact]
    public void AFaultTellsEveryWindowAndTheNextOpenConnectsAnew()
    {
      int handle = m_Agent.ScpOpenW("PLC-FAULT");
      Assert.Equal(0, m_Agent.SetSinecHWndMsg(handle, 0x3001, 0x0403));
      Guid before = ClientWith("PLC-FAULT").Id;

      // The server drops every client, as a restart would, so the agent's next call uses an Id the
      // server rejects with a fault.
      Program.ForgetClients();
      Assert.Equal(-1, m_Agent.ScpSend(handle, 1, new byte[1]));

      // After the fault, the test expects the agent to post each registered window's message, to
      // report 928, and to connect under a new Id on the next open.
      Assert.Equal(0x0403u, NextMessage(0x3001));
      Assert.Equal(928, m_Agent.ScpGetErrno());
      Assert.True(m_Agent.ScpOpenW("PLC-FAULT") >= 0);
      Assert.NotEqual(before, ClientWith("PLC-FAULT").Id);
    }
  }

  public class EndpointTests
  {
    private readonly TunnelServiceAgent m_Agent = Agent();

    [Fact]
    public void CheckConnectionNeedsAConfigurationWithAnActiveEndpoint()
    {
      // A null configuration is expected to give 206, and a new one, whose endpoints are all
      // inactive, to give 260.
      Assert.Equal(206, m_Agent.CheckConnection(null));
      Assert.Equal(260, m_Agent.CheckConnection(new Configuration()));
    }

    [Fact]
    public void CheckConnectionPingsOverTcpAndTheRelay()
    {
      Configuration tcp = new Configuration();
      tcp.EndPoints.Tcp = (TcpEndPoint)ConfigurationServiceAgent.CurrentInstance.GetClientConfiguration().EndPoints.Tcp;
      Assert.Equal(0, m_Agent.CheckConnection(tcp));

      Configuration relay = new Configuration();
      relay.EndPoints.Azure = new AzureEndPoint { Active = true, ServiceNamespace = RelayNamespace, ServicePath = Program.RelayServicePath };
      Assert.Equal(0, m_Agent.CheckConnection(relay));
    }

    [Fact]
    public void WhatTheSettingsFileLeavesOutKeepsItsDefault()
    {
      string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationServiceAgent.ClientConfigurationFileName);
      string shipped = File.ReadAllText(file);
      // The file has only an active TCP section. Reading it must still give a present System
      // section with ReconnectTimeout 30, and an endpoint the agent can ping.
      File.WriteAllText(file, "<Configuration xmlns=\"http://schemas.datacontract.org/2004/07/CYVITIX.CommonServices.Tunnel\"><EndPoints><Tcp><Active>true</Active>"
                              + "<HostName>localhost</HostName><Port>8740</Port></Tcp></EndPoints></Configuration>");
      try
      {
        IConfiguration read = ConfigurationServiceAgent.CurrentInstance.GetClientConfiguration();
        Assert.Equal(30, read.System.ReconnectTimeout);
        Assert.Equal(0, m_Agent.CheckConnection(read));
      }
      finally
      {
        File.WriteAllText(file, shipped);
      }
    }
  }

  public class StatisticTests
  {
    [Fact]
    public void OpenConnectionsAreTheHandlesOfTheReportedConnections()
    {
      StatisticService service = new StatisticService();
      // TunnelServiceState is static for the whole test process, so the list is emptied, under its
      // lock, before counting.
      lock (TunnelServiceState.Lock) TunnelServiceState.Current.ActiveConnections.Clear();

      // Each report goes through OverThePipe, so the service gets an object that has made the same
      // serialize-and-read round trip as a call over the named pipe.
      service.ReportNewOutgoingConnection(OverThePipe(new ConnectionStateInfo { ProcessId = 1, State = ConnectionStates.Connected, S7DosHandles = new List<int> { 0, 1 } }));
      service.ReportNewOutgoingConnection(OverThePipe(new ConnectionStateInfo { ProcessId = 2, State = ConnectionStates.Connected, S7DosHandles = new List<int> { 0 } }));
      // 2 handles of process 1 plus 1 of process 2 gives 3.
      Assert.Equal(3, Agent().CheckForOpenS7DosConnections());

      // A Disconnected report removes the entry for process 1 and does not add it back, which
      // leaves only the 1 handle of process 2.
      service.ReportChangedOutgoingConnection(OverThePipe(new ConnectionStateInfo { ProcessId = 1, State = ConnectionStates.Disconnected, S7DosHandles = new List<int>() }));
      Assert.Equal(1, Agent().CheckForOpenS7DosConnections());
    }
  }
}
