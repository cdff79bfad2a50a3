/*
 * Provides query filters over change-balance records and a helper that bulk-inserts objects into
 * SQL Server tables. GetBalancesBefore takes each entity's latest change before a date and yields
 * them in a fixed order while their balances stay negative. SqlBulkCopyHelper.Run reads an object
 * type's public properties and copies their values into a DataTable. It then writes that table to
 * the server with SqlBulkCopy, matching columns by name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using LinqExtIn;
using NLog;
using ChangeBalances;
using System.Configuration;

namespace ChangeBalances
{
   public static class ShortChangeBalanceInfoExt
   {
      /// <summary>
      /// Returns a lazy sequence, so the database query runs only when the caller enumerates it.
      /// </summary>
      public static IEnumerable<ChangeBalanceInfo> GetBalancesBefore(this IQueryable<ChangeBalanceInfo> changeBalances, DateTime date)
      {
         // Groups changes before the date per entity. maxDate picks each entity's latest change,
         // and minDate sets the ordering below.
         var lastChanges = changeBalances
            .Where(change => change.date < date)
            .GroupBy(change => change.entity_guid)
            .Select(gr => new { maxDate = gr.Max(el => el.date), entity_guid = gr.Key, minDate = gr.Min(el => el.date) });

         // The join matches on both date and entity_guid, so only the latest change before the
         // date survives per entity. Several changes sharing that latest date all survive.
         foreach (var change in changeBalances
            .Where(change => change.deliveryBalance < 0)
            .Join(lastChanges, el => new { el.date, el.entity_guid }, el => new { date = el.maxDate, el.entity_guid }, (changeBalance, byDelivery) => new { changeBalance = changeBalance, minDate = byDelivery.minDate })
            .OrderBy(el => el.minDate)
            .ThenBy(el => el.changeBalance.entityKey)
            .Select(el => el.changeBalance))
         {
            // Runs in memory after the query. For entities ordered A (-5), B (3), C (-2), only A
            // is yielded, because B's non-negative balance stops the loop and C is never reached.
            if (change.balance < 0)
            {
               yield return change;
            }
            else
            {
               yield break;
            }
         }
      }

      public static IQueryable<ChangeBalanceInfo> ByAgreement(this IQueryable<ChangeBalanceInfo> items, int agreement_id)
      {
         return items.Where(el => el.agreement_id == agreement_id);
      }

      public static IQueryable<ChangeBalanceInfo> ByType(this IQueryable<ChangeBalanceInfo> items, int type)
      {
         return items.Where(el => el.changeBalanceType_id == type);
      }

      public static IQueryable<ChangeBalanceInfo> ByEntityKey(this IQueryable<ChangeBalanceInfo> items, string key)
      {
         return items.Where(el => el.entityKey == key);
      }

      public static IQueryable<ChangeBalanceInfo> ByDocumentGuid(this IQueryable<ChangeBalanceInfo> items, Guid? documentGuid)
      {
         return items.Where(el => el.entity_guid == documentGuid);
      }      
   }

   public class SqlBulkCopyHelper
   {

      private readonly string _connectionString;

      /// <summary>
      /// Reads the connection string named "ConnectionString" from the application configuration.
      /// </summary>
      public SqlBulkCopyHelper()
      {
         _connectionString = ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;
      }

      public SqlBulkCopyHelper(string connectionString)
      {
         _connectionString = connectionString;
      }

      /// <summary>
      /// The DataTable gets a column for each public instance property except one named "id". Each
      /// column is mapped by name, so the destination table must have columns with the same names.
      /// </summary>
      public void Run<T>(IEnumerable<T> items, string destinationTableName)
      {        
         string[] propertyNames = GetProperties<T>();
         InsertDataWithBulkCopy(GetDataTable(items, propertyNames), _connectionString, destinationTableName);  
      }

      public void RunFromDataTable(DataTable dataTable, string destinationTableName)
      {
         InsertDataWithBulkCopy(dataTable, _connectionString, destinationTableName);  
      }


      /// <summary>
      /// Creates a per-day folder under the configured ChangeBalanceFolder when needed. Agreement
      /// 42 gives a path like folder/date/42__date_HH-mm-ss.xml.
      /// </summary>
      public static string GetFileNameForAgreement(int agreement_id)
      {
         string path = ConfigurationManager.AppSettings["ChangeBalanceFolder"];

         DateTime now = DateTime.Now;
         string date = now.ToString("yyyy-MM-dd");
         string folder = Path.Combine(path, date);
         string time = now.ToString("yyyy-MM-dd_HH-mm-ss");
         if (!Directory.Exists(folder))
         {
            Directory.CreateDirectory(folder);
         }
         return Path.Combine(folder, string.Format("{0}__{1}.xml", agreement_id, time));
      }

      public static void InsertDataWithBulkCopy(DataTable dataTable, string connectionString, string destinationTableName)
      {
         using (SqlConnection dbConnection = new SqlConnection(connectionString))
         {
            dbConnection.Open();
            // SqlBulkCopy shares the opened connection, and disposing both ends the copy.
            using (SqlBulkCopy s = new SqlBulkCopy(dbConnection))
            {
               s.DestinationTableName = destinationTableName;

               foreach (DataColumn column in dataTable.Columns)
               {
                  // Maps each column to the destination column of the same name, so column order
                  // in the DataTable does not matter.
                  s.ColumnMappings.Add(column.ColumnName, column.ColumnName);
               }
               s.WriteToServer(dataTable);
            }
         }
      }

      /// <summary>
      /// Columns follow the order of the given names. A name that matches no public property throws
      /// ArgumentNullException, and the match is case-sensitive.
      /// </summary>
      public static DataTable GetDataTable<T>(IEnumerable<T> items, string[] stringPropertyes)
      {
         DataTable dataTable = new DataTable() { TableName = "tableName" };

         Type type = typeof(T);
         List<PropertyInfo> propertyInfos = new List<PropertyInfo>();
         foreach (string stringProperty in stringPropertyes)
         {
            PropertyInfo propertyInfo =
               type.GetProperties().FirstOrDefault(p => p.Name == stringProperty);
            if (propertyInfo == null)
            {
               throw new ArgumentNullException(String.Format("В классе {0} не найдено свойство {1}", typeof(T).Name, stringProperty));
            }
            propertyInfos.Add(propertyInfo);
         }

         PropertyInfo[] propertyes = propertyInfos.ToArray();

         AddColumsToDataTable(propertyes, dataTable);

         FillDataToDataTable(items, propertyes, dataTable);

         return dataTable;
      }

      private static void FillDataToDataTable<T>(IEnumerable<T> items, PropertyInfo[] propertyes, DataTable dataTable)
      {
         foreach (T item in items)
         {
            // Each row's array is built in the same order as the columns.
            object[] array = new object[propertyes.Length];
            for (int i = 0; i < propertyes.Length; i++)
            {
               var value = propertyes[i].GetValue(item, null);
               // Byte arrays are kept as they are, so binary columns receive raw bytes rather than
               // their type name from ToString.
               if (value != null && value.GetType() == typeof(byte[]))
               {
                  array[i] = value; 
               }
               else
               {
                  var str = value == null ? null : value.ToString();
                  // Converts every other value to text and stores empty text as null, which the
                  // row turns into DBNull. The column's type then converts the text, for example
                  // into a Guid.
                  array[i] = string.IsNullOrEmpty(str) ? null : str;
               }
            }
            dataTable.Rows.Add(array);
         }
      }

      private static void AddColumsToDataTable(IEnumerable<PropertyInfo> propertyes, DataTable dataTable)
      {
         foreach (PropertyInfo propertyInfo in propertyes)
         {
            // Columns that are neither Guid nor byte[] keep the DataColumn default type of string,
            // matching the text values stored in FillDataToDataTable.
            var col = new DataColumn(propertyInfo.Name) { AllowDBNull = true };
            // Both Guid and nullable Guid become a Guid column. Null values are allowed through
            // AllowDBNull.
            if (propertyInfo.PropertyType == typeof(Guid) || propertyInfo.PropertyType == typeof(Guid?))
            {
               col.DataType = typeof(Guid);
            }
            else if (propertyInfo.PropertyType == typeof(byte[]))
            {
               col.DataType = typeof(byte[]);
            }
            dataTable.Columns.Add(col);
         }
      }

      public static string[] GetProperties<T>()
      {
         return typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.Name != "id").Select(el => el.Name).ToArray();
      }
   }

}
