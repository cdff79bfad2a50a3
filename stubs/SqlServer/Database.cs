// Stand-in for Microsoft SQL Server: the tables of sql/schema.sql kept in memory, and the
// statements and procedures of this project computed over them as sql/schema.sql defines them.
// Anything else is refused with an error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// A result set (Columns and Rows), or the count of rows that a statement changed.
    /// </summary>
    public class Result
    {
        public Column[] Columns;
        public List<object[]> Rows = new List<object[]>();
        public long Count;
    }

    public class Table
    {
        public string Name;
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
        public int NextIdentity = 1;

        public int Ordinal(string column)
        {
            int ordinal = Columns.FindIndex(el => string.Equals(el.Name, column, StringComparison.OrdinalIgnoreCase));
            if (ordinal < 0)
                throw new ArgumentException(string.Format("Invalid column name '{0}' in table {1}.", column, Name));
            return ordinal;
        }
    }

    public class Database
    {
        private readonly Dictionary<string, Table> _tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Takes the tables from the CREATE TABLE statements of the schema (batches split by GO;
        /// procedures and functions are skipped), then the rows of each "table.csv" in the folder.
        /// </summary>
        public static Database Load(string schemaFile, string dataFolder)
        {
            var database = new Database();
            foreach (var batch in Regex.Split(File.ReadAllText(schemaFile), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                // Only each CREATE TABLE's name and its columns' names, types and sizes are kept.
                // NOT NULL, DEFAULT, keys and other constraints are dropped, so nothing later
                // enforces them as SQL Server would.
                var create = Regex.Match(Regex.Replace(batch, "--.*", ""), @"^\s*CREATE\s+TABLE\s+([\w\[\]\.]+)\s*\((.*)\)\s*;?\s*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (!create.Success)
                    continue;
                var table = new Table { Name = TableName(create.Groups[1].Value) };
                foreach (var definition in Regex.Split(create.Groups[2].Value, @",(?![^(]*\))"))
                {
                    var parts = Regex.Match(definition, @"^\s*\[?(\w+)\]?\s+(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?(.*)$", RegexOptions.Singleline);
                    var column = new Column(parts.Groups[1].Value, parts.Groups[2].Value.ToLowerInvariant());
                    column.Identity = parts.Groups[5].Value.IndexOf("IDENTITY", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (column.Type == "decimal" && parts.Groups[3].Success)
                    {
                        column.Precision = byte.Parse(parts.Groups[3].Value);
                        column.Scale = parts.Groups[4].Success ? byte.Parse(parts.Groups[4].Value) : (byte)0;
                    }
                    if (column.Type == "nvarchar" && parts.Groups[3].Success)
                        column.Length = int.Parse(parts.Groups[3].Value);
                    table.Columns.Add(column);
                }
                database._tables[table.Name] = table;
            }
            if (dataFolder != null)
                foreach (var table in database._tables.Values)
                {
                    string file = Path.Combine(dataFolder, table.Name + ".csv");
                    if (!File.Exists(file))
                        continue;
                    var lines = File.ReadAllLines(file).Where(el => el.Trim().Length > 0).ToArray();
                    var columns = lines[0].Split(',').Select(el => table.Columns[table.Ordinal(el.Trim())]).ToArray();
                    var rows = lines.Skip(1).Select(line => line.Split(',').Select((text, i) => Parse(columns[i], text.Trim())).ToArray()).ToList();
                    database.Insert(table.Name, columns, rows);
                }
            return database;
        }

        private static object Parse(Column column, string text)
        {
            if (text.Length == 0 || text.ToUpperInvariant() == "NULL")
                return null;
            switch (column.Type)
            {
                case "int": return int.Parse(text, CultureInfo.InvariantCulture);
                case "bit": return text == "1" || text.ToLowerInvariant() == "true";
                case "decimal": return decimal.Parse(text, CultureInfo.InvariantCulture);
                case "datetime": return DateTime.Parse(text, CultureInfo.InvariantCulture);
                case "uniqueidentifier": return Guid.Parse(text);
                default: return text;
            }
        }

        private static string TableName(string name)
        {
            name = name.Replace("[", "").Replace("]", "");
            return name.Substring(name.LastIndexOf('.') + 1);
        }

        public Table Table(string name)
        {
            Table table;
            if (!_tables.TryGetValue(TableName(name), out table))
                throw new ArgumentException(string.Format("Invalid object name '{0}'.", name));
            return table;
        }

        /// <summary>
        /// Adds rows whose values stand in the order of the given columns; IDENTITY ids are
        /// assigned where the columns leave them out.
        /// </summary>
        public void Insert(string tableName, Column[] columns, List<object[]> rows)
        {
            var table = Table(tableName);
            var ordinals = columns.Select(el => table.Ordinal(el.Name)).ToArray();
            foreach (var values in rows)
            {
                var row = new object[table.Columns.Count];
                for (int i = 0; i < ordinals.Length; i++)
                    row[ordinals[i]] = values[i];
                for (int i = 0; i < row.Length; i++)
                    if (table.Columns[i].Identity)
                    {
                        // A value given for an IDENTITY column is kept and only moves NextIdentity
                        // past it. SQL Server rejects such a value without IDENTITY_INSERT, and a
                        // bulk copy without KeepIdentity gets newly assigned ids there.
                        if (row[i] == null)
                            row[i] = table.NextIdentity;
                        table.NextIdentity = Math.Max(table.NextIdentity, (int)row[i] + 1);
                    }
                table.Rows.Add(row);
            }
        }

        /// <summary>
        /// The table named by "insert bulk", the statement with which SqlBulkCopy announces its rows.
        /// </summary>
        public static string InsertBulkTable(string text)
        {
            var match = Regex.Match(text, @"^\s*insert\s+bulk\s+([\w\[\]\.]+)", RegexOptions.IgnoreCase);
            return match.Success ? TableName(match.Groups[1].Value) : null;
        }

        /// <summary>
        /// The batches this project sends: "select * from T", SqlBulkCopy's metadata batch and its
        /// "insert bulk" statement.
        /// </summary>
        public Result[] Batch(string text)
        {
            var select = Regex.Match(text, @"^\s*select\s+\*\s+from\s+([\w\[\]\.]+)\s*;?\s*$", RegexOptions.IgnoreCase);
            if (select.Success)
            {
                var table = Table(select.Groups[1].Value);
                return new[] { Select(table, table.Rows, table.Columns.Select(el => el.Name).ToArray()) };
            }
            var metadata = Regex.Match(text, @"^\s*select\s+@@trancount;\s*SET\s+FMTONLY\s+ON\s+select\s+\*\s+from\s+([\w\[\]\.]+)\s+SET\s+FMTONLY\s+OFF\s+exec\s+\S*sp_tablecollations_100\b", RegexOptions.IgnoreCase);
            if (metadata.Success)
            {
                var table = Table(metadata.Groups[1].Value);
                // @@trancount is always reported as 0, whatever transaction the connection has
                // open, where SQL Server reports the real nesting count.
                var tranCount = new Result { Columns = new[] { new Column("", "int") }, Rows = { new object[] { 0 } }, Count = 1 };
                var collations = new Result
                {
                    Columns = new[] { new Column("colid", "int"), new Column("name", "nvarchar") { Length = 128 }, new Column("tds_collation", "nvarchar") { Length = 128 }, new Column("collation", "nvarchar") { Length = 128 } },
                    Rows = table.Columns.Select((el, i) => new object[] { i + 1, el.Name, null, el.Type == "nvarchar" ? "SQL_Latin1_General_CP1_CI_AS" : null }).ToList()
                };
                collations.Count = collations.Rows.Count;
                return new[] { tranCount, new Result { Columns = table.Columns.ToArray() }, collations };
            }
            if (InsertBulkTable(text) != null)
            {
                // The column list and WITH options of the insert bulk statement are not read. Only
                // the table's existence is checked, and the rows are later matched by the names in
                // the bulk load's own column metadata.
                Table(InsertBulkTable(text));
                return new Result[0];
            }
            // Any other batch is refused with an error, where SQL Server would run it.
            throw new NotSupportedException("The stand-in does not answer this batch: " + text);
        }

        /// <summary>
        /// A stored procedure by name, or a statement sent through sp_executesql.
        /// </summary>
        public Result Call(string procedure, Dictionary<string, object> parameters)
        {
            switch (procedure)
            {
                case "deb_GetShortBalances":
                    return Balances("deb_ShortBalance", parameters, (date, byDate) => date > byDate, "ChangeBalanceType", "0 AS isNew");
                case "dsh_ModifedableBalancesByDate":
                    return Balances("ent_ChangeBalance", parameters, (date, byDate) => date < byDate, "changeBalanceType_id AS ChangeBalanceType", "id AS isNew");
            }
            object agreementId;
            parameters.TryGetValue("@agreement_id", out agreementId);
            var agreements = Table("ent_Agreement");
            var agreement = agreements.Rows.FirstOrDefault(el => Equals(el[agreements.Ordinal("id")], agreementId));
            // The statement is recognised by a substring, not parsed, so any statement containing
            // this parameter name gets this answer.
            if (procedure.Contains("@parentHolding_id"))
            {
                // The agreement's own flag, or for a contact in a holding the first agreement of the
                // parent contact.
                var contacts = Table("ent_Contacts");
                var contact = agreement == null ? null : contacts.Rows.FirstOrDefault(el => Equals(el[contacts.Ordinal("id_contact")], agreement[agreements.Ordinal("contactId")]));
                var parent = contact == null ? null : contact[contacts.Ordinal("parentHolding_id")];
                var rows = agreement == null ? new object[0][] : new[] { agreement };
                if (parent != null)
                    rows = contacts.Rows.Where(el => Equals(el[contacts.Ordinal("id_contact")], parent))
                        .SelectMany(p => agreements.Rows.Where(el => Equals(el[agreements.Ordinal("contactId")], p[contacts.Ordinal("id_contact")])))
                        .Take(1).ToArray();
                return Select(agreements, rows, "isDocumentAccounting");
            }
            if (procedure.Contains("[dbo].[IsRealDocumentAccounting](@agreement_id)"))
            {
                object value = agreement == null ? null : (object)((bool)agreement[agreements.Ordinal("isDocumentAccounting")] ? 1 : 0);
                return new Result { Columns = new[] { new Column("isDocumentAccounting", "int") }, Rows = { new[] { value } }, Count = 1 };
            }
            if (Regex.IsMatch(procedure, @"^\s*UPDATE \[ent_Agreement\]\s+SET \[isRealDocAccounting\] = @IsRealDocAccounting\s+WHERE id = @agreement_id\s*$"))
            {
                if (agreement != null)
                    agreement[agreements.Ordinal("isRealDocAccounting")] = parameters["@IsRealDocAccounting"];
                return new Result { Count = agreement == null ? 0 : 1 };
            }
            // Any other procedure or statement is refused, where SQL Server would run it.
            throw new NotSupportedException("The stand-in does not answer this call: " + procedure);
        }

        /// <summary>
        /// The agreement's rows of a balance table whose date passes the filter against @byDate,
        /// ordered by date then id, under the names that ChangeBalanceStored reads.
        /// </summary>
        private Result Balances(string tableName, Dictionary<string, object> parameters, Func<DateTime, DateTime, bool> filter, params string[] columns)
        {
            var table = Table(tableName);
            var rows = table.Rows
                .Where(el => Equals(el[table.Ordinal("agreement_id")], parameters["@agreement_id"]) && filter((DateTime)el[table.Ordinal("date")], (DateTime)parameters["@byDate"]))
                .OrderBy(el => (DateTime)el[table.Ordinal("date")]).ThenBy(el => (int)el[table.Ordinal("id")]);
            return Select(table, rows, new[] { "agreement_id", "date", "changeSum", "balance", "entityKey", "entityType_id", "entity_guid", "DebitoreDocumentKey", "DebitoreDocumentDate" }.Concat(columns).ToArray());
        }

        /// <summary>
        /// Projects rows on columns given as "name", "source AS name" or "0 AS name" (an int
        /// constant).
        /// </summary>
        private static Result Select(Table table, IEnumerable<object[]> rows, params string[] columns)
        {
            var result = new Result { Columns = new Column[columns.Length] };
            var sources = new Func<object[], object>[columns.Length];
            for (int i = 0; i < columns.Length; i++)
            {
                var parts = Regex.Split(columns[i], " AS ");
                int constant;
                if (int.TryParse(parts[0], out constant))
                {
                    result.Columns[i] = new Column(parts[1], "int");
                    sources[i] = row => constant;
                    continue;
                }
                int ordinal = table.Ordinal(parts[0]);
                var source = table.Columns[ordinal];
                result.Columns[i] = new Column(parts[parts.Length - 1], source.Type) { Precision = source.Precision, Scale = source.Scale, Length = source.Length, Identity = source.Identity };
                sources[i] = row => row[ordinal];
            }
            result.Rows = rows.Select(row => sources.Select(el => el(row)).ToArray()).ToList();
            result.Count = result.Rows.Count;
            return result;
        }
    }
}
