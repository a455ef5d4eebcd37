// Stand-in for the maker's xEngine framework library: wire messages, their frames and the parse state.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using xEngine.Types;

namespace xEngine.Framework
{
   /// <summary>A byte buffer whose payload is Data from Offset on; optionally gunzipped on construction.</summary>
   public class PacketBuffer
   {
      public byte[] Data;
      public int Offset;

      public PacketBuffer(byte[] data, int offset, bool actuallyDecompress)
      {
         Data = data ?? new byte[0];
         Offset = offset;
         if (actuallyDecompress)
         {
            using (var zip = new GZipStream(new MemoryStream(Data, offset, Data.Length - offset), CompressionMode.Decompress))
            using (var mem = new MemoryStream())
            {
               zip.CopyTo(mem);
               Data = mem.ToArray();
               Offset = 0;
            }
         }
      }

      public PacketBuffer(byte[] data, bool actuallyDecompress) : this(data, 0, actuallyDecompress)
      {
      }
   }

   /// <summary>One connection's received bytes, cut into frames (8-byte header: int32 type, int32 body length; then the body).</summary>
   public class xParseState
   {
      private byte[] m_buf = new byte[4096];
      private int m_len;

      /// <summary>Type of the frame at the head, once its header is in.</summary>
      public kvMessageType MessageType { get; private set; }

      public void AppendData(byte[] data, int length)
      {
         if (m_len + length > m_buf.Length)
            Array.Resize(ref m_buf, Math.Max(m_buf.Length * 2, m_len + length));
         Buffer.BlockCopy(data, 0, m_buf, m_len, length);
         m_len += length;
      }

      /// <summary>True once a whole frame is in.</summary>
      public bool TryParseHeader()
      {
         if (m_len < (int)cupOffset.off_xml)
            return false;
         MessageType = (kvMessageType)BitConverter.ToInt32(m_buf, 0);
         return m_len >= (int)cupOffset.off_xml + BitConverter.ToInt32(m_buf, 4);
      }

      /// <summary>Takes the whole frame at the head out of the buffer.</summary>
      internal byte[] TakeFrame()
      {
         var frame = new byte[(int)cupOffset.off_xml + BitConverter.ToInt32(m_buf, 4)];
         Buffer.BlockCopy(m_buf, 0, frame, 0, frame.Length);
         m_len -= frame.Length;
         Buffer.BlockCopy(m_buf, frame.Length, m_buf, 0, m_len);
         return frame;
      }
   }

   /// <summary>Base of all wire messages: routing GUIDs, a binary payload and the frame (de)serialization.</summary>
   public class xWireMessageBase
   {
      /// <summary>Message type → class; a class is framed with the first type mapped to it.</summary>
      private static readonly KeyValuePair<kvMessageType, Type>[] s_map =
      {
         Map<xwmLogin>(kvMessageType.Login), Map<xwmDeviceInfo>(kvMessageType.DeviceInfo), Map<xwmHeartbeat>(kvMessageType.Heartbeat),
         Map<xwmStatus>(kvMessageType.Status), Map<xwmStatusReport>(kvMessageType.StatusReport), Map<xwmResults>(kvMessageType.Results),
         Map<xwmOrder>(kvMessageType.Order), Map<xwmADT>(kvMessageType.ADT), Map<xwmPortalOrder>(kvMessageType.PortalOrder),
         Map<xwmWebPortalReport>(kvMessageType.WebPortalReport), Map<xwmBilling>(kvMessageType.Billing), Map<xwmPrint>(kvMessageType.Print),
         Map<xwmInfoResponse>(kvMessageType.InfoResponse), Map<xwmPortalResults>(kvMessageType.PortalResults), Map<xwmFax>(kvMessageType.Fax),
         Map<xwmOrder>(kvMessageType.Cup), Map<xwmOrder>(kvMessageType.Cuvette), Map<xwmInfoResponse>(kvMessageType.DSInfo),
         Map<xwmResults>(kvMessageType.HL7Message), Map<xwmPrint>(kvMessageType.imgUploadType), Map<xwmInfoResponse>(kvMessageType.imgProcInfo),
         Map<xwmResults>(kvMessageType.QualityControlType),
      };

      /// <summary>The one serializer of every message body.</summary>
      private static readonly XmlSerializer s_xml = new XmlSerializer(typeof(xWireMessageBase), s_map.Select(m => m.Value).Distinct().ToArray());

      public Guid MessageUid { get; set; }
      public kvKey SendingEntityUidType { get; set; }
      public Guid SendingEntityUid { get; set; }
      public kvKey RecipientEntityUidType { get; set; }
      public Guid RecipientEntityUid { get; set; }
      public Guid SourceDeviceUid { get; set; }
      /// <summary>The payload: ASTM, HL7 or report text (UTF-8).</summary>
      public byte[] BinaryBlob { get; set; }

      private static KeyValuePair<kvMessageType, Type> Map<T>(kvMessageType type) => new KeyValuePair<kvMessageType, Type>(type, typeof(T));

      /// <summary>The whole frame: header, then the XML body.</summary>
      public byte[] Serialize()
      {
         var type = s_map.First(m => m.Value == GetType()).Key;
         using (var mem = new MemoryStream())
         {
            mem.Write(new byte[(int)cupOffset.off_xml], 0, (int)cupOffset.off_xml);
            using (var writer = XmlWriter.Create(mem, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
               s_xml.Serialize(writer, this);
            var frame = mem.ToArray();
            BitConverter.GetBytes((int)type).CopyTo(frame, 0);
            BitConverter.GetBytes(frame.Length - (int)cupOffset.off_xml).CopyTo(frame, 4);
            return frame;
         }
      }

      public static explicit operator byte[](xWireMessageBase msg) => msg.Serialize();

      /// <summary>Reads the body (XML) from the buffer's Offset on; null for an unmapped type.</summary>
      public static xWireMessageBase Deserialize(kvMessageType type, PacketBuffer buffer)
      {
         var cls = s_map.FirstOrDefault(m => m.Key == type).Value;
         if (cls == null)
            return null;
         using (var mem = new MemoryStream(buffer.Data, buffer.Offset, buffer.Data.Length - buffer.Offset))
         {
            var msg = s_xml.Deserialize(mem) as xWireMessageBase;
            return cls.IsInstanceOfType(msg) ? msg : null;
         }
      }

      /// <summary>Takes the whole frame at the head of the parse state; null for an unmapped type (the frame is dropped).</summary>
      public static xWireMessageBase Deserialize(xParseState parseState)
      {
         if (!parseState.TryParseHeader())
            return null;
         return Deserialize(parseState.MessageType, new PacketBuffer(parseState.TakeFrame(), (int)cupOffset.off_xml, false));
      }
   }

   /// <summary>One device behind an engine.</summary>
   public class DeviceInfo
   {
      public Guid DeviceUid { get; set; }
      public kvDeviceType DeviceType { get; set; }
      public string DeviceName { get; set; }
      public string DeviceDesc { get; set; }
   }

   /// <summary>An engine logs in.</summary>
   public class xwmLogin : xWireMessageBase
   {
      public string SendingEntityName { get; set; }
      public double HeartbeatInterval { get; set; }
      public bool fWantAck { get; set; }
   }

   /// <summary>The devices an engine exposes.</summary>
   public class xwmDeviceInfo : xWireMessageBase
   {
      public List<DeviceInfo> Devices { get; set; } = new List<DeviceInfo>();
   }

   /// <summary>Status (ack) from the data server.</summary>
   public class xwmStatus : xWireMessageBase
   {
      public Guid RefMessageUid { get; set; }
      public kvStatusCode StatusCode { get; set; }
   }

   /// <summary>Status of an earlier message (RefMessageUid), with params such as phone_number.</summary>
   public class xwmStatusReport : xWireMessageBase
   {
      public Guid RefMessageUid { get; set; }
      public kvStatusCode StatusCode { get; set; }
      public string StatusMessage { get; set; } = string.Empty;
      [XmlIgnore]
      public xParamDictionary Params { get; set; } = new xParamDictionary();

      /// <summary>Params as "key=value" items, for the serializer.</summary>
      [XmlArray("Params"), XmlArrayItem("p")]
      public string[] ParamItems
      {
         get { return Params?.Select(p => p.Key + "=" + p.Value).ToArray(); }
         set
         {
            Params = new xParamDictionary();
            foreach (var item in value ?? new string[0])
            {
               var at = item.IndexOf('=');
               Params.Add(at < 0 ? item : item.Substring(0, at), at < 0 ? string.Empty : item.Substring(at + 1));
            }
         }
      }
   }

   /// <summary>Fax document (BinaryBlob) and its destination.</summary>
   public class xwmFax : xWireMessageBase
   {
      public PhoneNumberInfo PhoneNumber { get; set; }
   }

   public class xwmHeartbeat : xWireMessageBase { }
   public class xwmResults : xWireMessageBase { }
   public class xwmOrder : xWireMessageBase { }
   public class xwmADT : xWireMessageBase { }
   public class xwmPortalOrder : xWireMessageBase { }
   public class xwmWebPortalReport : xWireMessageBase { }
   public class xwmBilling : xWireMessageBase { }
   public class xwmPrint : xWireMessageBase { }
   public class xwmInfoResponse : xWireMessageBase { }
   public class xwmPortalResults : xWireMessageBase { }
}
