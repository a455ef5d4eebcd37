// Stand-in for the maker's xEngine framework library: service and registry helper.
using System;
using Microsoft.Win32;

namespace xEngine.Framework
{
   /// <summary>Service and registry helper.</summary>
   public static class ServiceInstaller
   {
      /// <summary>Writes rootKey\subKey\valueName = value (rootKey as "HKEY_USERS", ...); false on failure.</summary>
      public static bool CreateRegistryValue(string rootKey, string subKey, string valueName, string value)
      {
         try
         {
            if (!Enum.TryParse(rootKey.Replace("HKEY_", string.Empty).Replace("_", string.Empty), true, out RegistryHive hive))
               return false;
            using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (var key = root.CreateSubKey(subKey))
               key.SetValue(valueName, value);
            return true;
         }
         catch (Exception)
         {
            return false;
         }
      }
   }
}
