using xLabShared;

namespace CommonDSLib
{
   /// <summary>A sample the portal worker leaves out, and why.</summary>
   public class ExcludeSids
   {
      public int sid;
      public WebPortalReportStatus status;
   }
}
