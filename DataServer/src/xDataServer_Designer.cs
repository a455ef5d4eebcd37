/*
 * Designer half of xDataServer: creates its component container, sets ServiceName and disposes the
 * container with the service.
 */
using DataServer;
namespace DataServer
{
   public partial class xDataServer
   {
      private System.ComponentModel.IContainer components = null;

      /// <summary> 
      /// Clean up any resources being used.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      private void InitializeComponent()
      {
         components = new System.ComponentModel.Container();
         this.ServiceName = "xDataServer";
      }

   }
}
