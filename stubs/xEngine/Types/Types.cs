// Stand-in for the maker's xEngine framework library: wire message type keys and small wire types.
namespace xEngine.Types
{
   /// <summary>Wire message type, the first int of a frame's header. Each maps to a message class (see xWireMessageBase).</summary>
   public enum kvMessageType
   {
      Login = 1, DeviceInfo, Heartbeat, Status, StatusReport, Results, Order, ADT, PortalOrder, WebPortalReport,
      Billing, Print, InfoResponse, PortalResults, Fax,
      Cup, Cuvette, DSInfo, HL7Message, imgUploadType, imgProcInfo, QualityControlType
   }

   /// <summary>Offsets inside a stored frame: off_xml is the header's length, where the XML body starts.</summary>
   public enum cupOffset { off_xml = 8 }

   /// <summary>A phone number with its kind.</summary>
   public class PhoneNumberInfo
   {
      public xEngine.Framework.kvKey PhoneType { get; set; }
      public string PhoneNumber { get; set; }
   }
}
