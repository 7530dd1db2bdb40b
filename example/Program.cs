/*
 * Runs S7DOS calls in order through the single TunnelServiceAgent and prints each result. It opens
 * the device named by args[0], then uses the returned handle for every later call until ScpClose.
 * It registers a window and message for events and sends args[1] as UTF-8. It then reads any
 * posted window messages before closing the handle and then the agent.
 */
namespace Example
{
  using System;
  using System.Runtime.InteropServices;
  using System.Text;
  using System.Threading;

  using CYVITIX.ServiceAgents;
  using CYVITIX.TunnelBasics.TunnelService;

  /// <summary>The calling application's part: its S7DOS calls go through the tunnel client agent. Args: device text</summary>
  public static class Program
  {
    /// <summary>
    /// Window value given to SetSinecHWndMsg; PeekMessageW later filters on the same value, so only
    /// messages posted to it are read.
    /// </summary>
    private const long Window = 0x1001;

    private const ushort WindowMessage = 0x0401;

    /// <summary>
    /// Sequential layout keeps the field order that PeekMessageW writes into.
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

    public static void Main(string[] args)
    {
      // Both arguments are needed; with fewer, indexing args throws IndexOutOfRangeException.
      string device = args[0];
      byte[] text = Encoding.UTF8.GetBytes(args[1]);
      TunnelServiceAgent agent = TunnelServiceAgent.CurrentInstance;

      int handle = agent.ScpOpenW(device);
      Console.WriteLine("ScpOpenW(" + device + ") = " + handle);
      Console.WriteLine("SetSinecHWndMsg(" + handle + ", window " + Window + ", message " + WindowMessage + ") = " + agent.SetSinecHWndMsg(handle, Window, WindowMessage));
      // The length is the UTF-8 byte count, not the character count: "é" sends 2 bytes.
      Console.WriteLine("ScpSend(\"" + args[1] + "\") = " + agent.ScpSend(handle, (ushort)text.Length, text));
      ScpReceiveData received = agent.ScpReceive(handle, 0, 1024);
      // Only the first DataLength bytes of Data are decoded.
      Console.WriteLine("ScpReceive = " + received.OperationResult + ", \"" + Encoding.UTF8.GetString(received.Data, 0, received.DataLength) + "\"");
      ScpSendReceiveData answer = agent.ScpSendReceive(handle, (uint)text.Length, text, 1024, new byte[1024]);
      Console.WriteLine("ScpSendReceive = " + answer.OperationResult + ", " + answer.DataLength + " bytes \"" + Encoding.UTF8.GetString(answer.Data, 0, (int)answer.DataLength) + "\"");
      Console.WriteLine("CheckDevOpen(" + device + ") = " + agent.CheckDevOpen(device, 0));
      Console.WriteLine("ScpReceive with nothing queued = " + agent.ScpReceive(handle, 0, 1024).OperationResult + ", ScpGetErrno = " + agent.ScpGetErrno());

      // The pause lets events posted meanwhile reach the queue before it is drained.
      Thread.Sleep(500);
      // The loop ends once no message is left; filters 0, 0 accept any message, and the last
      // argument 1 removes each one read.
      while (PeekMessageW(out Msg msg, new IntPtr(Window), 0, 0, 1))
      {
        Console.WriteLine("window " + Window + " got message " + msg.Message + " (wParam " + msg.WParam + ", lParam " + msg.LParam + ")");
      }

      Console.WriteLine("ScpClose(" + handle + ") = " + agent.ScpClose(handle) + ", CheckDevOpen(" + device + ") = " + agent.CheckDevOpen(device, 0));
      agent.Close();
      Console.WriteLine("agent closed");
    }
  }
}
