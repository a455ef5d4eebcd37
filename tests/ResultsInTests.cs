/*
 * Feeds ASTM result text through the inbound path. Send seeds an instrument, a sample whose cup
 * CUP1 holds NA, CL and the calculated GAP, and logs in a client holding the instrument's device.
 * It puts an xwmResults message on xClientDS.m_wireMsgInQue and runs xwm_QueHandler's callback
 * until a dsqueue row exists. The tests then check that resultsin row and the stored cup lines and
 * results.
 */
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
      /// <summary>
      /// Instrument 1 on a logged-in engine; sample 1 with cup CUP1 holding NA, CL and the calculated
      /// GAP = [NA]-[CL]. Sends the ASTM text as a results message and returns its resultsin row.
      /// </summary>
      static DSQueue Send(string astm)
      {
         TestDb.Reset();
         var dev = new xDevice { dev_type = kvDeviceType.astm, gGuid = Guid.NewGuid() };
         dev.dev_guid.Set(dev.gGuid.ToString("B"));
         dev.dev_name.Set("Analyzer");
         Assert.True(new xDeviceHelper().registerDevice(dev));
         // inst_guid ties instrument 1 to the device, so results sent from that device are matched
         // to the instrument's equates NA and CL.
         TestDb.Exec("INSERT INTO instruments (inst_id, inst_guid) VALUES (1, @p0)", dev.dev_guid.Get());
         TestDb.Exec("INSERT INTO resultstatic (rs_id, rs_code, rs_type) VALUES (1,'NA',0),(2,'CL',0),(3,'GAP',3);"
                     + "INSERT INTO calculations (calc_rsid, calc_formula) VALUES (3, '[NA]-[CL]');"
                     + "INSERT INTO resultequates (re_instid, icode, rsid) VALUES (1,'NA',1),(1,'CL',2);"
                     + "INSERT INTO samples (s_id, s_accno) VALUES (1,'ACC1');"
                     + "INSERT INTO results (r_id, r_sid, r_rsid, r_status) VALUES (1,1,1,'C'),(2,1,2,'C');"
                     + "INSERT INTO cups (cup_idx, cup_id, cup_sid, cup_instrument, cup_status) VALUES (1,'CUP1',1,1,'C');"
                     + "INSERT INTO cresults (cr_cup, cr_rid, cr_rsid, cr_rstatus) VALUES (1,1,1,'C'),(1,2,2,'C'),(1,NULL,3,'C')");

         var res = Guid.NewGuid();
         xClientDS.Open(res, null);
         var client = xClientDS.GetClientInfoByResource(res);
         client.gGuid = Guid.NewGuid();
         client.devices.Add(dev);
         // The sender is the client's engine and the source is the device it holds, as the inbound
         // handler needs to find both.
         var msg = new xwmResults
         {
            MessageUid = Guid.NewGuid(), SendingEntityUid = client.gGuid, SourceDeviceUid = dev.gGuid,
            BinaryBlob = Encoding.UTF8.GetBytes(astm),
         };
         xClientDS.m_wireMsgInQue.Add(new WireMesssageIn(res, msg));

         // Stops at the first dsqueue row, so QueryOne below reads the one row this message
         // produced.
         TestDb.RunUntil(new xwm_QueHandler(new xParamDictionary(), 10).callBack, () => TestDb.Query("SELECT 1 FROM dsqueue").Rows.Count > 0);
         return DbMap.QueryOne<DSQueue>("SELECT * FROM dsqueue");
      }

      /// <summary>
      /// One string per line of cup 1, in rsid order: status, raw and flag joined by spaces.
      /// CONCAT_WS skips NULLs, so "S 141 " shows an empty flag while the GAP line, with neither
      /// value set, reads just "S".
      /// </summary>
      static string[] Cup() => TestDb.Query("SELECT CONCAT_WS(' ', cr_rstatus, cr_raw, cr_resflag) FROM cresults WHERE cr_cup=1 ORDER BY cr_rsid").Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToArray();

      [Fact]
      public void AstmResultsAreStoredOnTheCup()
      {
         // CL comes with a warning status and no comment: it is flagged I.
         var q = Send("H|\\^&\rP|1\rO|1|CUP1||^^^LYTE\rR|1|^^^NA|141|mmol/L||||F\rR|2|^^^CL|104|mmol/L||||W\rL|1|N\r");
         Assert.Equal(DSQMessageType.resultsin, q.dsq_messagetype);
         Assert.Equal(DSQStatus.completed, q.dsq_status);
         Assert.Equal(new[] { "S 141 ", "S 104 I", "S" }, Cup());
         // The GAP result comes from the formula: 141 − 104 = 37, stored with the two measured
         // results.
         Assert.Equal(new[] { "141", "104", "37" }, TestDb.Query("SELECT r_raw FROM results WHERE r_status='S' ORDER BY r_id").Rows.Cast<DataRow>().Select(r => r[0].ToString()));
         // An empty locking table shows every lock taken while storing was released.
         Assert.Equal(0, TestDb.Query("SELECT * FROM locking").Rows.Count);
      }

      [Fact]
      public void AQcCupWithAnUnknownLotLeavesTheRowRequiringAction()
      {
         // LOTX lands in field 4 and 12 in field 36, after 35 bars in all, the field parsed as
         // f36x_PatientType. With the order's cup QC1, the row must end RequiresAction with the
         // unknown-lot text.
         var q = Send("H|\\^&\rP|1||LOTX" + new string('|', 32) + "12\rO|1|QC1||^^^LYTE\rR|1|^^^NA|141\rL|1|N\r");
         Assert.Equal(DSQStatus.RequiresAction, q.dsq_status);
         Assert.Contains("Unknown QC Lot Number", q.dsq_exceptions.Get());
      }
   }
}
