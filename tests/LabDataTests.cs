/*
 * Exercises two lab-data paths against the shared test database: choosing a reference range for a
 * result by the patient's sex and age, and saving an edited sample tree of cups, cup-result lines
 * and results. Each test calls TestDb.Reset and seeds only the rows it reads. The "db" collection
 * makes xUnit run it one after another with the other classes that use that database.
 */
using System;
using System.Linq;
using xLabShared;
using Xunit;

namespace Tests
{
   [Collection("db")]
   public class LabDataTests
   {
      /// <summary>
      /// The female row, 3 to 10, must win over the blank-sex row, 1 to 100, for a 30-year-old
      /// woman. So 12.5 gives H, 2 gives L even though it lies inside 1 to 100, and 5 gives no
      /// flag.
      /// </summary>
      [Theory]
      [InlineData("12.5", "H")]
      [InlineData("2", "L")]
      [InlineData("5", "")]
      public void ReferenceRangeFlags(string raw, string flag)
      {
         TestDb.Reset();
         TestDb.Exec("INSERT INTO refranges (rr_rsid, rr_sex, rr_agelo, rr_agehi, rr_lo, rr_hi) VALUES (7,'',0,999999,1,100),(7,'F',0,999999,3,10)");
         var p = new Patient();
         p.pt_sex.Set("F");
         p.pt_dob.Set(DateTime.Now.AddYears(-30));
         var r = new DResult();
         r.r_rsid.Set(7);
         r.r_raw.Set(raw);
         new PatientHelper().updateReferenceRanges(p, new Sample(), r);
         Assert.Equal("3 to 10", r.r_range.Get());
         Assert.Equal(flag, r.r_refflag.Get());
      }

      [Fact]
      public void UpdateSampleAddsEditsAndDeletes()
      {
         TestDb.Reset();
         TestDb.Exec("INSERT INTO patients (pt_id, pt_lname) VALUES (1,'Doe'); INSERT INTO visits (v_idx, v_pid) VALUES (1,1);"
                     + "INSERT INTO samples (s_id, s_pid, s_vid, s_accno) VALUES (1,1,1,'A1');"
                     + "INSERT INTO results (r_id, r_sid, r_rsid, r_raw, r_status) VALUES (1,1,7,'4','S');"
                     + "INSERT INTO cups (cup_idx, cup_id, cup_sid) VALUES (1,'C1',1),(2,'C2',1);"
                     + "INSERT INTO cresults (cr_id, cr_cup, cr_rid, cr_rsid, cr_rstatus) VALUES (1,1,1,7,'S'),(2,1,NULL,8,'C'),(3,2,NULL,9,'C')");
         var ph = new PatientHelper();
         var sample = ph.readBySample(1).samplist[0];
         var lines = sample.cuplist[0].crlist;
         // The cup line and the sample must share one result object for rsid 7, so an edit through
         // either shows in both.
         Assert.Same(lines[0].resultdata, sample.resultList.Single(r => r.r_rsid.Get() == 7));

         var rerun = new cresults(lines[0]);
         rerun.resultdata.r_raw.Set("5");
         rerun.cr_rstatus.Set("R");
         lines.Add(rerun);
         lines[1].resultdata.r_raw.Set("9");
         lines[1].resultdata.status = eStatus.add;
         lines[1].cr_rstatus.Set("S");
         lines[1].status = eStatus.add;
         sample.cuplist[1].status = eStatus.delete;
         ph.updateSample(sample, true);

         var rows = TestDb.Query("SELECT cr_cup, cr_rsid, cr_rstatus, r_raw FROM cresults LEFT JOIN results ON r_id = cr_rid ORDER BY cr_id").Rows;
         Assert.Equal(3, rows.Count);
         // Row 0 still reads 4 after the rerun was set to 5, so the copied cresults line carries
         // its own result object and not lines[0]'s.
         Assert.Equal(new object[] { 1, 7, "S", "4" }, rows[0].ItemArray);
         Assert.Equal(new object[] { 1, 8, "S", "9" }, rows[1].ItemArray);
         Assert.Equal(new object[] { 1, 7, "R", "5" }, rows[2].ItemArray);
         // Deleting cup 2 also drops its rsid 9 line, which is why every remaining cresults row
         // belongs to cup 1.
         Assert.Equal(1, TestDb.Query("SELECT * FROM cups").Rows.Count);
         Assert.Equal(3, TestDb.Query("SELECT * FROM results").Rows.Count);
      }
   }
}
