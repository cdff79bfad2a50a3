/*
 * Loads an agreement's balance movements from SQL Server through stored procedures, reads and
 * writes the agreement's document-accounting flags, and bulk-inserts the new movements at the end.
 * Each query opens its own connection from one shared connection string. CreateCBDbRepository
 * keeps the list it is given and wraps it in a ChangeBalanceDbRepository, so rows the calculation
 * adds through that repository land in the same list. Save then inserts the id <= 0 rows and
 * empties the list. Every call uses the agreement id fixed at construction, except
 * SetIsRealDocAccountingToAgreement, which takes its own.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using LinqExtIn;
using NLog;

namespace ChangeBalances
{
    public class ChangeBalanceStored : IChangeBalanceStored
    {
        /// <summary>
        /// Read once when the type is first used; a missing ConnectionString entry fails there,
        /// before any method runs.
        /// </summary>
        private static readonly string connectionString = ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;
        /// <summary>
        /// Null until CreateCBDbRepository assigns it; Save reads it, so that call must come first.
        /// </summary>
        private List<ChangeBalanceInfo> _changeBalances;
        private readonly int _agreement_id;
        private readonly SqlBulkCopyHelper _sqlBulkCopyHelper;

        public ChangeBalanceStored(int agreement_id)
        {
            _agreement_id = agreement_id;
        }

        /// <summary>
        /// Rows come back in the order the procedure returns them, and Recalculate applies them in
        /// that order.
        /// </summary>
        public List<ChangeBalanceInfo> ChangeBalanceWithDate(DateTime minDate, Logger logger)
        {
            var sqlCommand = new SqlCommand("deb_GetShortBalances")
            {
                CommandType = CommandType.StoredProcedure,
                Parameters =
                    {
                        DataContextExt.GetSqlDateParametr("@byDate", minDate), 
                        DataContextExt.GetSqlIntParametr("@agreement_id", _agreement_id)
                    }
            };
            return GetChangeBalanceFromStoredProcedure(logger, sqlCommand);
        }

        /// <summary>
        /// Shared row mapper for both procedures, so each must return the same column names.
        /// </summary>
        private static List<ChangeBalanceInfo> GetChangeBalanceFromStoredProcedure(Logger logger, SqlCommand command)
        {
            List<ChangeBalanceInfo> result = new List<ChangeBalanceInfo>();
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                command.Connection = connection;
                // Allows up to 120 seconds instead of the 30-second default.
                command.CommandTimeout = 120;
                connection.Open();
                try
                {
                    SqlDataReader sqlDataReader = command.ExecuteReader();

                    while (sqlDataReader.Read())
                    {
                        // Direct casts need agreement_id, changeSum, balance, date,
                        // ChangeBalanceType, isNew and DebitoreDocumentDate to be non-null; a
                        // DBNull there throws and lands in the catch below. StartChangeBalance
                        // keeps the sum only for Delivery rows and is 0 for every other type. The
                        // id comes from isNew, which decides whether Add and Save treat the row as
                        // new (id <= 0). A DBNull entity_guid becomes an empty string and then
                        // null.
                        var changeBalanceInfo = new ChangeBalanceInfo
                        {
                            agreement_id = (int)sqlDataReader["agreement_id"],
                            changeSum = (decimal)sqlDataReader["changeSum"],
                            StartChangeBalance = (int)sqlDataReader["ChangeBalanceType"] == (int)ChangeBalanceTypeCode.Delivery ? (decimal)sqlDataReader["changeSum"] : 0,
                            changeBalanceType_id = (int)sqlDataReader["ChangeBalanceType"],
                            balance = (decimal)sqlDataReader["balance"],
                            date = (DateTime)sqlDataReader["date"],
                            id = (int)sqlDataReader["isNew"],
                            entityKey = sqlDataReader["entityKey"].ToString(),
                            entityType_id = ParseInt(sqlDataReader["entityType_id"]),
                            entity_guid = ParseGuidNullable(sqlDataReader["entity_guid"].ToString()),
                            DebitoreDocumentDate = (DateTime)sqlDataReader["DebitoreDocumentDate"],
                            DebitoreDocumentKey = sqlDataReader["DebitoreDocumentKey"].ToString()
                        };
                        result.Add(changeBalanceInfo);
                    }
                }
                catch (Exception ex)
                {
                    // The original exception and the procedure name reach only the log; the caller
                    // gets a plain Exception without them.
                    logger.Error("Ошибка выполнения хранимой процедуры {1}. Ошибка: {0}", ex, command.CommandText);
                    throw new Exception();
                }
            }
            return result;
        }

        public static int? ParseInt(object value)
        {
            // Null and DBNull both give null; any other value must be a boxed int, or the cast
            // throws InvalidCastException.
            if (value == null || value == DBNull.Value)
                return null;
            return (int)value;
        }

        public static Guid? ParseGuidNullable(string value)
        {
            // An empty string, which is what a DBNull column gives after ToString, means no Guid;
            // a malformed value throws with the text in the message.
            if (string.IsNullOrEmpty(value))
                return null;
            try
            {
                return Guid.Parse(value);
            }
            catch (Exception)
            {
                throw new Exception(string.Format("Не возможно распарсить значение Guid '{0}'", value));
            }
        }

        public List<ChangeBalanceInfo> GetInitBalances(DateTime minDate, Logger logger)
        {
            // Same parameters and row mapping as ChangeBalanceWithDate but a different procedure;
            // Recalculate uses these rows as the repository's starting state.
            var sqlCommand = new SqlCommand("dsh_ModifedableBalancesByDate")
            {
                CommandType = CommandType.StoredProcedure,
                Parameters =
                    {
                        DataContextExt.GetSqlDateParametr("@byDate", minDate), 
                        DataContextExt.GetSqlIntParametr("@agreement_id", _agreement_id)
                    }
            };
            return GetChangeBalanceFromStoredProcedure(logger, sqlCommand);
        }

        public void SetIsRealDocAccountingToAgreement(int agreement_id, bool value)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                // Parameterized update on the agreement passed in, not the constructor's; the text
                // has no placeholders, so string.Format leaves it unchanged.
                var command =
                    new SqlCommand(string.Format(@"UPDATE [ent_Agreement]
                                       SET [isRealDocAccounting] = @IsRealDocAccounting
                                     WHERE id = @agreement_id"))
                        {
                            CommandType = CommandType.Text,
                            Connection = connection,
                            Parameters = { DataContextExt.GetSqlIntParametr("@agreement_id", agreement_id), DataContextExt.GetSqlBoolParametr("@IsRealDocAccounting", value) }
                        };
                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    // Any failure, including opening the connection, is wrapped with the agreement
                    // id, the value and the original exception text.
                    throw new Exception(string.Format("Не удалось установить значение {1} в поле \"IsRealDocAccounting\" договора {0}. Ошибка: {2}", agreement_id, value, e));
                }
            }
        }

        public bool IsDocumentAccounting()
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                // Without a parent holding on the agreement's contact, the agreement's own
                // isDocumentAccounting is returned. Otherwise the flag comes from the first row
                // returned among agreements of the parent holding contact, with no ordering.
                var command =
                    new SqlCommand(string.Format(@"declare @parentHolding_id bit

                                    set @parentHolding_id = (select c.parentHolding_id
                                    from ent_Agreement a
                                    inner join ent_Contacts c on c.id_contact = a.contactId
                                    where a.id = @agreement_id)

                                    if (@parentHolding_id is null)
                                    begin
	                                    select a.isDocumentAccounting as isDocumentAccounting
	                                    from ent_Agreement a
	                                    where a.id = @agreement_id
                                    end
                                    else 
                                    begin

                                    SELECT TOP 1 ap.isDocumentAccounting as isDocumentAccounting
  
                                      FROM ent_Agreement a
                                      inner join ent_Contacts c on c.id_contact = a.contactId
                                      inner join ent_Contacts p on c.parentHolding_id = p.id_contact
                                      inner join ent_Agreement ap on ap.contactId = p.id_contact

                                      where a.id = @agreement_id

                                      end")){
                        CommandType = CommandType.Text,
                        Connection = connection,
                        Parameters = { DataContextExt.GetSqlIntParametr("@agreement_id", _agreement_id) }
                    };
                // Opened outside the try, so connection errors reach the caller unwrapped.
                connection.Open();
                try
                {
                    SqlDataReader sqlDataReader = command.ExecuteReader();
                    if (sqlDataReader.Read())
                    {
                        // A NULL column makes this cast throw, and the catch below wraps that
                        // error.
                        return (bool)sqlDataReader["isDocumentAccounting"];
                    }
                    // Thrown inside the try, so the catch wraps it again and its message ends up
                    // inside the outer one.
                    throw new Exception(string.Format("Договор {0} не найден", _agreement_id));
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Ошибка получения договора {0}. Ошибка: {1}", _agreement_id, e));
                }
            }
        }

        public bool IsRealyDocAccountingAgreement(Logger logger)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                // Calls the scalar function IsRealDocumentAccounting; only a result of 1 counts as
                // true, and any other value logs a warning and returns false.
                var command =
                    new SqlCommand("select [dbo].[IsRealDocumentAccounting](@agreement_id) as isDocumentAccounting")
                        {
                            CommandType = CommandType.Text,
                            Connection = connection,
                            Parameters = { DataContextExt.GetSqlIntParametr("@agreement_id", _agreement_id) }
                        };
                // As in IsDocumentAccounting, open failures escape unwrapped, while read failures,
                // including a NULL result, are wrapped.
                connection.Open();
                try
                {
                    SqlDataReader sqlDataReader = command.ExecuteReader();
                    if (sqlDataReader.Read())
                    {
                        bool result = (int) sqlDataReader["isDocumentAccounting"] == 1;
                        if (!result)
                            logger.Warn("Договор будет расчитан как не по документам расчетов");
                        return result;
                    }
                    throw new Exception(string.Format("Договор {0} не найден", _agreement_id));
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Ошибка получения договора {0}. Ошибка: {1}", _agreement_id, e));
                }
            }
        }

        /// <summary>
        /// Inserts only the new rows. On failure it logs and rethrows without clearing, so the list
        /// stays as it was.
        /// </summary>
        public void Save()
        {
            var logger = LogManager.GetLogger("ChangeBalanceLog");
            try
            {
                // Deferred query: the id <= 0 filter runs when the table is built, over the list
                // shared with the repository.
                var changeBalanceInfos = _changeBalances.Where(el => (el.id <= 0));
                // Column names handed over with the rows to build the table for ent_ChangeBalance;
                // id is not among them.
                string[] columns = new[] {"date", "agreement_id", "balance", "changeBalanceType_id", "changeSum", "entityKey", "deliveryBalance", "entityType_id", "entity_guid", "dateCompensation", "DebitoreDocumentKey", "DebitoreDocumentDate"};
                var dataTable = SqlBulkCopyHelper.GetDataTable(changeBalanceInfos, columns);
                if (SaveXml)
                {
                    // Optional copy of exactly the rows about to be inserted, written to a file
                    // named for the agreement before the insert runs.
                    dataTable.WriteXml(SqlBulkCopyHelper.GetFileNameForAgreement(_agreement_id));
                }
                SqlBulkCopyHelper.InsertDataWithBulkCopy(dataTable, connectionString, "ent_ChangeBalance");
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Ошибка при записи данных пересчета баланса по договору {0}. Ошибка: {1}", _agreement_id, exception));
                throw;
            }
            // Clearing only after a successful insert keeps a second Save from inserting the same
            // rows again.
            _changeBalances.Clear();
        }

        private static bool SaveXml
        {
            get
            {
                string setting = ConfigurationManager.AppSettings["SaveChangeBalanceToXml"];
                // A missing setting means off; only "true" in any letter case, with no surrounding
                // spaces, turns it on.
                return setting != null && setting.ToLower() == "true";
            }
        }

        public IChangeBalanceDBRepository CreateCBDbRepository(List<ChangeBalanceInfo> initChangeBalances)
        {
            // The same list object is stored and passed to the repository, so whatever it adds or
            // deletes is what Save later sees.
            _changeBalances = initChangeBalances;
            return new ChangeBalanceDbRepository(_changeBalances);
        }
    }
}
