// Stand-in for the S7 tunnel server, which commands PLCs and is not rebuilt here: every device that a client
// opens is a loopback device that gives back what was sent to it. One line is printed per call.
namespace S7TunnelServer
{
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.Linq;
  using System.ServiceModel;

  using CYVITIX.CommonServices.Tunnel;
  using CYVITIX.TunnelBasics.TunnelService;

  public class TunnelClient
  {
    public Guid Id { get; set; }

    public int KeepAlives { get; set; }

    public Dictionary<int, DeviceHandle> Handles { get; } = new Dictionary<int, DeviceHandle>();

    public int NextHandle { get; set; }
  }

  public class DeviceHandle
  {
    public string Device { get; set; }

    public Queue<byte[]> Data { get; } = new Queue<byte[]>();

    public long Window { get; set; }

    public ushort Message { get; set; }
  }

  [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
  public class TunnelService : ITunnelService
  {
    /// <summary>Seconds; the clients send a keep-alive every half of it.</summary>
    public const int ReconnectTimeout = 2;

    private const int WrongParameter = 206;

    private static readonly ConcurrentDictionary<Guid, TunnelClient> s_Clients = new ConcurrentDictionary<Guid, TunnelClient>();

    private int m_LastError;

    public static ICollection<TunnelClient> Clients => s_Clients.Values;

    /// <summary>Forgets every client, as a restarted server would.</summary>
    public static void ForgetClients()
    {
      s_Clients.Clear();
    }

    public static void Log(string text)
    {
      Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
    }

    private static TunnelClient GetClient(Guid id, string call)
    {
      Log(call + " id=" + id);
      if (!s_Clients.TryGetValue(id, out TunnelClient client)) throw new FaultException("Unknown client " + id);

      return client;
    }

    private int Fail()
    {
      m_LastError = WrongParameter;
      return -1;
    }

    public Configuration InitRemoteConnection(int processId, string processName)
    {
      TunnelClient client = new TunnelClient { Id = Guid.NewGuid() };
      s_Clients[client.Id] = client;
      Log("InitRemoteConnection pid=" + processId + " pname=" + processName + " -> id=" + client.Id);
      return new Configuration { Id = client.Id, System = { ReconnectTimeout = ReconnectTimeout } };
    }

    public void KeepAlive(Guid id, int processId, string processName)
    {
      GetClient(id, "KeepAlive pid=" + processId).KeepAlives++;
    }

    public int ScpOpenW(Guid id, string device)
    {
      return Open(GetClient(id, "ScpOpenW device=" + device), device);
    }

    public int ScpOpenAsync(Guid id, string device)
    {
      return Open(GetClient(id, "ScpOpenAsync device=" + device), device);
    }

    private int Open(TunnelClient client, string device)
    {
      if (string.IsNullOrEmpty(device)) return Fail();

      client.Handles[client.NextHandle] = new DeviceHandle { Device = device };
      return client.NextHandle++;
    }

    public int ScpSend(Guid id, int handle, ushort length, byte[] buffer)
    {
      TunnelClient client = GetClient(id, "ScpSend handle=" + handle + " length=" + length);
      if (!client.Handles.TryGetValue(handle, out DeviceHandle device) || length > buffer.Length) return Fail();

      device.Data.Enqueue(buffer.Take(length).ToArray());
      if (device.Window != 0)
      {
        OperationContext.Current.GetCallbackChannel<ITunnelServiceCallback>().OnSinecHwdEventReceived(handle, device.Window, device.Message, handle, length);
      }

      return 0;
    }

    public ScpReceiveData ScpReceive(Guid id, int handle, short timeout, ushort bufferLength)
    {
      TunnelClient client = GetClient(id, "ScpReceive handle=" + handle + " bufferLength=" + bufferLength);
      if (!client.Handles.TryGetValue(handle, out DeviceHandle device) || device.Data.Count == 0) return new ScpReceiveData { OperationResult = Fail() };

      byte[] data = device.Data.Dequeue().Take(bufferLength).ToArray();
      return new ScpReceiveData { DataLength = (ushort)data.Length, Data = data };
    }

    public ScpSendReceiveData ScpSendReceive(Guid id, int handle, uint sndLength, byte[] sndBuffer, uint rcvLength, byte[] rcvBuffer)
    {
      TunnelClient client = GetClient(id, "ScpSendReceive handle=" + handle + " sndLength=" + sndLength + " rcvLength=" + rcvLength);
      if (!client.Handles.ContainsKey(handle) || sndLength > sndBuffer.Length) return new ScpSendReceiveData { OperationResult = Fail() };

      byte[] data = sndBuffer.Take((int)Math.Min(sndLength, rcvLength)).ToArray();
      return new ScpSendReceiveData { DataLength = (uint)data.Length, Data = data };
    }

    public int ScpClose(Guid id, int handle)
    {
      return GetClient(id, "ScpClose handle=" + handle).Handles.Remove(handle) ? 0 : Fail();
    }

    public int ScpGetErrno()
    {
      Log("ScpGetErrno -> " + m_LastError);
      return m_LastError;
    }

    public int SetSinecHWnd(Guid id, int handle, long hWnd)
    {
      return SetWindow(GetClient(id, "SetSinecHWnd handle=" + handle + " hWnd=" + hWnd), handle, hWnd, 0);
    }

    public int SetSinecHWndMsg(Guid id, int handle, long hWnd, ushort message)
    {
      return SetWindow(GetClient(id, "SetSinecHWndMsg handle=" + handle + " hWnd=" + hWnd + " message=" + message), handle, hWnd, message);
    }

    private int SetWindow(TunnelClient client, int handle, long hWnd, ushort message)
    {
      if (!client.Handles.TryGetValue(handle, out DeviceHandle device)) return Fail();

      device.Window = hWnd;
      device.Message = message;
      return 0;
    }

    /// <summary>How many handles the client has open on the device.</summary>
    public int CheckDevOpen(Guid id, string device, int queryType)
    {
      return GetClient(id, "CheckDevOpen device=" + device).Handles.Values.Count(handle => handle.Device == device);
    }

    public int Ping()
    {
      Log("Ping");
      return 0;
    }
  }
}
