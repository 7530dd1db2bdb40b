/*
 * Loads the client configuration from an XML data contract file beside this assembly and returns
 * it as IConfiguration. One shared instance is created lazily under a lock. Any non-fatal failure,
 * such as a missing file or unreadable XML, is traced at Error level with the path and message and
 * turns into null, so callers must check for null.
 */
namespace CYVITIX.ServiceAgents
{
  using System;
  using System.Diagnostics;
  using System.IO;
  using System.Runtime.Serialization;

  using CommonServices;
  using CommonServices.Tunnel;

  using CYVITIX.TunnelBasics.Trace;

  using IConfiguration = CYVITIX.CommonInterfaces.Tunnel.IConfiguration;

  public class ConfigurationServiceAgent
  {
    /// <summary>The client configuration, a <see cref="Configuration"/> data contract, beside this assembly.</summary>
    public const string ClientConfigurationFileName = "S7TunnelClient.config";

    private static readonly object s_LockObjectCurrentInstance = new object();

    private static ConfigurationServiceAgent s_CurrentInstance;

    public static ConfigurationServiceAgent CurrentInstance
    {
      get
      {
        // The outer check skips the lock once the instance exists; the inner check keeps two
        // threads that both saw null from each creating an instance.
        if (s_CurrentInstance == null)
        {
          lock (s_LockObjectCurrentInstance)
          {
            if (s_CurrentInstance == null)
            {
              s_CurrentInstance = new ConfigurationServiceAgent();
            }
          }
        }

        return s_CurrentInstance;
      }
    }

    /// <summary>The client configuration, or null when its file is missing or can't be read.</summary>
    public IConfiguration GetClientConfiguration()
    {
      // The path is built from the assembly's own folder, so the result does not depend on the
      // process's working directory.
      string path = Path.Combine(Path.GetDirectoryName(typeof(ConfigurationServiceAgent).Assembly.Location), ClientConfigurationFileName);
      try
      {
        using (FileStream stream = File.OpenRead(path))
        {
          return (Configuration)new DataContractSerializer(typeof(Configuration)).ReadObject(stream);
        }
      }
      catch (Exception e)
      {
        // Fatal exceptions are rethrown unchanged; all others fall through to the trace and the
        // null result.
        if (e.IsFatal())
        {
          throw;
        }

        TraceManaged.GetTrace().Trace(TraceLevel.Error, "ConfigurationServiceAgent.GetClientConfiguration " + path + " <" + e.Message + ">");
        return null;
      }
    }
  }
}
