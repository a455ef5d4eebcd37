/*
 * Checks result rules below the queue handlers: the ASTM parser and writer in xAstmStorage,
 * calculated tests built from a sample's other results, Westgard checks over stored QC runs, and
 * record locking. The parser tests use no database. The others reset it and seed only the rows
 * they read.
 */
using System;
using System.Linq;
using System.Text;
using xEngine.Framework;
using xLabShared;
using Xunit;

namespace Tests
{
   [Collection("db")]
   public class ResultsRulesTests
   {
      /// <summary>
      /// Two filler bytes are prefixed and the PacketBuffer starts at offset 2, so the parser sees
      /// the text from its first character.
      /// </summary>
      private static bool Parse(string text, out xAstmStorage storage)
      {
         storage = new xAstmStorage();
         return storage.Deserialize(new PacketBuffer(Encoding.UTF8.GetBytes("##" + text), 2, false), true);
      }

      [Fact]
      public void AstmParsesComponentsRepeatsAndComments()
      {
         // The header ends with CRLF and the rest with CR alone. With delimiters | \ ^ &, P puts
         // LAB7 in field 4 and, after 27 padding bars, 11 in field 36. O repeats its specimen
         // field into CUP1 and CUP2 and has its report time in field 23.
         var text = "H|\\^&|||Bs1200\r\n" +
                    "P|1||LAB7|123-45-6789|Doe^John^Q||19800215|M" + new string('|', 27) + "11\r" +
                    "O|1|CUP1\\CUP2||^^^CHEM7|R||20240102030405" + new string('|', 15) + "20240102040000\r" +
                    "R|1|^^^NA|140\\141|mmol/L|135-145|H||F|||20240102030500\r" +
                    "C|1|I|X^Hemolysed&F&sample|G\r" +
                    "R|2|^^^K|4.1|mmol/L|-1-5.1|||W\r" +
                    "L|1|N\r";
         Assert.True(Parse(text, out var s));
         var p = s.Header.Patients.Single();
         Assert.Equal(("Doe", "John", "Q"), (p.f06_Patient.c01_LastName, p.f06_Patient.c02_FirstName, p.f06_Patient.c03_Initial));
         Assert.Equal(("LAB7", "123-45-6789", "M", "11"), (p.f04_LabId, p.f05_SSN, p.f09_Sex, p.f36x_PatientType));
         Assert.Equal(new DateTime(1980, 2, 15), p.f08_DOB);
         var o = p.Orders.Single();
         Assert.Equal(new[] { "CUP1", "CUP2" }, o.f03_SpecimenIds);
         Assert.Equal("CHEM7", o.f05_TestIds[0].c04_TestCode);
         Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), o.f08_SpecimenCollectionTimestamp);
         Assert.Equal(new DateTime(2024, 1, 2, 4, 0, 0), o.f23_ResultsReportTimestamp);
         var na = o.Results[0];
         Assert.Equal("NA", na.f03_TestIds[0].c04_TestCode);
         Assert.Equal(new[] { "140", "141" }, na.f04_ResulValues);
         Assert.Equal(("135", "145", "H", "F"), (na.f06_ReferenceRanges[0].c01_Lo, na.f06_ReferenceRanges[0].c01_Hi, na.f07_ResultAbnormal[0], na.f09_ResultStatus));
         Assert.Equal(new DateTime(2024, 1, 2, 3, 5, 0), na.f12_StartedTimestamp);
         // &F& is the ASTM escape for the field delimiter, so the second comment component reads
         // back as Hemolysed|sample.
         Assert.Equal("Hemolysed|sample", na.Comments.Single().f04c2_CommentText);
         var k = o.Results[1];
         // The leading minus of -1 is kept as a sign, not taken as the range separator; K's empty
         // abnormal field gives an empty list and its missing start time gives DateTime.MinValue.
         Assert.Equal(("-1", "5.1"), (k.f06_ReferenceRanges[0].c01_Lo, k.f06_ReferenceRanges[0].c01_Hi));
         Assert.Empty(k.Comments);
         Assert.Empty(k.f07_ResultAbnormal);
         Assert.Equal(DateTime.MinValue, k.f12_StartedTimestamp);

         // the writer gives text that parses back to the same model
         var written = s.Serialize();
         Assert.True(Parse(written, out var again));
         // A second write of the reparsed storage must equal the first text exactly.
         Assert.Equal(written, again.Serialize());
      }

      /// <summary>
      /// The cases are no text at all, a patient with no header, a Q record where P would stand,
      /// and a result with no order before it.
      /// </summary>
      [Theory]
      [InlineData("")]
      [InlineData("P|1||LAB7\rL|1\r")]
      [InlineData("H|\\^&\rQ|1|^ALL\rL|1\r")]
      [InlineData("H|\\^&\rP|1\rR|1|^^^NA|140\rL|1\r")]
      public void AstmThatDoesNotParseGivesFalse(string text)
      {
         Assert.False(Parse(text, out _));
      }

      [Fact]
      public void AstmMissingFieldsGiveOneEmptyValue()
      {
         // Records holding only a sequence number still parse; an absent repeat field gives one
         // empty string and an absent component empty text, not null.
         Assert.True(Parse("H|\\^&\rP|1\rO|1\rR|1\rL|1\r", out var s));
         var o = s.Header.Patients[0].Orders[0];
         Assert.Equal(new[] { string.Empty }, o.f03_SpecimenIds);
         Assert.Equal(new[] { string.Empty }, o.Results[0].f04_ResulValues);
         Assert.Equal(string.Empty, o.Results[0].f03_TestIds[0].c04_TestCode);
      }

      private static DResult Value(int rsid, string raw)
      {
         var r = new DResult();
         r.r_rsid.Set(rsid);
         r.r_raw.Set(raw);
         return r;
      }

      [Fact]
      public void CalculationUsesTheSampleValuesAndGivesTheError()
      {
         TestDb.Reset();
         TestDb.Exec("INSERT INTO resultstatic (rs_id, rs_code, rs_type) VALUES (1,'NA',0),(2,'CL',0),(3,'CO2',0),(4,'AGAP',3),(5,'K',0)");
         TestDb.Exec("INSERT INTO calculations (calc_rsid, calc_formula) VALUES (4, '[NA]-[CL]-[CO2]')");
         var s = new Sample();
         s.resultList.AddRange(new[] { Value(1, "140"), Value(2, "100.5"), Value(3, "24"), Value(4, "") });
         var f = new Functions();

         // Passing rsid 2 (CL), an input of the AGAP formula, gives one calculation: 140 − 100.5 −
         // 24 = 15.5, with no error. Passing 5 (K), which no formula uses, gives none.
         var calc = f.doCalculation(null, null, s, f.setupCalculation(s), 2).Single();
         Assert.Equal((4, true, "15.5", string.Empty), (calc.rsid.Value, calc.isCalculated, calc.result, calc.error));
         Assert.Empty(f.doCalculation(null, null, s, f.setupCalculation(s), 5));

         s.resultList[2].r_raw.Set("n/a");
         // With CO2 at n/a, AGAP is still reported as calculated but carries the not-numeric
         // error.
         calc = f.doCalculation(null, null, s, f.setupCalculation(s), 1).Single();
         Assert.True(calc.isCalculated);
         Assert.Contains("[CO2] is not numeric", calc.error);
      }

      [Fact]
      public void WestgardRulesOverEarlierResults()
      {
         TestDb.Reset();
         TestDb.Exec("INSERT INTO qcm (qcm_id, qcm_lotno) VALUES (1, 'LOT1')");
         TestDb.Exec("INSERT INTO qcdef (qcdef_qcmid, qcdef_instid, qcdef_rsid, qcdef_mean, qcdef_sd) VALUES (1, 7, 1, 100, 2)");
         var qa = new QAHelper();
         var cup = new QCCUP { status = eStatus.add };
         cup.qcc_qcmid.Set(1); cup.qcc_instid.Set(7); cup.qcc_cup.Set("QC1");
         // Adds one QC result per SD value at hourly times from a fixed start, so each series runs
         // oldest first.
         void series(int rsid, params double[] sds)
         {
            for (int i = 0; i < sds.Length; i++)
            {
               var r = new QCCRESULTS();
               r.qccr_rsid.Set(rsid); r.qccr_dtrun.Set(new DateTime(2024, 1, 1).AddHours(i)); r.qccr_sd.Set(sds[i]);
               cup.qcrlist.Add(r);
            }
         }
         series(1, 0.5, 2.5);
         series(2, -0.5, 1.5, 1.2, 1.1);
         series(3, 1.0, -2.5);
         series(4, Enumerable.Repeat(0.5, 9).ToArray());
         Assert.True(qa.saveQCCup(cup));
         // 2 + 4 + 2 + 9 = 17 stored results.
         Assert.Equal(17, qa.readQCCup("QC1", 7).qcrlist.Count);

         // qcdef gives mean 100 and SD 2, so 104.8 is (104.8 − 100) / 2 = 2.4 SDs.
         qa.getQCSD(1, 7, 1, "104.8", out var sd, out var def);
         Assert.Equal(2.4, sd, 6);
         // 2.4 is beyond 2 SD, and with the earlier 2.5 two in a row are beyond +2 SD.
         Assert.Equal(new[] { "1-2s", "2-2s" }, qa.getViolationWG(1, 7, 1, 0, sd));
         // 1.5, 1.2, 1.1 and 1.3 make four in a row beyond +1 SD, while none reaches 2.
         Assert.Equal(new[] { "4-1s" }, qa.getViolationWG(1, 7, 2, 0, 1.3));
         // The earlier −2.5 and the new 2.5 lie 5 SD apart, more than 4.
         Assert.Equal(new[] { "1-2s", "R-4s" }, qa.getViolationWG(1, 7, 3, 0, 2.5));
         // Nine earlier 0.5 values and 0.7 make ten in a row on the same side of the mean.
         Assert.Equal(new[] { "10x" }, qa.getViolationWG(1, 7, 4, 0, 0.7));
         // −3.2 is beyond 3 SD, and the change of side ends the run of ten.
         Assert.Equal(new[] { "1-2s", "1-3s" }, qa.getViolationWG(1, 7, 4, 0, -3.2));
      }

      [Fact]
      public void LockedSampleIsRefusedUntilReleased()
      {
         TestDb.Reset();
         var lh = new LockingHelper();
         // An active LIS lock on record 5 refuses a lock of type yes; after releaseLock, the same
         // request becomes active.
         var lis = lh.lockRecord(5, LockType.LIS);
         Assert.Equal(LockStatus.active, lis.lockstatus);
         Assert.True(lh.IsLocked(5, LockType.LIS));
         Assert.NotEqual(LockStatus.active, lh.lockRecord(5, LockType.yes).lockstatus);
         lh.releaseLock(lis);
         Assert.False(lh.IsLocked(5, LockType.LIS));
         Assert.Equal(LockStatus.active, lh.lockRecord(5, LockType.yes).lockstatus);
      }
   }
}
