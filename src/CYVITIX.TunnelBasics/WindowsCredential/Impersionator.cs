namespace CYVITIX.TunnelBasics.WindowsCredential
{
  using System;
  using System.Security.Principal;

  public static class Impersionator
  {
    /// <summary>Runs as the current Windows user until the result is disposed.</summary>
    public static IDisposable ImpersonateCurrentUser()
    {
      return WindowsIdentity.GetCurrent().Impersonate();
    }
  }
}
