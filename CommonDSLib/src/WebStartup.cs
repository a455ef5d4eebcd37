using xEngine.Framework;
using xLabShared;

namespace CommonDSLib
{
   /// <summary>Web-portal start: Initialize logs the portal's state before the portal worker starts.</summary>
   public class WebStartup
   {
      private static Logger s_log;

      public WebStartup(Logger log)
      {
         s_log = log;
      }

      public static void Initialize()
      {
         var portal = GlobalData.Instance.xWpDsClient == null ? "no WPDS data server configured" : "WPDS client ready";
         s_log?.Info($"Web portal: {portal}, {new xPortalHelper().ReadxPortalClients().Count} portal client(s)");
      }
   }
}
