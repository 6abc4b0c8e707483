/*
 * Runs SQL against the database named by the "biduidb" connection string, using whichever ADO.NET
 * provider that entry names. Each public call opens its own connection, builds a provider command
 * by copying the name and value of each SqlParameter, and disposes the connection when the call
 * ends. Query and Exec turn positional arguments into @p0, @p1 and so on, then hand them to
 * QueryDataSet or QueryExec.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace GalvoZa.DBUtility
{
    /// <summary>
    /// 数据库访问（SQL Server；连接串与providerName取自Web.config）
    /// </summary>
    public class SQLDatabase
    {
        /// <summary>
        /// Read once, when the class is first used. If the "biduidb" entry is absent, Setting is
        /// null and the Factory initialiser below throws, so the type cannot be used at all.
        /// </summary>
        private static readonly ConnectionStringSettings Setting = ConfigurationManager.ConnectionStrings["biduidb"];
        private static readonly DbProviderFactory Factory = DbProviderFactories.GetFactory(Setting.ProviderName);

        private DbCommand Command(DbConnection conn, string sql, SqlParameter[] parameters)
        {
            DbCommand cmd = Factory.CreateCommand();
            cmd.Connection = conn;
            cmd.CommandText = sql;
            // Only the name and value are copied, so any type, size or direction set on a
            // SqlParameter is not carried over. A null array gives a command with no parameters,
            // and a null value is sent as DBNull.
            foreach (SqlParameter p in parameters ?? new SqlParameter[0])
            {
                DbParameter dp = cmd.CreateParameter();
                dp.ParameterName = p.ParameterName;
                dp.Value = p.Value ?? DBNull.Value;
                cmd.Parameters.Add(dp);
            }
            return cmd;
        }

        private DbConnection Open()
        {
            DbConnection conn = Factory.CreateConnection();
            // Any %NAME% tokens in the stored connection string are replaced from environment
            // variables before the connection is opened.
            conn.ConnectionString = Environment.ExpandEnvironmentVariables(Setting.ConnectionString);
            conn.Open();
            return conn;
        }

        public DataSet QueryDataSet(string sql, SqlParameter[] parameters)
        {
            using (DbConnection conn = Open())
            {
                DbDataAdapter da = Factory.CreateDataAdapter();
                da.SelectCommand = Command(conn, sql, parameters);
                var ds = new DataSet();
                // Fill uses the connection that is already open. Disposing that connection
                // afterwards closes it, but the filled DataSet stays usable.
                da.Fill(ds);
                return ds;
            }
        }

        public DataTable QueryDataTable(string sql)
        {
            DataSet ds = QueryDataSet(sql, null);
            // A statement that returns no result set yields an empty DataTable rather than failing
            // on Tables[0].
            return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
        }

        public int QueryExec(string sql, params SqlParameter[] parameters)
        {
            using (DbConnection conn = Open())
                return Command(conn, sql, parameters).ExecuteNonQuery();
        }

        /// <summary>
        /// 以@p0、@p1…依次绑定参数查询
        /// </summary>
        public DataTable Query(string sql, params object[] args)
        {
            DataSet ds = QueryDataSet(sql, Params(args));
            return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
        }

        public int Exec(string sql, params object[] args)
        {
            return QueryExec(sql, Params(args));
        }

        private static SqlParameter[] Params(object[] args)
        {
            // For example, arguments (5, null) become @p0 = 5 and @p1 = DBNull, and they match the
            // placeholders in the SQL by position.
            var ps = new SqlParameter[args.Length];
            for (int i = 0; i < args.Length; i++)
                ps[i] = new SqlParameter("@p" + i, args[i] ?? DBNull.Value);
            return ps;
        }
    }
}

namespace DBUtility
{
    public class Product
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
        public double Price { get; set; }
    }
}
