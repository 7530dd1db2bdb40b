namespace CYVITIX.TunnelBasics.Trace
{
  using System.Diagnostics;

  /// <summary>The tunnel's trace, written through System.Diagnostics.Trace, so its listeners decide where it goes.</summary>
  public class TraceManaged
  {
    private static readonly TraceManaged s_Trace = new TraceManaged();

    public static TraceManaged GetTrace()
    {
      return s_Trace;
    }

    public void Trace(TraceLevel level, string message)
    {
      System.Diagnostics.Trace.WriteLine(message, level.ToString());
    }
  }
}
