// Stand-in for the maker's outside library LinqExtIn, which no registry serves: only the three
// members that ChangeBalanceStored calls.
using System;
using System.Data;
using System.Data.SqlClient;

namespace LinqExtIn
{
    public static class DataContextExt
    {
        public static SqlParameter GetSqlDateParametr(string name, DateTime value)
        {
            return new SqlParameter(name, SqlDbType.DateTime) { Value = value };
        }

        public static SqlParameter GetSqlIntParametr(string name, int value)
        {
            return new SqlParameter(name, SqlDbType.Int) { Value = value };
        }

        public static SqlParameter GetSqlBoolParametr(string name, bool value)
        {
            return new SqlParameter(name, SqlDbType.Bit) { Value = value };
        }
    }
}
