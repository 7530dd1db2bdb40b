/*
 * Keeps one process-wide duplex WCF channel to a remote tunnel service and routes the Scp* calls
 * (open, send, receive, close, error query, window registration) through it. Each public call goes
 * through InvokeActionOnChannel, which uses PrepareChannel to open the channel on demand. Open
 * serializes openings, registers this process with InitRemoteConnection and starts a one-shot
 * keep-alive timer. Channel fault events and communication errors lead to HandleFaultedEvent,
 * which tears the channel down, informs registered windows through the shared callback and resets
 * state to NotReady. Connection changes are reported to StatisticServiceAgent through one shared
 * ConnectionStateInfo object.
 */
namespace CYVITIX.ServiceAgents
{
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;
  using System.Runtime.Serialization;
  using System.Security.Cryptography.X509Certificates;
  using System.ServiceModel;
  using System.ServiceModel.Description;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Timers;

  using CommonInterfaces;

  using CommonServices;
  using CommonServices.Tunnel;

  using Microsoft.ServiceBus;

  using CYVITIX.TunnelBasics;
  using CYVITIX.TunnelBasics.Trace;
  using CYVITIX.TunnelBasics.TunnelService;
  using CYVITIX.TunnelBasics.WindowsCredential;

  using ConnectionStates = CYVITIX.CommonInterfaces.Tunnel.ConnectionStates;
  using EndpointTypes = CYVITIX.CommonInterfaces.Tunnel.EndpointTypes;
  using IConfiguration = CYVITIX.CommonInterfaces.Tunnel.IConfiguration;
  using IUserAuthentication = CYVITIX.CommonInterfaces.Tunnel.IUserAuthentication;
  using Timer = System.Timers.Timer;

  /// <summary>
  /// Process-wide agent reached only through CurrentInstance. The State property drives every
  /// decision about whether a call may use m_Channel or must first open it.
  /// </summary>
  public class TunnelServiceAgent
  {
    /// <summary>
    /// Guards the lazy creation of s_CurrentInstance in CurrentInstance.
    /// </summary>
    private static readonly object s_LockObjectCurrentInstance = new object();

    private static TunnelServiceAgent s_CurrentInstance;

    /// <summary>
    /// Client configuration read once in the constructor. If loading fails, it falls back to a
    /// default Configuration, so it is never null after construction.
    /// </summary>
    private readonly Configuration m_Configuration;

    private readonly int m_ProcessId;

    private readonly string m_ProcessName;

    /// <summary>
    /// Server-side configuration returned by InitRemoteConnection. Its Id identifies this client in
    /// every remote call. StopKeepAlive sets it back to null.
    /// </summary>
    private Configuration m_ServerConfiguration;

    private readonly TraceManaged m_Trace;

    /// <summary>
    /// Single callback object shared by every channel this class creates. HandleFaultedEvent also
    /// calls it directly to notify registered windows.
    /// </summary>
    private readonly ITunnelServiceCallback m_CallbackInstance = new TunnelServiceCallback();

    /// <summary>
    /// Serializes changes to m_Channel, the keep-alive timer, m_WindowsToInform and the handle list
    /// in m_ConnectionInfo.
    /// </summary>
    private readonly object m_LockObject = new object();

    private ITunnelServiceChannel m_Channel;

    /// <summary>
    /// One mutable object reused for every statistics report. Fields are changed in place and then
    /// passed to ReportChangedOutgoingConnection.
    /// </summary>
    private ConnectionStateInfo m_ConnectionInfo;

    private readonly StatisticServiceAgent m_StatServiceAgent;

 
    /// <summary>
    /// Allows only one Open at a time, so concurrent callers cannot create two channels.
    /// </summary>
    private readonly SemaphoreSlim m_OpenSemaphore = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Local error number returned by ScpGetErrno while the channel is not Ready.
    /// InvokeActionOnChannel resets it to 0 before each remote action.
    /// </summary>
    private int m_LastErrorNumber;

    /// <summary>
    /// Windows registered by SetSinecHWnd or SetSinecHWndMsg, keyed by dll handle. They are
    /// notified on a channel fault and then cleared.
    /// </summary>
    private readonly ConcurrentDictionary<int, ScpHandleData> m_WindowsToInform;

    /// <summary>
    /// Lifecycle of the agent. NotReady and Ready are stable. Opening is set by the channel's
    /// Opening event during Open. Disposed blocks further opens.
    /// </summary>
    enum AgentState
    {
      None,
      NotReady,
      Opening,
      Ready,
      Disposed
    }

    private AgentState State { get; set; }

    /// <summary>
    /// Kind of request passed to PrepareChannel. Open, OpenAsync and CheckDevOpen may open a
    /// channel from NotReady; the others fail in that state.
    /// </summary>
    enum Commands
    {
      Open,
      OpenAsync,
      Close,
      CheckDevOpen,
      Send,
      Receive,
      SendReceive,
      GetError,
      SetSinecHwnd,
      SetSinecHwndMsg,
    }

    /// <summary>
    /// Record for one registered window: its dll handle, the window handle to notify, the user data
    /// passed back with the notification, and the last error set on a fault.
    /// </summary>
    private class ScpHandleData
    {
      public int S7DosHandle { get; set; }

      public long HiddenWindowHandle { get; set; }

      public ushort UserData { get; set; }

      public AgentState State { get; set; }

      public int LastError { get; set; }
    }

    /// <summary>
    /// Double-checked lazy creation. The outer null test avoids the lock after the first call, and
    /// the inner test stops two threads that both passed the outer test from creating two
    /// instances.
    /// </summary>
    public static TunnelServiceAgent CurrentInstance
    {
      get
      {
        if (s_CurrentInstance == null)
        {
          lock (s_LockObjectCurrentInstance)
          {
            if (s_CurrentInstance == null)
            {
              s_CurrentInstance = new TunnelServiceAgent();
            }
          }
        }

        return s_CurrentInstance;
      }
    }

    /// <summary>
    /// Makes sure every operation of the contract has a DataContractSerializerOperationBehavior,
    /// adding one if absent, and gives it a TunnelServicesTypeResolver so that resolver maps the
    /// types exchanged with the service.
    /// </summary>
    private static void SetTypeResolver(ContractDescription contract)
    {
      foreach (OperationDescription operation in contract.Operations)
      {
        DataContractSerializerOperationBehavior behavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
        if (behavior == null)
        {
          behavior = new DataContractSerializerOperationBehavior(operation);
          operation.Behaviors.Add(behavior);
        }

        behavior.DataContractResolver = new TunnelServicesTypeResolver();
      }
    }

    /// <summary>
    /// Private so that CurrentInstance is the only way to get an agent. Configuration is loaded
    /// before CreateNewConnectionInfoObject, because that method reads the endpoint settings.
    /// </summary>
    private TunnelServiceAgent()
    {
      m_Trace = TraceManaged.GetTrace();
      m_WindowsToInform = new ConcurrentDictionary<int, ScpHandleData>();
      // Process lookup failures are ignored, leaving id 0 and a null name, which are then sent to
      // the server and statistics as they are.
      try
      {
        m_ProcessId = Process.GetCurrentProcess().Id;
        m_ProcessName = Process.GetCurrentProcess().ProcessName;
      }
      catch (Exception)
      {
      }

      try
      {
        m_Configuration = ConfigurationServiceAgent.CurrentInstance.GetClientConfiguration() as Configuration;

        if (m_Configuration == null)
        {
          m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent ctor GetClientConfiguration failed.");
          m_Configuration = new Configuration();
          m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent ctor use defaults configuration");
        }
      }
      catch (Exception e)
      {
        m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent ctor <" + e.Message + ">");
        m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent ctor use empty configuration");
        m_Configuration = new Configuration();
      }

      // Starts in NotReady with a Disconnected connection info. No channel is opened until the
      // first call that needs one.
      CreateNewConnectionInfoObject();
      m_StatServiceAgent = new StatisticServiceAgent();
      State = AgentState.NotReady;
    }

    /// <summary>
    /// Only marks the agent Disposed. Open and PrepareChannel then refuse work and return -1. The
    /// channel itself is not closed here.
    /// </summary>
    public void Dispose()
    {
      State = AgentState.Disposed;
    }

    /// <summary>
    /// Clears the server configuration and stops the keep-alive timer under m_LockObject. The
    /// handler is detached so a timer that is still firing does not call back into the agent.
    /// </summary>
    private void StopKeepAlive()
    {
      try
      {
        lock (m_LockObject)
        {
          m_ServerConfiguration = null;

          if (m_KeepAlivetimer == null) return;

          m_KeepAlivetimer.Close();
          m_KeepAlivetimer.Elapsed -= OnKeepAlivetimerElapsed;
          m_KeepAlivetimer = null;
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// State goes to NotReady first so a pending keep-alive tick returns early. Then the timer
    /// stops, the Disconnected state is reported, the channel is closed and statistics are closed.
    /// </summary>
    public void Close()
    {
      m_Trace.Trace(TraceLevel.Error, ">> S7TunnelServiceAgent.Close() started");

      State = AgentState.NotReady;
      StopKeepAlive();
      CleanUpOnClose();
      DestroyChannel();
      m_StatServiceAgent.Close();

      m_Trace.Trace(TraceLevel.Error, "<< S7TunnelServiceAgent.Close() finished");
    }

    /// <summary>
    /// Builds fresh connection info for statistics. The remote address comes from the first active
    /// endpoint checked in the order Tcp, Https, Azure. If none is active, EndpointType and
    /// RemoteAddress stay unset.
    /// </summary>
    private void CreateNewConnectionInfoObject()
    {
      m_ConnectionInfo = new ConnectionStateInfo
      {
        ProcessId = m_ProcessId,
        ProcessName = m_ProcessName,
        State = ConnectionStates.Disconnected,
        S7DosHandles = new List<int>(),
        Timestamp = DateTime.UtcNow
      };

      if (m_Configuration.EndPoints.Tcp.Active)
      {
        m_ConnectionInfo.EndpointType = EndpointTypes.Tcp;
        m_ConnectionInfo.RemoteAddress = m_Configuration.EndPoints.Tcp.HostName + ":" + m_Configuration.EndPoints.Tcp.Port;
      }
      else if (m_Configuration.EndPoints.Https.Active)
      {
        m_ConnectionInfo.EndpointType = EndpointTypes.Https;
        m_ConnectionInfo.RemoteAddress = m_Configuration.EndPoints.Https.Url;
      }
      else if (m_Configuration.EndPoints.Azure.Active)
      {
        m_ConnectionInfo.EndpointType = EndpointTypes.Azure;
        Uri serviceUri = ServiceBusEnvironment.CreateServiceUri("sb",
                                                                m_Configuration.EndPoints.Azure.ServiceNamespace,
                                                                m_Configuration.EndPoints.Azure.ServicePath);
        m_ConnectionInfo.RemoteAddress = serviceUri.AbsoluteUri;
      }
    }

    /// <summary>
    /// Checked again inside the lock so that two callers, for example a fault event and Close,
    /// cannot both close and detach the same channel.
    /// </summary>
    private void DestroyChannel()
    {
      if (m_Channel == null) return;

      lock (m_LockObject)
      {
        if (m_Channel == null) return;
        
        try
        {
          // A faulted WCF channel cannot be closed gracefully, so it is aborted instead.
          if (m_Channel.State != CommunicationState.Faulted)
          {
            m_Channel.Close();
          }
          else
          {
            m_Channel.Abort();
          }
        }
        catch (Exception ex)
        {
          if (ex.IsFatal())
          {
            throw;
          }
        }

        // Handlers are detached before dropping the reference so a late Closed or Faulted event
        // from this channel no longer changes the agent's State.
        m_Channel.Opening -= OnChannelOpening;
        m_Channel.Opened -= OnChannelOpened;
        m_Channel.Faulted -= OnChannelFaulted;
        m_Channel.Closed -= OnChannelClosed;

        m_Channel = null;
      }
    }

    /// <summary>
    /// Tears down the channel and resets the agent after a fault or communication error. Windows
    /// are only notified when the agent had been Ready, so a failed open does not send
    /// notifications.
    /// </summary>
    private void HandleFaultedEvent()
    {
      try
      {
        lock (m_LockObject)
        {
          var oldState = State;
          m_Trace.Trace(TraceLevel.Error, "TunnelServiceAgent.HandleFaultedEvent destroy the channel");
          DestroyChannel();

          m_Trace.Trace(TraceLevel.Error, "TunnelServiceAgent.HandleFaultedEvent set state to not ready");
          State = AgentState.NotReady;

          //inform client agents
          if (oldState == AgentState.Ready)
          {
            m_Trace.Trace(TraceLevel.Error, "TunnelServiceAgent.HandleFaultedEvent inform all clients about faulted channel");
            m_LastErrorNumber = 928;
            foreach (ScpHandleData window in m_WindowsToInform.Values)
            {
              // Each registered window gets a notification through the shared callback with its
              // own window handle and user data and zeros for the other arguments. Its LastError
              // is set to 928.
              m_CallbackInstance.OnSinecHwdEventReceived(0, 
                                                         window.HiddenWindowHandle,
                                                         window.UserData,
                                                         0,
                                                         0); 
              window.LastError = 928;
            }
          }

          m_Trace.Trace(TraceLevel.Error, "TunnelServiceAgent.HandleFaultedEvent clear all handles");
          // Handles and window registrations are dropped because they belonged to the lost
          // channel. Statistics then see the Faulted state with ErrorCode 928.
          m_ConnectionInfo.S7DosHandles.Clear();
          m_ConnectionInfo.ErrorCode = 928;
          m_WindowsToInform.Clear();
          m_ConnectionInfo.State = ConnectionStates.Faulted;
        }

        m_StatServiceAgent.ReportChangedOutgoingConnection(m_ConnectionInfo);

        // Reset after the report, so later reports of the same shared object do not carry the
        // fault code.
        m_ConnectionInfo.ErrorCode = 0;
      }
      catch (Exception ex)
      {
        if (ex.IsFatal())
        {
          throw;
        }
      }
    }

    /// <summary>
    /// Unsecured net.tcp channel to host:port/S7Tunnel. Buffer and message size are 133118, the
    /// same limit the send and receive methods check before calling.
    /// </summary>
    private ITunnelServiceChannel CreateTcpServiceChannel(IConfiguration config)
    {
      InstanceContext instanceContext = new InstanceContext(m_CallbackInstance);
      NetTcpBinding binding = new NetTcpBinding(SecurityMode.None)
      {
        MaxBufferSize = 133118,
        MaxReceivedMessageSize = 133118
      };

      EndpointAddress endpoint = new EndpointAddress("net.tcp://" + config.EndPoints.Tcp.HostName + ":" + config.EndPoints.Tcp.Port + "/S7Tunnel");

      DuplexChannelFactory<ITunnelServiceChannel> channelFactory = new DuplexChannelFactory<ITunnelServiceChannel>(instanceContext, binding, endpoint);

      SetTypeResolver(channelFactory.Endpoint.Contract);

      return channelFactory.CreateChannel();
    }

    private ITunnelServiceChannel CreateServiceBusChannel(IConfiguration config)
    {
      InstanceContext instanceContext = new InstanceContext(m_CallbackInstance);

      NetTcpRelayBinding endpointBinding = new NetTcpRelayBinding { MaxBufferSize = 133118, MaxReceivedMessageSize = 133118 };

      Uri serviceUri = ServiceBusEnvironment.CreateServiceUri("sb", config.EndPoints.Azure.ServiceNamespace, config.EndPoints.Azure.ServicePath);

      DuplexChannelFactory<ITunnelServiceChannel> channelFactory = new DuplexChannelFactory<ITunnelServiceChannel>(instanceContext, endpointBinding, new EndpointAddress(serviceUri));
      channelFactory.Endpoint.Behaviors.Add(new TransportClientEndpointBehavior
      {
        TokenProvider = TokenProvider.CreateSharedAccessSignatureTokenProvider(config.EndPoints.Azure.SharedSecretProvider,
                                                                               config.EndPoints.Azure.SharedSecretValue)
      });

      SetTypeResolver(channelFactory.Endpoint.Contract);

      return channelFactory.CreateChannel();
    }

    /// <summary>
    /// HTTPS channel with transport security and a client certificate, using the default web proxy.
    /// The infinite ReceiveTimeout keeps an idle duplex channel from timing out on the receive
    /// side.
    /// </summary>
    private ITunnelServiceChannel CreateHttpsChannel(IConfiguration config)
    {
      var binding = new NetHttpsBinding(BasicHttpsSecurityMode.Transport) { ReceiveTimeout = TimeSpan.MaxValue, TransferMode = TransferMode.Buffered, MaxBufferSize = 133118, MaxReceivedMessageSize = 133118 };
      binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
      binding.UseDefaultWebProxy = true;

      var endpoint = new EndpointAddress("https://" + config.EndPoints.Https.Url + ":443/S7TunnelService/");

      var instanceContext = new InstanceContext(m_CallbackInstance);

      var channelFactory = new DuplexChannelFactory<ITunnelServiceChannel>(instanceContext, binding, endpoint);

      if (config.System.Authentications == null) throw new ArgumentException("Client Certificate could not be set, because System.Authentications is NULL");

      var currentUserName = Environment.UserName;
      // Picks the thumbprint of the first configured authentication whose UserId equals the
      // current Windows user name. With no match, thumbprint is null and the method throws below.
      var thumbprint = config.System.Authentications.Where(user => user.UserId.Equals(currentUserName)).Select(user => user.Thumbprint).FirstOrDefault();

      if (channelFactory.Credentials == null) throw new ArgumentException("Client Certificate could not be set, because credentials are NULL");

      if (thumbprint == null) throw new ArgumentException("Client Certificate is not configured!");

      try
      {
        //In order to interact with user-specific credentials their local certificate store must be accessed
        using (Impersionator.ImpersonateCurrentUser())
        {
          // Loaded from the CurrentUser personal store by thumbprint. Any failure, such as no
          // certificate with that thumbprint, is rethrown as ArgumentException.
          channelFactory.Credentials.ClientCertificate.SetCertificate(
            StoreLocation.CurrentUser,
            StoreName.My,
            X509FindType.FindByThumbprint,                              
            thumbprint);
        }
      }
      catch (Exception)
      {
        m_Trace.Trace(TraceLevel.Error, "Could not set Client-Certificate in Channel factory!");
        throw new ArgumentException("Could not set Client-Certificate in Channel factory!");
      }


      SetTypeResolver(channelFactory.Endpoint.Contract);

      return channelFactory.CreateChannel();
    }

    /// <summary>
    /// Builds a channel without event handlers. When several endpoints are active, the later checks
    /// overwrite the earlier ones, so Https wins over Azure and Azure over Tcp. With none active it
    /// throws RemoteDisableException.
    /// </summary>
    private ITunnelServiceChannel CreateTestServiceChannel(IConfiguration config)
    {
      ITunnelServiceChannel newChannel = null;

      if (config.EndPoints.Tcp.Active)
      {
        newChannel = CreateTcpServiceChannel(config);
      }

      if (config.EndPoints.Azure.Active)
      {
        newChannel = CreateServiceBusChannel(config);
      }

      if (config.EndPoints.Https.Active)
      {
        newChannel = CreateHttpsChannel(config);
      }

      if (newChannel == null)
        throw new RemoteDisableException("All known channels are disabled");

      return newChannel;
    }

    /// <summary>
    /// Same channel as CreateTestServiceChannel, but with the lifecycle events wired to this agent
    /// so faults and closes update State.
    /// </summary>
    private ITunnelServiceChannel CreateServiceChannel()
    {
      ITunnelServiceChannel newChannel = CreateTestServiceChannel(m_Configuration);

      newChannel.Opening += OnChannelOpening;
      newChannel.Opened += OnChannelOpened;
      newChannel.Faulted += OnChannelFaulted;
      newChannel.Closed += OnChannelClosed;

      return newChannel;
    }

    /// <summary>
    /// Creates the channel, opens it and registers this process with the server. Returns 0 on
    /// success, or -1 with m_LastErrorNumber 928 on any failure.
    /// </summary>
    private int CreateOpenChannel()
    {
      try
      {
        lock (m_LockObject)
        {
          m_Channel = CreateServiceChannel();
        }

        ManualResetEvent openFinished = new ManualResetEvent(false);
        int returnOpen = -1;
        // Open runs on a pool thread while this thread blocks on openFinished. The finally block
        // always sets the event, so WaitOne returns whether Open succeeds or throws. returnOpen
        // stays -1 unless Open completed.
        Task.Run(() =>
          {
            try
            {
              lock (m_LockObject)
              {
                m_Channel.Open();
              }

              returnOpen = 0;
            }
            catch (Exception e)
            {
              m_Trace.Trace(TraceLevel.Error, "TunnelServiceAgent.CreateOpenChannel Channel.Open exception<" + e.Message + ">");
            }
            finally
            {
              openFinished.Set();
            }
          });

        openFinished.WaitOne();
        if (returnOpen != 0)
        {
          m_LastErrorNumber = 928;
          return returnOpen;
        }

        // Server registration. The returned configuration's Id is sent with every later call, and
        // its ReconnectTimeout sets the keep-alive interval.
        m_ServerConfiguration = m_Channel.InitRemoteConnection(m_ProcessId, m_ProcessName);

        State = AgentState.Ready;
      }
      catch (Exception e)
      {
        m_Trace.Trace(TraceLevel.Error, "TunnelServiceAgent.CreateOpenChannel <" + e.Message + ">");
        m_LastErrorNumber = 928;
        return -1;
      }

      return 0;
    }

    /// <summary>
    /// Waits up to 72000 ms, 72 s, for any other opening to finish. After the wait, Ready returns 0
    /// at once, so a caller that queued behind a successful open does not open a second channel.
    /// </summary>
    private int Open()
    {
      if (!m_OpenSemaphore.Wait(72000))
      {
        m_Trace.Trace(TraceLevel.Error, "TunnelServiceAgent.Open timeout in WaitOne for OpenSemaphore");
        m_LastErrorNumber = 928;
        return -1;
      }

      try
      {
        switch (State)
        {
          case AgentState.Ready:
            return 0;

          case AgentState.Disposed:
            return -1;

          default:
            {
              int returnOpen = CreateOpenChannel();
              if (returnOpen == 0)
              {
                lock (m_LockObject)
                {
                  m_ConnectionInfo.ClientID = m_ServerConfiguration.Id;
                  m_ConnectionInfo.State = ConnectionStates.Connected;
                  m_StatServiceAgent.ReportChangedOutgoingConnection(m_ConnectionInfo);

                  // One-shot timer at ReconnectTimeout times 500 ms. For example, a
                  // ReconnectTimeout of 60 gives 30000 ms. OnKeepAlivetimerElapsed restarts it
                  // after each successful keep-alive.
                  m_KeepAlivetimer = new Timer
                  {
                    Interval = m_ServerConfiguration.System.ReconnectTimeout * 500,
                    AutoReset = false
                  };

                  m_KeepAlivetimer.Elapsed += OnKeepAlivetimerElapsed;

                  m_KeepAlivetimer.Start();
                }
              }
              return returnOpen;
            }
        }
      }
      finally
      {
        // Released in finally so an exception or early return cannot leave later Open calls
        // blocked until the 72 s timeout.
        m_OpenSemaphore.Release();
      }
    }
    /// <summary>
    /// Raised by the channel during m_Channel.Open. It puts the agent into Opening, which
    /// PrepareChannel and Wait4StableState wait on.
    /// </summary>
    private void OnChannelOpening(object sender, EventArgs e)
    {
      try
      {
        m_Trace.Trace(TraceLevel.Error, "TunnelServiceAgent.OnChannelOpening");

        State = AgentState.Opening;
      }
      catch (Exception ex)
      {
        if (ex.IsFatal())
        {
          throw;
        }
      }
    }

    private void OnChannelOpened(object sender, EventArgs e)
    {
      try
      {
        m_Trace.Trace(TraceLevel.Error, "TunnelServiceAgent.OnChannelOpened");
      }
      catch (Exception ex)
      {
        if (ex.IsFatal())
        {
          throw;
        }
      }
    }

    /// <summary>
    /// Empties the handle list and reports Disconnected. Exceptions are swallowed unless fatal, so
    /// Close and OnChannelClosed continue.
    /// </summary>
    private void CleanUpOnClose()
    {
      try
      {
        m_ConnectionInfo.S7DosHandles.Clear();
        m_ConnectionInfo.State = ConnectionStates.Disconnected;
        m_StatServiceAgent.ReportChangedOutgoingConnection(m_ConnectionInfo);
      }
      catch (Exception ex)
      {
        if (ex.IsFatal())
        {
          throw;
        }
      }
    }

    /// <summary>
    /// Raised when the channel closes, including through DestroyChannel before the handlers are
    /// detached.
    /// </summary>
    private void OnChannelClosed(object sender, EventArgs e)
    {
      m_Trace.Trace(TraceLevel.Error, "TunnelServiceAgent.OnChannelClosed");

      State = AgentState.NotReady;

      CleanUpOnClose();
    }
    
    /// <summary>
    /// Stops keep-alive before tearing down so the timer does not send on the dying channel.
    /// </summary>
    private void OnChannelFaulted(object sender, EventArgs e)
    {
      try
      {
        m_Trace.Trace(TraceLevel.Error, "TunnelServiceAgent.OnChannelFaulted");

        StopKeepAlive();

        HandleFaultedEvent();
      }
      catch (Exception ex)
      {
        m_Trace.Trace(TraceLevel.Error, "TunnelServiceAgent.OnChannelFaulted <" + ex + ">");
        if (ex.IsFatal())
        {
          throw;
        }
      }
    }

    private Timer m_KeepAlivetimer;

    /// <summary>
    /// Sends a keep-alive and restarts the one-shot timer only after success. If the state is not
    /// Ready, or a caught exception occurs, the timer is not restarted and keep-alive stops until
    /// the next Open.
    /// </summary>
    private void OnKeepAlivetimerElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
    {
      //send keep alive and restart timer
      try
      {
        if (State != AgentState.Ready) return;

        m_Channel.KeepAlive(m_ServerConfiguration.Id, m_ProcessId, m_ProcessName);

        if (m_KeepAlivetimer != null) m_KeepAlivetimer.Start();
      }
      catch (RemoteDisableException processingDeactivatedException)
      {
        m_Trace.Trace(TraceLevel.Error, "TunnelServiceAgent.OnKeepAlivetimerElapsed <" + processingDeactivatedException.Message + ">");
      }
      catch (TimeoutException timeoutEx)
      {
        m_Trace.Trace(TraceLevel.Error, "TunnelServiceAgent.OnKeepAlivetimerElapsed <" + timeoutEx.Message + ">");
      }
      catch (CommunicationException commEx)
      {
        m_Trace.Trace(TraceLevel.Error, "TunnelServiceAgent.OnKeepAlivetimerElapsed <" + commEx.Message + ">");
      }
    }
    
    /// <summary>
    /// Polls State in 1 ms sleeps, counting down timeoutMs once per loop, so 72000 means at least
    /// 72000 sleeps. Returns true once the state is NotReady, Disposed or Ready. Returns false if
    /// it is still Opening when the count reaches 0.
    /// </summary>
    private bool Wait4StableState(int timeoutMs)
    {
      while (true)
      {
        switch (State)
        {
          case AgentState.NotReady:
          case AgentState.Disposed:
            return true;
          case AgentState.Ready:
            return true;
          default:
            Thread.Sleep(TimeSpan.FromMilliseconds(1));
            --timeoutMs;
            if (timeoutMs <= 0)
            {
              // Leaves only the switch. The break after the switch then ends the loop and the
              // method returns false.
              break;
            }
            continue;
        }
        break;

      }
      return false;
    }

    /// <summary>
    /// Returns 0 when a remote call may use m_Channel, otherwise -1. In NotReady only opening
    /// commands may start Open. In Opening it waits for a stable state and retries exactly once,
    /// with recursion set to true, so a second Opening gives up.
    /// </summary>
    private int PrepareChannel(Commands command, string methodeName, bool recursion = false)
    {
      var oldState = State;

      switch (oldState)
      {
        case AgentState.NotReady:
          switch (command)
          {
            case Commands.Open:
            case Commands.OpenAsync:
            case Commands.CheckDevOpen:
              return Open();
            case Commands.Close:
            case Commands.Send:
            case Commands.Receive:
            case Commands.SendReceive:
            case Commands.GetError:
            case Commands.SetSinecHwnd:
            case Commands.SetSinecHwndMsg:
              // No open is attempted for these commands, and m_LastErrorNumber is left as it was.
              m_Trace.Trace(TraceLevel.Error, methodeName + " " + command + " channel is in state NotReady. it is not possible to make this call");
              return -1;

            default:
              m_LastErrorNumber = 928;
              m_Trace.Trace(TraceLevel.Error, methodeName + " " + command + " unknown");
              break;
          }
          break;

        case AgentState.Opening:
          m_Trace.Trace(TraceLevel.Error, methodeName + " " + command + " channel is opening. wait for stable state");
          if (Wait4StableState(72000) && !recursion)
          {
            return PrepareChannel(command, methodeName, true);
          }

          m_Trace.Trace(TraceLevel.Error, methodeName + " " + command + " channel is not in stable state after 72 sec or after first try");
          m_LastErrorNumber = 928;
          break;

        case AgentState.Ready:
          return 0;

        case AgentState.Disposed:
          m_LastErrorNumber = 928;
          m_Trace.Trace(TraceLevel.Error, methodeName + " it is not possible to perform action in state disposed");
          break;

        default:
          m_LastErrorNumber = 928;
          m_Trace.Trace(TraceLevel.Error, methodeName + " " + oldState + " unknown");
          break;
      }
      return -1;
    }

    /// <summary>
    /// Common wrapper for every remote call. The action writes its result into a variable of the
    /// caller, so on any failure the caller keeps its initial result, such as -1.
    /// </summary>
    private void InvokeActionOnChannel(Action<ITunnelServiceChannel> action,
                                       Commands command,
                                       string methodName)
    {
      int prepareResult = PrepareChannel(command, methodName);
      if (prepareResult != 0)
      {
        return;
      }

      m_LastErrorNumber = 0;
      try
      {
        action(m_Channel);
      }
      catch (RemoteDisableException processingDeactivatedException)
      {
        m_Trace.Trace(TraceLevel.Error, methodName + "<" + processingDeactivatedException.Message + ">");
        m_LastErrorNumber = 928;
      }
      catch (TimeoutException timeoutEx)
      {
        m_Trace.Trace(TraceLevel.Error, methodName + "<" + timeoutEx.Message + ">");
        m_LastErrorNumber = 928;
      }
      catch (CommunicationException commEx)
      {
        m_Trace.Trace(TraceLevel.Error, methodName + "<" + commEx.Message + ">");
        m_LastErrorNumber = 928;

        // A 401 response over HTTPS is only traced with a clearer message. The handling that
        // follows is the same as for other communication errors.
        if (commEx.InnerException is System.Net.WebException we && we.Status == System.Net.WebExceptionStatus.ProtocolError)
        {
          if (we.Response is System.Net.HttpWebResponse resp && resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
          {
            m_Trace.Trace(TraceLevel.Error, methodName + " user is not authorized to get a connection to the server");
          }
        }

        // A communication error is treated like a channel fault: the channel is dropped, the state
        // becomes NotReady, and the next call opens a new channel.
        HandleFaultedEvent();
      }
      catch (Exception e)
      {
        m_Trace.Trace(TraceLevel.Error, methodName + "<" + e.Message + ">");
      }
    }

    /// <summary>
    /// Opening command, so it can open the channel on demand. A non-negative result is a handle,
    /// which is added to the statistics handle list.
    /// </summary>
    public int ScpOpenW(string device)
    {
      m_Trace.Trace(TraceLevel.Error, ">> S7TunnelServiceAgent.ScpOpenW  for device " + device + " pid=" + m_ProcessId + " tid=" + Thread.CurrentThread.ManagedThreadId + " pname=" + m_ProcessName);

      int result = -1;
      InvokeActionOnChannel(channel => result = channel.ScpOpenW(m_ServerConfiguration.Id, device),
                            Commands.Open,
                            "S7TunnelServiceAgent.ScpOpenW");

      if (result >= 0)
      {
        m_ConnectionInfo.S7DosHandles.Add(result);
        m_StatServiceAgent.ReportChangedOutgoingConnection(m_ConnectionInfo);
      }

      m_Trace.Trace(TraceLevel.Error, "<< S7TunnelServiceAgent.ScpOpenW  for device " + device + " result = " + result);

      return result;
    }

    /// <summary>
    /// Same flow as ScpOpenW but calls the server's async open. A non-negative handle is recorded
    /// the same way.
    /// </summary>
    public int ScpOpenAsync(string device)
    {
      m_Trace.Trace(TraceLevel.Error, ">> S7TunnelServiceAgent.ScpOpenAsync  for device " + device + " pid=" + m_ProcessId + " tid=" + Thread.CurrentThread.ManagedThreadId + " pname=" + m_ProcessName);

      int result = -1;
      InvokeActionOnChannel(channel => result = channel.ScpOpenAsync(m_ServerConfiguration.Id, device),
                            Commands.OpenAsync,
                            "S7TunnelServiceAgent.ScpOpenW");
      if (result >= 0)
      {
        m_ConnectionInfo.S7DosHandles.Add(result);
        m_StatServiceAgent.ReportChangedOutgoingConnection(m_ConnectionInfo);
      }

      m_Trace.Trace(TraceLevel.Error, "<< S7TunnelServiceAgent.ScpOpenAsync  for device " + device + " result = " + result);

      return result;
    }

    /// <summary>
    /// Checks the actual buffer size, not the length argument, against 133118. A larger buffer is
    /// not sent and sets error 206.
    /// </summary>
    public int ScpSend(int dllHandle, ushort length, byte[] buffer)
    {
      m_Trace.Trace(TraceLevel.Error, ">> S7TunnelServiceAgent.ScpSend hndl=" + dllHandle + ";length=" + length);

      int result = -1;

      if (buffer.Length <= 133118)
      {
        InvokeActionOnChannel(channel => result = channel.ScpSend(m_ServerConfiguration.Id, dllHandle, length, buffer),
                              Commands.Send,
                              "S7TunnelServiceAgent.ScpSend");
      }
      else
      {
        m_Trace.Trace(TraceLevel.Error, ">> S7TunnelServiceAgent.ScpSend hndl=" + dllHandle + ";length of buffer=" + buffer.Length + " is greater as " + 133118);
        m_LastErrorNumber = 206;
      }

      m_Trace.Trace(TraceLevel.Error, "<< S7TunnelServiceAgent.ScpSend result = " + result);

      return result;
    }

    /// <summary>
    /// Checks the requested bufferLength against the 133118 limit before asking the server. A
    /// larger value returns the default result, OperationResult -1, with error 206.
    /// </summary>
    public ScpReceiveData ScpReceive(int dllHandle, short timeout, ushort bufferLength)
    {
      m_Trace.Trace(TraceLevel.Error, ">> S7TunnelServiceAgent.ScpReceive hndl=" + dllHandle + ";bufferLength=" + bufferLength + ";timeout=" + timeout);

      ScpReceiveData resultData = new ScpReceiveData { OperationResult = -1 };
      if (bufferLength <= 133118)
      {
        InvokeActionOnChannel(channel => resultData = channel.ScpReceive(m_ServerConfiguration.Id, dllHandle, timeout, bufferLength),
                              Commands.Receive,
                              "S7TunnelServiceAgent.ScpReceive");
      }
      else
      {
        m_Trace.Trace(TraceLevel.Error, ">> S7TunnelServiceAgent.ScpReceive hndl=" + dllHandle + ";length of buffer=" + bufferLength + " is greater as " + 133118);
        m_LastErrorNumber = 206;
      }

      m_Trace.Trace(TraceLevel.Error, "<< S7TunnelServiceAgent.ScpReceive result = " + resultData.OperationResult);

      return resultData;
    }

    /// <summary>
    /// Both buffers count against one limit. For example, 100000 plus 40000 makes 140000, which is
    /// over 133118, so nothing is sent and the error is 206.
    /// </summary>
    public ScpSendReceiveData ScpSendReceive(int dllHandle, uint sndLength, byte[] sndBuffer, uint rcvLength, byte[] rcvBuffer)
    {
      m_Trace.Trace(TraceLevel.Error, ">> S7TunnelServiceAgent.ScpSendReceive hndl=" + dllHandle + ";sendBufferLength=" + sndLength + ";receiveBufferLength=" + rcvLength);

      ScpSendReceiveData resultData = new ScpSendReceiveData { OperationResult = -1 } ;

      if ((sndBuffer.Length + rcvBuffer.Length) <= 133118)
      {
        InvokeActionOnChannel(channel => resultData = channel.ScpSendReceive(m_ServerConfiguration.Id, dllHandle, sndLength, sndBuffer, rcvLength, rcvBuffer),
                              Commands.SendReceive,
                              "S7TunnelServiceAgent.ScpSendReceive");
      }
      else
      {
        m_Trace.Trace(TraceLevel.Error, ">> S7TunnelServiceAgent.ScpSendReceive hndl=" + dllHandle + ";length of buffers=" + (sndBuffer.Length + rcvBuffer.Length) + " is greater as " + 133118);
        m_LastErrorNumber = 206;
      }

      m_Trace.Trace(TraceLevel.Error, "<< S7TunnelServiceAgent.ScpSendReceive result = " + resultData.OperationResult + ";DataLength = " + resultData.DataLength);

      return resultData;
    }

    /// <summary>
    /// Local bookkeeping is dropped first, whatever the channel state. When not Ready it returns 0
    /// without contacting the server, so closing a handle after a fault succeeds locally.
    /// </summary>
    public int ScpClose(int dllHandle)
    {
      lock (m_LockObject)
      {
        m_WindowsToInform.TryRemove(dllHandle, out ScpHandleData _);
        m_ConnectionInfo.S7DosHandles.Remove(dllHandle);
      }

      m_StatServiceAgent.ReportChangedOutgoingConnection(m_ConnectionInfo);

      if (State != AgentState.Ready)
      {
        return 0;
      }

      m_Trace.Trace(TraceLevel.Error, ">> S7TunnelServiceAgent.ScpClose hndl=" + dllHandle);

      int result = -1;
      InvokeActionOnChannel(channel => result = channel.ScpClose(m_ServerConfiguration.Id, dllHandle),
                            Commands.Close,
                            "S7TunnelServiceAgent.ScpClose");

      m_Trace.Trace(TraceLevel.Error, "<< S7TunnelServiceAgent.ScpClose result = " + result);

      return result;
    }

    /// <summary>
    /// While not Ready, the locally kept error, for example 928 after a fault, is returned without
    /// opening a channel. Once Ready, the server's error number is returned.
    /// </summary>
    public int ScpGetErrno()
    {
      m_Trace.Trace(TraceLevel.Error, ">> S7TunnelServiceAgent.ScpGetErrno");

      if (State != AgentState.Ready)
      {
        m_Trace.Trace(TraceLevel.Error, "<< S7TunnelServiceAgent.ScpGetErrno return LastErrorNumber = " + m_LastErrorNumber);
        return m_LastErrorNumber;
      }

      int result = -1;
      InvokeActionOnChannel(channel => result = channel.ScpGetErrno(),
                            Commands.GetError,
                            "S7TunnelServiceAgent.ScpGetErrno");

      m_Trace.Trace(TraceLevel.Error, "<< S7TunnelServiceAgent.ScpGetErrno result = " + result);

      return result;
    }

    /// <summary>
    /// Registers the window for fault notification only if the server returned 0. TryAdd keeps an
    /// existing entry for the same dll handle. UserData 0 is passed back on notification.
    /// </summary>
    public int SetSinecHWnd(int dllHandle, long hSinecHandle)
    {
      m_Trace.Trace(TraceLevel.Error, ">> S7TunnelServiceAgent.SetSinecHWnd dllHndl=" + dllHandle + ";hSinecHndl=" + hSinecHandle);

      int result = -1;
      InvokeActionOnChannel(channel => result = channel.SetSinecHWnd(m_ServerConfiguration.Id, dllHandle, hSinecHandle),
                            Commands.SetSinecHwnd,
                            "S7TunnelServiceAgent.SetSinecHWnd");

      lock (m_LockObject)
      {
        if (result == 0)
        {
          m_WindowsToInform.TryAdd(dllHandle, new ScpHandleData { S7DosHandle = dllHandle, HiddenWindowHandle = hSinecHandle, State = State, UserData = 0 });
        }
      }

      m_Trace.Trace(TraceLevel.Error, "<< S7TunnelServiceAgent.SetSinecHWnd result = " + result);

      return result;
    }

    /// <summary>
    /// Same as SetSinecHWnd, but the message is stored as UserData and returned to the window when
    /// a fault is reported.
    /// </summary>
    public int SetSinecHWndMsg(int dllHandle, long hSinecHandle, ushort message)
    {
      m_Trace.Trace(TraceLevel.Error, ">> S7TunnelServiceAgent.SetSinecHWndMsg dllHndl=" + dllHandle + ";hSinecHndl=" + hSinecHandle + ";message=" + message);

      int result = -1;
      InvokeActionOnChannel(channel => result = channel.SetSinecHWndMsg(m_ServerConfiguration.Id, dllHandle, hSinecHandle, message),
                            Commands.SetSinecHwndMsg,
                            "S7TunnelServiceAgent.SetSinecHWndMsg");

      lock (m_LockObject)
      {
        if (result == 0)
        {
          m_WindowsToInform.TryAdd(dllHandle, new ScpHandleData { S7DosHandle = dllHandle, HiddenWindowHandle = hSinecHandle, State = State, UserData = message });
        }
      }

      m_Trace.Trace(TraceLevel.Error, "<< S7TunnelServiceAgent.SetSinecHWndMsg result = " + result);

      return result;
    }

    /// <summary>
    /// Opening command, so this can also open the channel on demand.
    /// </summary>
    public int CheckDevOpen(string device, int queryType)
    {
      m_Trace.Trace(TraceLevel.Error, ">> S7TunnelServiceAgent.CheckDevOpen device=" + device + ";query_type=" + queryType);

      int result = -1;
      InvokeActionOnChannel(channel => result = channel.CheckDevOpen(m_ServerConfiguration.Id, device, queryType),
                            Commands.CheckDevOpen,
                            "S7TunnelServiceAgent.CheckDevOpen");

      m_Trace.Trace(TraceLevel.Error, "<< S7TunnelServiceAgent.CheckDevOpen result = " + result);

      return result;
    }


    /// <summary>
    /// Totals handles across every active connection in TunnelServiceState.Current, under that
    /// state's own lock. It does not use this agent's m_ConnectionInfo.
    /// </summary>
    public int CheckForOpenS7DosConnections()
    {
      m_Trace.Trace(TraceLevel.Error, ">> S7TunnelServiceAgent.CheckForOpenS7DOSConnections");

      int count = 0;
      lock (TunnelServiceState.Lock)
      {
        count += (from connection in TunnelServiceState.Current.ActiveConnections
                  select connection.S7DosHandles.Count).Sum();
      }

      m_Trace.Trace(TraceLevel.Error, "<< S7TunnelServiceAgent.CheckForOpenS7DOSConnections count = " + count);

      return count;
    }

    /// <summary>
    /// Tests a given configuration with a separate, unwired channel and Ping, under impersonation
    /// of the current user. The agent's own channel and state are not touched. A null config
    /// returns 206.
    /// </summary>
    public int CheckConnection(IConfiguration config)
    {
      m_Trace.Trace(TraceLevel.Error, ">> S7TunnelServiceAgent.CheckConnection(config)");

      if (config == null)
      {
        m_Trace.Trace(TraceLevel.Error, "<< S7TunnelServiceAgent.CheckConnection(config) config = null");
        return 206;
      }

      int rb;
      try
      {
        using (Impersionator.ImpersonateCurrentUser())
        {
          rb = CreateTestServiceChannel(config).Ping();
        }
      }
      catch (RemoteDisableException processingDeactivatedException)
      {
        m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config)<" + processingDeactivatedException.Message + ">");
        // Maps each failure type to its own code: 260 for RemoteDisableException, 219 for a
        // timeout, and 262 for other communication errors.
        rb = 260;
      }
      catch (TimeoutException)
      {
        m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) timeout exception occured. no retry");
        rb = 219;
      }
      catch (CommunicationException commEx)
      {
        m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) endpoint not found exception occured<" + commEx.Message + ">");
        rb = 262;
        // For HTTP protocol errors, 401 and 403 are reported as 266. Every other status keeps 262
        // and is only traced.
        if (commEx.InnerException is System.Net.WebException we && we.Status == System.Net.WebExceptionStatus.ProtocolError)
        {
          if (we.Response is System.Net.HttpWebResponse resp)
          {
            switch (resp.StatusCode)
            {
              case System.Net.HttpStatusCode.Unauthorized:

                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) web exception Unauthorized 401");

                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) user is not authorized to get a connection to the server");
                rb = 266;
                break;
              case System.Net.HttpStatusCode.Forbidden:
                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) web exception Forbidden 403. Authentication missing?");
                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) user is not authorized to get a connection to the server");
                rb = 266;
                break;
              case System.Net.HttpStatusCode.BadGateway:
                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) web exception BadGateway 502");
                break;
              case System.Net.HttpStatusCode.BadRequest:
                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) web exception BadRequest 400");
                break;
              case System.Net.HttpStatusCode.Conflict:
                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) web exception Conflict 409");
                break;
              case System.Net.HttpStatusCode.ExpectationFailed:
                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) web exception ExpectationFailed 417");
                break;
              case System.Net.HttpStatusCode.GatewayTimeout:
                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) web exception GatewayTimeout 504");
                break;
              case System.Net.HttpStatusCode.Gone:
                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) web exception Gone 410");
                break;
              case System.Net.HttpStatusCode.HttpVersionNotSupported:
                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) web exception HttpVersionNotSupported 505");
                break;
              case System.Net.HttpStatusCode.InternalServerError:
                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) web exception InternalServerError 500");
                break;
              case System.Net.HttpStatusCode.MethodNotAllowed:
                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) web exception MethodNotAllowed 405");
                break;
              case System.Net.HttpStatusCode.NotAcceptable:
                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) web exception NotAcceptable 406");
                break;
              case System.Net.HttpStatusCode.NotFound:
                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) web exception NotFound 404");
                break;
              case System.Net.HttpStatusCode.NotImplemented:
                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) web exception NotImplemented 501");
                break;
              case System.Net.HttpStatusCode.ProxyAuthenticationRequired:
                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) web exception ProxyAuthenticationRequired 407");
                break;
              case System.Net.HttpStatusCode.ServiceUnavailable:
                m_Trace.Trace(TraceLevel.Error, "S7TunnelServiceAgent.CheckConnection(config) web exception ServiceUnavailable 503");
                break;
              case System.Net.HttpStatusCode.RequestUriTooLong:
              case System.Net.HttpStatusCode.RequestTimeout:
              case System.Net.HttpStatusCode.RequestedRangeNotSatisfiable:
              case System.Net.HttpStatusCode.RequestEntityTooLarge:
              case System.Net.HttpStatusCode.PreconditionFailed:
              case System.Net.HttpStatusCode.PaymentRequired:
              case System.Net.HttpStatusCode.LengthRequired:
              case System.Net.HttpStatusCode.UnsupportedMediaType:
                break;
            }
          }
        }
      }

      m_Trace.Trace(TraceLevel.Error, "<< S7TunnelServiceAgent.CheckConnection(config) result = " + rb);

      return rb;
    }

  }
}
