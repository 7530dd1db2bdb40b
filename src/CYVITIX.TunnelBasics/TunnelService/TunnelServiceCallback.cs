namespace CYVITIX.TunnelBasics.TunnelService
{
  using System;
  using System.Runtime.InteropServices;
  using System.ServiceModel;

  /// <summary>Passes the server's events for a handle on to the window that the application registered for it.</summary>
  [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
  public class TunnelServiceCallback : ITunnelServiceCallback
  {
    [DllImport("user32.dll")]
    private static extern bool PostMessageW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    public void OnSinecHwdEventReceived(int handle, long hWnd, ushort message, int wParam, int lParam)
    {
      PostMessageW(new IntPtr(hWnd), message, new IntPtr(wParam), new IntPtr(lParam));
    }
  }
}
