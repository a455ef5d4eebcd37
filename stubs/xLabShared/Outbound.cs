// Stand-in for the maker's shared lab-data library: the outbound DS queue, the fax queue,
// devices and report printers.
using System;
using System.Collections.Generic;
using System.Linq;
using xEngine.Framework;

namespace xLabShared
{
   /// <summary>State of a DS queue row.</summary>
   public enum DSQStatus { hold, Processing, QueuedWaiting, RequiresAction, EightBitFlag1, completed }

   /// <summary>What a DS queue row carries.</summary>
   public enum DSQMessageType { Email, Cup, Cuvette, DSInfo, Fax, hl7, imgUpload, imgProcInfo, QCControlInfo, resultsin }

   /// <summary>Format of a DS queue row's payload.</summary>
   public enum DSQDataType { xWire, HL7_Next, wirepatient }

   /// <summary>Direction of a DS queue row (dsq_type).</summary>
   public enum DSQDirection { in_, out_ }

   /// <summary>Paging for queue reads.</summary>
   public class DSQueueLimit
   {
      public int offset;
      public int limit = 1;
   }

   /// <summary>One DS queue row (table dsqueue).</summary>
   public class DSQueue
   {
      public int dsq_id;
      public xField<string> dsq_uid = new xField<string>();
      public DSQStatus dsq_status;
      public DSQDirection dsq_type;
      public DSQMessageType dsq_messagetype;
      public DSQDataType dsq_datatype;
      public byte[] dsq_data;
      public xField<string> dsq_destdevice = new xField<string>();
      public xField<string> dsq_sourceUID = new xField<string>();
      public xField<string> dsq_sourcedevice = new xField<string>();
      public xField<string> dsq_exceptions = new xField<string>();
      public xField<DateTime> dsq_dtadd = new xField<DateTime>();
      public xField<DateTime> dsq_dtdstry = new xField<DateTime>();
      public xField<DateTime> dsq_dtcomplete = new xField<DateTime>();
      public eStatus status;
   }

   /// <summary>Reads and writes DS queue rows.</summary>
   public class DSQueueHelper
   {
      /// <summary>The next row waiting to go out (status hold), in id order from limit.offset; null when none.</summary>
      public DSQueue readDSQueue(DSQueueLimit limit) =>
         DbMap.QueryOne<DSQueue>("SELECT * FROM dsqueue WHERE dsq_status=@p0 ORDER BY dsq_id LIMIT @p1 OFFSET @p2", DSQStatus.hold, Math.Max(limit.limit, 1), limit.offset);

      /// <summary>The row whose uid is messageUid; null when none.</summary>
      public DSQueue readDSQueue(Guid messageUid) =>
         DbMap.QueryOne<DSQueue>("SELECT * FROM dsqueue WHERE dsq_uid=@p0 ORDER BY dsq_id DESC", messageUid.ToString("B"));

      /// <summary>Inserts a new row (dsq_id 0), else updates it, whatever its status.</summary>
      public void writeDSQueue(DSQueue entry)
      {
         if (entry.dsq_id == 0)
         {
            if (entry.dsq_dtadd.Get() == DateTime.MinValue)
               entry.dsq_dtadd.Set(DateTime.Now);
            DbMap.Insert(entry, "dsqueue", "dsq_id");
         }
         else
            DbMap.Update(entry, "dsqueue", "dsq_id");
         entry.status = eStatus.Unprocessed;
      }

      /// <summary>Adds the note on a new line unless the row has it already, sets the status and saves the row.</summary>
      public void addDsqExceptionNoRepete(DSQueue entry, string message, DSQStatus status)
      {
         string notes = entry.dsq_exceptions.Get() ?? string.Empty;
         if (!notes.Contains(message))
            entry.dsq_exceptions.Set(notes.Length == 0 ? message : notes + Environment.NewLine + message);
         entry.dsq_status = status;
         if (status == DSQStatus.completed && entry.dsq_dtcomplete.Get() == DateTime.MinValue)
            entry.dsq_dtcomplete.Set(DateTime.Now);
         writeDSQueue(entry);
      }

      /// <summary>Sets every row in status from to status to.</summary>
      public void resetDSQueue(DSQStatus from, DSQStatus to) =>
         DbMap.Execute("UPDATE dsqueue SET dsq_status=@p0 WHERE dsq_status=@p1", to, from);
   }

   /// <summary>One fax queue row (table faxque) and its data access.</summary>
   public class faxque
   {
      public int fax_id;
      public string fax_destdevice = string.Empty;
      public string fax_messageUid = string.Empty;
      public byte[] fax_data;
      public string fax_phone = string.Empty;
      public string fax_message = string.Empty;
      public string fax_status = string.Empty;

      /// <summary>Faxes in status, paged by limit; oldest first when oldestFirst, else newest first.</summary>
      public List<faxque> ReadAll(string status, DSQueueLimit limit, bool oldestFirst) =>
         DbMap.Query<faxque>("SELECT * FROM faxque WHERE fax_status=@p0 ORDER BY fax_id " + (oldestFirst ? "" : "DESC") + " LIMIT @p1 OFFSET @p2",
                             status, limit.limit, limit.offset);

      /// <summary>The fax sent to phone under messageUid (any Guid format); null when none.</summary>
      public faxque Read(string phone, string messageUid, bool oldestFirst)
      {
         Guid.TryParse(messageUid, out Guid uid);
         return DbMap.QueryOne<faxque>("SELECT * FROM faxque WHERE fax_phone=@p0 AND fax_messageUid IN (@p1,@p2,@p3) ORDER BY fax_id " + (oldestFirst ? "" : "DESC"),
                                       phone, messageUid, uid.ToString("B"), uid.ToString());
      }

      public void Update(faxque fax) => DbMap.Update(fax, "faxque", "fax_id");
   }

   /// <summary>Where a device is.</summary>
   public enum DeviceLocation { connected, local, remote }

   /// <summary>Online state of a device.</summary>
   public enum DeviceStatus { online, offline }

   /// <summary>One device (table devices); gGuid is the parsed dev_guid.</summary>
   public class xDevice
   {
      public xField<int?> dev_id = new xField<int?>();
      public xField<string> dev_guid = new xField<string>();
      public xField<string> dev_parent = new xField<string>();
      public xField<string> dev_alias = new xField<string>();
      public xField<string> dev_name = new xField<string>();
      public Guid gGuid;
      public kvDeviceType dev_type;
      public DeviceLocation dev_location;
      public DeviceStatus dev_status;
   }

   /// <summary>A report printer (table reportprinters) with its registry entry and device.</summary>
   public class ReportPrinterDevice
   {
      public xField<int?> rpd_id = new xField<int?>();
      public xField<int?> rpd_devid = new xField<int?>();
      public xField<string> rpd_regname = new xField<string>();
      public xField<string> rpd_regvalue = new xField<string>();
      public xField<bool> rpd_regset = new xField<bool>();
      public xDevice device;
   }

   /// <summary>Reads and registers devices.</summary>
   public class xDeviceHelper
   {
      /// <summary>Which report printers to read: all, or by their device's location.</summary>
      public enum ePrinterLocation { ALL = -1, Local = DeviceLocation.local, Remote = DeviceLocation.remote }

      private static readonly kvDeviceType[] s_stored =
         { kvDeviceType.astm, kvDeviceType.reflab, kvDeviceType.hl7_adt, kvDeviceType.hl7_reflab, kvDeviceType.hl7_notify, kvDeviceType.DT_Host };

      /// <summary>The device with that dev_guid, gGuid set; null when none.</summary>
      public xDevice readDeviceByGuid(string guid) =>
         WithGuid(DbMap.QueryOne<xDevice>("SELECT * FROM devices WHERE dev_guid=@p0", guid));

      public List<xDevice> readDevicesByType(kvDeviceType type) =>
         DbMap.Query<xDevice>("SELECT * FROM devices WHERE dev_type=@p0 ORDER BY dev_id", type).ConvertAll(WithGuid);

      /// <summary>Stores the device row (inserted, or the row with its dev_guid updated); false for a type not stored.</summary>
      public bool registerDevice(xDevice device)
      {
         if (Array.IndexOf(s_stored, device.dev_type) < 0)
            return false;
         var row = DbMap.Table("SELECT dev_id FROM devices WHERE dev_guid=@p0", device.dev_guid.Get());
         if (row.Rows.Count == 0)
            DbMap.Insert(device, "devices", "dev_id");
         else
         {
            device.dev_id.Set(row.Rows[0].ToInt("dev_id"));
            DbMap.Update(device, "devices", "dev_id");
         }
         return true;
      }

      /// <summary>The report printers with their devices.</summary>
      public List<ReportPrinterDevice> readReportPrinterAll(ePrinterLocation location) =>
         DbMap.Table("SELECT * FROM reportprinters JOIN devices ON dev_id=rpd_devid WHERE @p0=-1 OR dev_location=@p0 ORDER BY rpd_id", location)
            .Rows.Cast<System.Data.DataRow>().Select(r =>
            {
               var rp = DbMap.Load<ReportPrinterDevice>(r);
               rp.device = WithGuid(DbMap.Load<xDevice>(r));
               return rp;
            }).ToList();

      private static xDevice WithGuid(xDevice d)
      {
         if (d != null)
            Guid.TryParse(d.dev_guid.Get(), out d.gGuid);
         return d;
      }
   }
}
