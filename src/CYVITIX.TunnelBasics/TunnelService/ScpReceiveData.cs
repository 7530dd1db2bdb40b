/*
 * Results of ScpReceive and ScpSendReceive. DataLength counts the valid bytes in Data, and its
 * width matches each call's buffer-length parameter: ushort for receive, uint for send-receive.
 */
namespace CYVITIX.TunnelBasics.TunnelService
{
  using System.Runtime.Serialization;

  [DataContract]
  public class ScpReceiveData
  {
    [DataMember]
    public int OperationResult { get; set; }

    [DataMember]
    public ushort DataLength { get; set; }

    [DataMember]
    public byte[] Data { get; set; }
  }

  [DataContract]
  public class ScpSendReceiveData
  {
    [DataMember]
    public int OperationResult { get; set; }

    [DataMember]
    public uint DataLength { get; set; }

    [DataMember]
    public byte[] Data { get; set; }
  }
}
