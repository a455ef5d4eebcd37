using xLabShared;

namespace CommonDSLib
{
   /// <summary>The database settings the portal uses: those of xDataServer.xml.</summary>
   public static class DatabaseXML
   {
      /// <summary>Reads the db part of xDataServer.xml into readXML (left as it is when the file is missing).</summary>
      public static void Read() => readXML.Instance.readDBxml("TorsaLor", "xDataServer", "xDataServer.xml");
   }
}
