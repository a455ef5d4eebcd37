// Stand-in for the maker's lab-data library: instruments, their code equates and workstations.
using System;
using System.Collections.Generic;

namespace xLabShared
{
   /// <summary>How an instrument names a cup: cups.cup_id, samples.s_accno or cups.cup_idx.</summary>
   public enum WorkstationRefBy { cupid = 0, accession = 1, worklistid = 2 }

   /// <summary>An instrument row (inst_guid is its device's dev_guid) with its device and code equates.</summary>
   public class Instrument
   {
      public xField<int?> inst_id = new xField<int?>();
      public xField<string> inst_guid = new xField<string>();
      /// <summary>Bits: 1 save unmatched, 8 ignore unmatched, 16 ranges from instrument, 32 units from instrument, 256 report unknown codes.</summary>
      public xField<int?> inst_attributes = new xField<int?>();
      public WorkstationRefBy inst_referenceby;
      public xDevice device;
      public List<ResultEquate> insttestlist = new List<ResultEquate>();
      public List<TestEquate> instTestEquList = new List<TestEquate>();
   }

   /// <summary>Instrument result code → result id (resultequates).</summary>
   public class ResultEquate
   {
      public xField<string> icode = new xField<string>();
      public xField<int?> rsid = new xField<int?>();
   }

   /// <summary>Instrument test code → test id (testequates).</summary>
   public class TestEquate
   {
      public xField<string> icode = new xField<string>();
      public xField<int?> tsid = new xField<int?>();
   }

   /// <summary>A workstation (worklist) row with the results on it.</summary>
   public class Workstation
   {
      public xField<int?> w_id = new xField<int?>();
      public xField<string> w_name = new xField<string>();
      public xField<int?> w_type = new xField<int?>();
      public List<WorkstationResults> resultList = new List<WorkstationResults>();
   }

   /// <summary>A result on a workstation's worklist.</summary>
   public class WorkstationResults
   {
      public xField<int?> x_rsid = new xField<int?>();
   }

   /// <summary>Reads instruments and workstations.</summary>
   public class WorkstationHelper
   {
      /// <summary>The instrument on the device with this GUID, with its device and equates; null when there is none.</summary>
      public Instrument readInstrumentByGUID(string guid)
      {
         if (Guid.TryParse(guid, out var g))
            guid = g.ToString("B");
         var inst = DbMap.QueryOne<Instrument>("SELECT * FROM instruments WHERE inst_guid=@p0", guid);
         if (inst == null)
            return null;
         inst.device = DbMap.QueryOne<xDevice>("SELECT * FROM devices WHERE dev_guid=@p0", guid);
         inst.insttestlist = DbMap.Query<ResultEquate>("SELECT * FROM resultequates WHERE re_instid=@p0", inst.inst_id.Get());
         inst.instTestEquList = DbMap.Query<TestEquate>("SELECT * FROM testequates WHERE te_instid=@p0", inst.inst_id.Get());
         return inst;
      }

      /// <summary>The workstations of an instrument (w_instid), each with its results.</summary>
      public List<Workstation> readWorkstationsByInst(int? instId)
      {
         var list = DbMap.Query<Workstation>("SELECT * FROM workstations WHERE w_instid=@p0 ORDER BY w_id", instId);
         foreach (var ws in list)
            ws.resultList = DbMap.Query<WorkstationResults>("SELECT * FROM workstationresults WHERE x_wid=@p0", ws.w_id.Get());
         return list;
      }
   }
}
