namespace CYVITIX.CommonServices
{
  using System;
  using System.Threading;

  public static class ExceptionExtensions
  {
    /// <summary>True for the exceptions after which the process must not go on.</summary>
    public static bool IsFatal(this Exception exception)
    {
      return exception is OutOfMemoryException
             || exception is StackOverflowException
             || exception is ThreadAbortException
             || exception is AccessViolationException;
    }
  }
}
