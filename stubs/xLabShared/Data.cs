// Stand-in for the maker's shared lab-data library: settings, the MariaDB connection and the
// one reflective mapper that loads and saves every entity.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using MySqlConnector;

namespace xLabShared
{
   /// <summary>One database column: Get and Set its value; ToString gives the value.</summary>
   public class xField<T>
   {
      protected T m_value;
      public T Get() => m_value;
      public void Set(T value) => m_value = value;
      public override string ToString() => m_value?.ToString() ?? string.Empty;
   }

   /// <summary>A column whose Set takes any value and converts it to T.</summary>
   public class xFieldObj<T> : xField<T>
   {
      public void Set(object value) => m_value = (T)DbMap.Convert(value, typeof(T));
   }

   /// <summary>What a save does with a record.</summary>
   public enum eStatus { Unprocessed, add, edit, delete }

   /// <summary>The database settings and dsport from xDataServer.xml.</summary>
   public class readXML
   {
      public static readXML Instance { get; } = new readXML();
      public string server = "localhost";
      public string port = "3306";
      public string database = string.Empty;
      public string user = string.Empty;
      public string password = string.Empty;
      public string dsPort = "10000";

      /// <summary>Reads CommonApplicationData\company\product\fileName; false when it is missing or has no db part.</summary>
      public bool readDBxml(string company, string product, string fileName)
      {
         var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), company, product, fileName);
         if (!File.Exists(path))
            return false;
         try
         {
            var root = XElement.Load(path);
            var db = root.Descendants("db").FirstOrDefault();
            if (db == null)
               return false;
            string value(XElement parent, string name, string current) => parent?.Element(name)?.Value.Trim() ?? current;
            server = value(db, "server", server);
            port = value(db, "port", port);
            database = value(db, "database", database);
            user = value(db, "user", user);
            password = value(db, "password", password);
            dsPort = value(root.Descendants("ds").FirstOrDefault(), "dsport", dsPort);
            return true;
         }
         catch (Exception)
         {
            return false;
         }
      }

      internal string ConnectionString => new MySqlConnectionStringBuilder
      {
         Server = server, Port = uint.Parse(port), Database = database, UserID = user, Password = password,
         AllowUserVariables = true, ConvertZeroDateTime = true, ConnectionTimeout = 5
      }.ConnectionString;
   }

   /// <summary>Process-wide values.</summary>
   public class GlobalData
   {
      public static GlobalData Instance { get; } = new GlobalData();
      public Guid xDSGuid;
      public Guid xLabGuid;
      public WpDsClient xWpDsClient;
   }

   /// <summary>A connection to the database that readXML names; the constructor throws when it cannot connect.</summary>
   public class MySQLHelper
   {
      private readonly MySqlConnection m_connection;

      public MySQLHelper()
      {
         m_connection = new MySqlConnection(readXML.Instance.ConnectionString);
         m_connection.Open();
      }

      /// <summary>Runs a query; args fill @p0, @p1 ... in order.</summary>
      public DataTable dtQuery(string query, params object[] args)
      {
         var table = new DataTable();
         using (var reader = Command(query, args).ExecuteReader())
            table.Load(reader);
         return table;
      }

      /// <summary>Runs a statement and returns the rows it touched; args fill @p0, @p1 ... in order.</summary>
      public int Execute(string query, params object[] args) => Command(query, args).ExecuteNonQuery();

      public long LastInsertId => Convert.ToInt64(Command("SELECT LAST_INSERT_ID()", new object[0]).ExecuteScalar());

      public void Disconnect() => m_connection.Close();

      private MySqlCommand Command(string query, object[] args)
      {
         var cmd = new MySqlCommand(query, m_connection);
         for (int i = 0; i < args.Length; i++)
            cmd.Parameters.AddWithValue("@p" + i, DbMap.ToDb(args[i]));
         return cmd;
      }
   }

   public static class DataRowExtensions
   {
      public static int? ToInt(this DataRow row, string column) =>
         row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? System.Convert.ToInt32(row[column]) : (int?)null;
   }

   /// <summary>
   /// Loads a DataRow into an entity and saves one back. An entity's public fields and properties
   /// named as columns are mapped: xField members by their value, enums as ints, Guids as "B" strings.
   /// </summary>
   public static class DbMap
   {
      private static readonly ConcurrentDictionary<string, string[]> s_columns = new ConcurrentDictionary<string, string[]>();

      public static List<T> Query<T>(string query, params object[] args) where T : new()
      {
         var db = new MySQLHelper();
         try { return db.dtQuery(query, args).Rows.Cast<DataRow>().Select(Load<T>).ToList(); }
         finally { db.Disconnect(); }
      }

      /// <summary>The first row of the query, or null.</summary>
      public static T QueryOne<T>(string query, params object[] args) where T : class, new() => Query<T>(query, args).FirstOrDefault();

      public static DataTable Table(string query, params object[] args)
      {
         var db = new MySQLHelper();
         try { return db.dtQuery(query, args); }
         finally { db.Disconnect(); }
      }

      public static int Execute(string query, params object[] args)
      {
         var db = new MySQLHelper();
         try { return db.Execute(query, args); }
         finally { db.Disconnect(); }
      }

      public static T Load<T>(DataRow row) where T : new()
      {
         var entity = new T();
         foreach (DataColumn col in row.Table.Columns)
         {
            var member = Member(typeof(T), col.ColumnName);
            if (member == null || row[col] == DBNull.Value)
               continue;
            SetMember(member, entity, row[col]);
         }
         return entity;
      }

      /// <summary>Saves by the entity's status: add inserts, edit updates, delete deletes. The status is then Unprocessed.</summary>
      public static void Save(object entity, string table, string key)
      {
         var statusMember = Member(entity.GetType(), "status");
         switch ((eStatus)GetValue(statusMember, entity))
         {
            case eStatus.add: Insert(entity, table, key); break;
            case eStatus.edit: Update(entity, table, key); break;
            case eStatus.delete: Delete(entity, table, key); break;
            default: return;
         }
         SetValue(statusMember, entity, eStatus.Unprocessed);
      }

      /// <summary>Inserts the entity's columns; an empty key is left to AUTO_INCREMENT and read back.</summary>
      public static void Insert(object entity, string table, string key)
      {
         var values = Values(entity, table);
         var keyValue = values.FirstOrDefault(v => v.Key == key).Value;
         if (keyValue == null || keyValue is DBNull || (keyValue is int i && i == 0))
            values.RemoveAll(v => v.Key == key);
         var db = new MySQLHelper();
         try
         {
            db.Execute($"INSERT INTO {table} ({string.Join(",", values.Select(v => v.Key))}) VALUES ({string.Join(",", values.Select((v, n) => "@p" + n))})",
                       values.Select(v => v.Value).ToArray());
            if (values.All(v => v.Key != key) && Member(entity.GetType(), key) is MemberInfo km)
               SetMember(km, entity, db.LastInsertId);
         }
         finally { db.Disconnect(); }
      }

      public static void Update(object entity, string table, string key)
      {
         var values = Values(entity, table).Where(v => v.Key != key).ToList();
         var args = values.Select(v => v.Value).ToList();
         args.Add(ToDb(GetValue(Member(entity.GetType(), key), entity)));
         Execute($"UPDATE {table} SET {string.Join(",", values.Select((v, n) => v.Key + "=@p" + n))} WHERE {key}=@p{values.Count}", args.ToArray());
      }

      public static void Delete(object entity, string table, string key) =>
         Execute($"DELETE FROM {table} WHERE {key}=@p0", ToDb(GetValue(Member(entity.GetType(), key), entity)));

      /// <summary>A value as the database takes it.</summary>
      public static object ToDb(object value)
      {
         if (value == null) return DBNull.Value;
         var type = value.GetType();
         if (IsField(type)) return ToDb(type.GetMethod("Get").Invoke(value, null));
         if (type.IsEnum) return System.Convert.ToInt32(value);
         if (value is Guid g) return g.ToString("B");
         return value;
      }

      /// <summary>A database value converted to type.</summary>
      public static object Convert(object value, Type type)
      {
         var target = Nullable.GetUnderlyingType(type) ?? type;
         if (value == null || value is DBNull)
            return target == type && type.IsValueType ? Activator.CreateInstance(type) : null;
         if (target.IsInstanceOfType(value)) return value;
         if (target.IsEnum) return value is string s ? Enum.Parse(target, s) : Enum.ToObject(target, System.Convert.ToInt32(value));
         if (target == typeof(Guid)) return Guid.Parse(value.ToString());
         if (target == typeof(string)) return value is byte[] b ? System.Text.Encoding.UTF8.GetString(b) : value.ToString();
         if (target == typeof(bool) && value is string str) return str == "1" || str.Equals("true", StringComparison.OrdinalIgnoreCase);
         return System.Convert.ChangeType(value, target);
      }

      private static List<KeyValuePair<string, object>> Values(object entity, string table)
      {
         var columns = s_columns.GetOrAdd(table, t => Table($"SELECT * FROM {t} LIMIT 0").Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray());
         return columns.Select(c => new { c, m = Member(entity.GetType(), c) })
                       .Where(x => x.m != null)
                       .Select(x => new KeyValuePair<string, object>(x.c, ToDb(GetValue(x.m, entity))))
                       .ToList();
      }

      private static void SetMember(MemberInfo member, object entity, object value)
      {
         var type = MemberType(member);
         if (IsField(type))
            type.GetMethod("Set", new[] { type.GetGenericArguments()[0] }).Invoke(GetValue(member, entity), new[] { Convert(value, type.GetGenericArguments()[0]) });
         else
            SetValue(member, entity, Convert(value, type));
      }

      private static bool IsField(Type type) =>
         type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(xField<>) || type.GetGenericTypeDefinition() == typeof(xFieldObj<>));

      private static MemberInfo Member(Type type, string name) =>
         (MemberInfo)type.GetField(name, BindingFlags.Public | BindingFlags.Instance) ?? type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);

      private static Type MemberType(MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
      private static object GetValue(MemberInfo m, object o) => m is FieldInfo f ? f.GetValue(o) : ((PropertyInfo)m).GetValue(o);
      private static void SetValue(MemberInfo m, object o, object v) { if (m is FieldInfo f) f.SetValue(o, v); else ((PropertyInfo)m).SetValue(o, v); }
   }
}
