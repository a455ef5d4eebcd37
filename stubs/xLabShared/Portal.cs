// Stand-in for the maker's shared lab-data library: the web-portal data server (WPDS) client,
// system parameters, data servers, portal clients, hosts and locations.
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Sockets;
using System.Text;
using xEngine.Framework;

namespace xLabShared
{
   /// <summary>What a web-portal call gave.</summary>
   public class ApiResult
   {
      public bool Success;
      public string Error = string.Empty;
   }

   /// <summary>Client of the WPDS: another data server, spoken to over the same wire protocol.</summary>
   public class WpDsClient
   {
      private readonly Logger m_log;
      private readonly xDataServerRec m_server;
      private TcpClient m_client;
      private Guid m_loginUid;

      public WpDsClient(Logger log, xDataServerRec dataServer)
      {
         m_log = log;
         m_server = dataServer;
      }

      /// <summary>Connects to the WPDS row's host and port and logs in as this data server (GlobalData.xDSGuid).</summary>
      public ApiResult Connect(int attempts = 1)
      {
         var result = new ApiResult();
         for (int i = 0; i < Math.Max(1, attempts) && !result.Success; i++)
         {
            try
            {
               m_client?.Close();
               m_client = new TcpClient(m_server.xds_host.Get(), m_server.xds_port.Get());
               Login(GlobalData.Instance.xDSGuid);
               result.Success = true;
               m_log.Info("Connected to Web Portal DataServer {0}:{1}", m_server.xds_host, m_server.xds_port);
            }
            catch (Exception ex)
            {
               m_client = null;
               result.Error = ex.Message;
            }
         }
         return result;
      }

      /// <summary>Sends the report as an xwmWebPortalReport (report text in BinaryBlob); connects first when not connected.</summary>
      public ApiResult SendWebPortalReport(ApiObj report, Guid sender, kvKey dictKey, int operation)
      {
         var result = Connected ? new ApiResult { Success = true } : Connect(1);
         if (!result.Success)
         {
            m_log.Error("Web Portal DataServer {0}:{1}: {2}", m_server.xds_host, m_server.xds_port, result.Error);
            return result;
         }
         try
         {
            // run() connects before it sets xDSGuid, so the login is repeated as the sender.
            if (m_loginUid != sender)
               Login(sender);
            Guid.TryParse(report.webClient?.ClientUid, out Guid client);
            Send(new xwmWebPortalReport
            {
               SendingEntityUid = sender, RecipientEntityUidType = dictKey, SourceDeviceUid = client,
               BinaryBlob = Encoding.UTF8.GetBytes(report.report ?? string.Empty)
            });
            m_log.Debug4("Web portal report for sid {0} sent (operation {1})", report.sid, operation);
         }
         catch (Exception ex)
         {
            m_client?.Close();
            m_client = null;
            result = new ApiResult { Error = ex.Message };
            m_log.Error("Web Portal DataServer {0}:{1}: {2}", m_server.xds_host, m_server.xds_port, result.Error);
         }
         return result;
      }

      /// <summary>Connected, and not closed by the WPDS (a closed socket polls readable with nothing to read).</summary>
      private bool Connected => m_client != null && m_client.Connected && !(m_client.Client.Poll(0, SelectMode.SelectRead) && m_client.Available == 0);

      private void Login(Guid uid)
      {
         Send(new xwmLogin { SendingEntityUid = uid, SendingEntityName = "xDataServer", fWantAck = false });
         m_loginUid = uid;
      }

      private void Send(xWireMessageBase msg)
      {
         msg.MessageUid = Guid.NewGuid();
         msg.SendingEntityUidType = kvKey.GUID;
         var frame = msg.Serialize();
         m_client.GetStream().Write(frame, 0, frame.Length);
      }
   }

   /// <summary>System parameters (paramsys: ps_name, ps_value).</summary>
   public class ParamSysHelper
   {
      /// <summary>The parameters whose name starts with name, e.g. "web_portal".</summary>
      public xParamDictionary readParamSys(string name)
      {
         var result = new xParamDictionary();
         foreach (DataRow row in DbMap.Table("SELECT ps_name, ps_value FROM paramsys WHERE ps_name LIKE CONCAT(@p0, '%')", name).Rows)
            result.Add(row["ps_name"].ToString(), row["ps_value"].ToString());
         return result;
      }
   }

   /// <summary>One configured data server (xdataservers row).</summary>
   public class xDataServerRec
   {
      public xField<string> xds_name = new xField<string>();
      public xField<string> xds_host = new xField<string>();
      public xField<int> xds_port = new xField<int>();
   }

   public class xDataServerList
   {
      public List<xDataServerRec> ListOfDataServers = new List<xDataServerRec>();
   }

   public class xDataServerHelper
   {
      public xDataServerList readxDataServers() =>
         new xDataServerList { ListOfDataServers = DbMap.Query<xDataServerRec>("SELECT * FROM xdataservers") };
   }

   /// <summary>A web-portal client; ClientUid is its host device's dev_guid.</summary>
   public class xPortalClient
   {
      public string ClientUid;
      public string ClientId;
   }

   public class xPortalCompendium
   {
      public int testid;
      public int order;
   }

   public class xPortalHelper
   {
      public List<xPortalClient> ReadxPortalClients() => DbMap.Query<xPortalClient>("SELECT * FROM xportalclients");
   }

   /// <summary>Host bit flags: web interface final and interim reports.</summary>
   public enum HostAttributes { WIAFinal = 1, WIAInterim = 2 }

   /// <summary>A host (hosts row, keyed by its device) with its device, physicians and locations.</summary>
   public class Host
   {
      public bool host_Auto;
      public xField<int?> host_attributes = new xField<int?>();
      public xField<int?> host_devid = new xField<int?>();
      public xField<DateTime> host_dt = new xField<DateTime>();
      public List<xPhysician> docList = new List<xPhysician>();
      public List<xLocation> locList = new List<xLocation>();
      public xDevice device;
   }

   public class HostHelper
   {
      /// <summary>The host of the device with that dev_guid, or null.</summary>
      public Host readHostByGUID(string guid)
      {
         var host = DbMap.QueryOne<Host>("SELECT hosts.* FROM hosts JOIN devices ON dev_id = host_devid WHERE dev_guid = @p0", guid);
         if (host != null)
            host.device = new xDeviceHelper().readDeviceByGuid(guid);
         return host;
      }
   }

   public class xPhysician { }

   public class xLocation { }

   /// <summary>A location (locations row) of a portal client.</summary>
   public class LOCATIONS
   {
      public xField<int?> loc_id = new xField<int?>();
   }

   public class LocationsHelper
   {
      /// <summary>The portal client's location, or null.</summary>
      public LOCATIONS readLocation(string clientUid) =>
         DbMap.QueryOne<LOCATIONS>("SELECT loc_id FROM locations WHERE loc_clientuid = @p0", clientUid);
   }

   public class TestInfo
   {
      public string orderCode;
      public string orderName;
      public string orderContainer;
      public string orderInstructions;
      public string orderOrder;
   }

   public class RaceInfo
   {
      public string code;
      public string desc;
   }

   public class BillingInfo
   {
      public string code;
      public string desc;
   }

   public class IcdInfo
   {
      public string code;
      public string desc;
   }
}
