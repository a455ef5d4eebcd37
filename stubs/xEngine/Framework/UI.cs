// Stand-in for the maker's xEngine framework library: the interactive log window.
using System;
using System.Windows.Forms;

namespace xEngine.Framework.UI
{
   /// <summary>Window that shows each logged line; OnMessageLogged may be called from any thread.</summary>
   public class frmInteractiveMain : Form
   {
      private readonly TextBox m_lines = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, WordWrap = false };

      public frmInteractiveMain(xParamDictionary parameters)
      {
         Text = "xDataServer " + parameters?.ParamString("db-path", string.Empty);
         Width = 900;
         Height = 600;
         Controls.Add(m_lines);
      }

      public void OnMessageLogged(string message)
      {
         if (InvokeRequired)
         {
            // Once the window has closed it has no handle: the line stays in the log file only.
            try { BeginInvoke(new Action<string>(OnMessageLogged), message); }
            catch (InvalidOperationException) { }
            return;
         }
         lock (m_lines)
            m_lines.AppendText(message + Environment.NewLine);
      }
   }
}
