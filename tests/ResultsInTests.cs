using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using CommonDSLib;
using xEngine.Framework;
using xLabShared;
using Xunit;

namespace Tests
{
   /// <summary>Instrument results in through xwm_QueHandler's loop.</summary>
   [Collection("db")]
   public class ResultsInTests
   {
      [Fact]
      public void AstmResultsAreStoredOnTheCup()
      {
         TestDb.Reset();
         var dev = new xDevice { dev_type = kvDeviceType.astm, gGuid = Guid.NewGuid() };
         dev.dev_guid.Set(dev.gGuid.ToString("B"));
         dev.dev_name.Set("Analyzer");
         Assert.True(new xDeviceHelper().registerDevice(dev));
         TestDb.Exec("INSERT INTO instruments (inst_id, inst_guid) VALUES (1, @p0)", dev.dev_guid.Get());
         TestDb.Exec("INSERT INTO resultstatic (rs_id, rs_code, rs_type) VALUES (1,'NA',0),(2,'CL',0);"
                     + "INSERT INTO resultequates (re_instid, icode, rsid) VALUES (1,'NA',1),(1,'CL',2);"
                     + "INSERT INTO samples (s_id, s_accno) VALUES (1,'ACC1');"
                     + "INSERT INTO results (r_id, r_sid, r_rsid, r_status) VALUES (1,1,1,'C'),(2,1,2,'C');"
                     + "INSERT INTO cups (cup_idx, cup_id, cup_sid, cup_instrument, cup_status) VALUES (1,'CUP1',1,1,'C');"
                     + "INSERT INTO cresults (cr_cup, cr_rid, cr_rsid, cr_rstatus) VALUES (1,1,1,'C'),(1,2,2,'C')");

         var res = Guid.NewGuid();
         xClientDS.Open(res, null);
         var client = xClientDS.GetClientInfoByResource(res);
         client.gGuid = Guid.NewGuid();
         client.devices.Add(dev);
         var msg = new xwmResults
         {
            MessageUid = Guid.NewGuid(), SendingEntityUid = client.gGuid, SourceDeviceUid = dev.gGuid,
            BinaryBlob = Encoding.UTF8.GetBytes("H|\\^&\rP|1\rO|1|CUP1||^^^LYTE\rR|1|^^^NA|141|mmol/L||||F\rR|2|^^^CL|104|mmol/L||||F\rL|1|N\r"),
         };
         xClientDS.m_wireMsgInQue.Add(new WireMesssageIn(res, msg));

         var t = ThreadProcImpl.CreateThread(new xwm_QueHandler(new xParamDictionary(), 10).callBack);
         for (var until = DateTime.Now.AddSeconds(10); TestDb.Query("SELECT 1 FROM dsqueue").Rows.Count == 0 && DateTime.Now < until;)
            Thread.Sleep(50);
         t.Stop();
         t.WaitForExit(2000);

         var q = DbMap.QueryOne<DSQueue>("SELECT * FROM dsqueue");
         Assert.Equal(DSQMessageType.resultsin, q.dsq_messagetype);
         Assert.Equal(DSQStatus.completed, q.dsq_status);
         var cr = TestDb.Query("SELECT CONCAT(cr_rstatus, cr_raw) FROM cresults WHERE cr_cup=1 ORDER BY cr_rsid").Rows.Cast<DataRow>().Select(r => r[0].ToString());
         Assert.Equal(new[] { "S141", "S104" }, cr);
         Assert.Equal(new[] { "141", "104" }, TestDb.Query("SELECT r_raw FROM results WHERE r_status='S' ORDER BY r_id").Rows.Cast<DataRow>().Select(r => r[0].ToString()));
      }
   }
}
