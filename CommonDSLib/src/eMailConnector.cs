/*
 * Sends DSQueue Email rows over SMTP, one at a time, in the order Add receives them. Add puts a
 * row on a blocking queue, and a single background thread started by the constructor takes each
 * row, splits dsq_data into To, Subject and body, and sends it. A sent row is written back as
 * completed with a completion time; on a failure the error text is saved on the row with status
 * RequiresAction. The SMTP settings are read only once, in the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using xEngine.Framework;
using xLabShared;

namespace CommonDSLib
{
   /// <summary>
   /// Sends DSQueue Email rows over SMTP on its own background thread. A row's dsq_data is the
   /// message as UTF-8 text: "To: address", "Subject: text", an empty line, then the body.
   /// The server comes from smtp_server, smtp_port, smtp_from, smtp_user and smtp_password in the
   /// ds section of xDataServer.xml, read when the connector is built.
   /// </summary>
   public class eMailConnector
   {
      public static eMailConnector m_emailConnector;

      private readonly Logger m_log;
      private readonly BlockingCollection<DSQueue> m_queue = new BlockingCollection<DSQueue>();
      private readonly xParamDictionary m_smtp = new xParamDictionary();

      public eMailConnector(Logger log_)
      {
         m_log = log_;
         var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "xDataServer", "xDataServer.xml");
         if (File.Exists(file))
         {
            // Only childless elements under a ds element are read, with their values trimmed. When
            // the file is missing, m_smtp stays empty and every setting in send falls back to its
            // default, such as localhost and port 25.
            foreach (var e in XElement.Load(file).Descendants("ds").Elements().Where(e => !e.HasElements))
               m_smtp.Add(e.Name.LocalName, e.Value.Trim());
         }
         // Nothing in this class marks the queue complete, so this thread waits for rows until the
         // process exits.
         new Thread(run) { IsBackground = true, Name = "eMailConnector" }.Start();
      }

      /// <summary>Queues the row; the connector's thread sends it.</summary>
      public void Add(DSQueue entry_)
      {
         m_queue.Add(entry_);
      }

      private void run()
      {
         foreach (DSQueue q in m_queue.GetConsumingEnumerable())
         {
            try
            {
               send(q);
               q.dsq_status = DSQStatus.completed;
               q.dsq_dtcomplete.Set(DateTime.Now);
               new DSQueueHelper().writeDSQueue(q);
               m_log.Info("eMail sent: " + q.dsq_uid.Get());
            }
            catch (Exception ex)
            {
               // Only one level of inner exception is added to the text saved on the row.
               string msg = ex.Message + (ex.InnerException == null ? "" : " " + ex.InnerException.Message);
               m_log.Error("eMail not sent: " + q.dsq_uid.Get() + " " + msg);
               // Saving the failure has its own guard because an exception escaping the loop would
               // end run, and no later email would be sent.
               try { new DSQueueHelper().addDsqExceptionNoRepete(q, msg, DSQStatus.RequiresAction); }
               catch (Exception dbex) { m_log.Error("eMail row not saved: " + dbex.Message); }
            }
         }
      }

      private void send(DSQueue q)
      {
         // CRLF is turned into LF first, then the text is split once at the first blank line, so
         // the body may hold blank lines. For example, "To: a@b\nSubject: Final report
         // 12\n\nline1\n\nline2" gives the header block and the body "line1\n\nline2".
         string[] parts = Encoding.UTF8.GetString(q.dsq_data).Replace("\r\n", "\n").Split(new[] { "\n\n" }, 2, StringSplitOptions.None);
         // The first header line that starts with "Name:" wins, and the name is case-sensitive. A
         // missing header gives "", and an empty To makes MailMessage throw, which run records on
         // the row.
         string header(string name) => parts[0].Split('\n').Where(l => l.StartsWith(name + ":")).Select(l => l.Substring(name.Length + 1).Trim()).FirstOrDefault() ?? "";
         using (var client = new SmtpClient(m_smtp.ParamString("smtp_server", "localhost"), m_smtp.ParamInt("smtp_port", "25")) { Timeout = 30000 })
         using (var message = new MailMessage(m_smtp.ParamString("smtp_from", "xdataserver@localhost"), header("To"), header("Subject"), parts.Length > 1 ? parts[1] : ""))
         {
            // Credentials are set only when smtp_user is not empty; otherwise the message is sent
            // without authentication.
            if (m_smtp.ParamString("smtp_user", "") != "")
               client.Credentials = new NetworkCredential(m_smtp.ParamString("smtp_user", ""), m_smtp.ParamString("smtp_password", ""));
            client.Send(message);
         }
      }
   }
}
