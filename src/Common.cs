/*
 * Provides two ways to reach data: SQL Server through one shared static connection in DBHelper,
 * and Jet OLE DB access to local .mdb files through AccessHelper and AccessEFHelper. A conninfo
 * turns an address, user, password and database name into a connection string. DBHelper.SetConnStr
 * stores that string, and DBHelper.connect then builds and opens the shared connection. Insert,
 * query, Exec, ExecuteSqlWithGoUseTran and the version lookup all run on that shared connection.
 * CurrConn keeps one lazily created instance whose SqlConnection comes from the first conninfo it
 * receives. The entity classes map version tables, and t_sql_wms_md rows reduce to ListUpdateItem
 * key pairs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.Entity;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;

namespace DBUpd
{
    /// <summary>
    /// Exposes the t_sys_soft table as an Entity Framework set. The parameterless constructor
    /// leaves DbContext to pick its connection by convention.
    /// </summary>
    public class CommonDataContext : DbContext
    {
        public CommonDataContext()
        { }

        /// <summary>
        /// The string is passed straight to DbContext, which accepts either a connection string or
        /// a configured connection name.
        /// </summary>
        public CommonDataContext(string conn)
            : base(conn)
        { }

        public DbSet<t_sys_soft> t_sys_soft { get; set; }
    }

    class DBHelper
    {

        #region 连接信息
        /// <summary>
        /// Default connection string: the local default instance with Windows authentication. It is
        /// used until SetConnStr replaces it.
        /// </summary>
        static string str_con = "server=.;"+
                                "database=stu_info;"+
                                "integrated security=SSPI";

        #endregion

        #region 数据库连接

        /// <summary>
        /// Shared by every DBHelper command method. It is built from the default string when the
        /// type loads, and connect replaces it.
        /// </summary>
        static SqlConnection con = new SqlConnection(str_con);

        /// <summary>
        /// 数据库连接信息
        /// </summary>
        public static void SetConnStr(conninfo conninfo)
        {
            // Only the stored string changes. The open connection keeps its old settings until
            // connect is called again. A conninfo whose sqltype is not "SQL" stores an empty
            // string, so the next connect returns an error message.
            str_con = conninfo.getconnstr();
        }

        /// <summary>
        /// 数据库连接
        /// </summary>
        /// <returns></returns>
        public static string connect()
        {
            string result = "";
            try
            {
                // Replaces the shared connection with a new one built from the current str_con, so
                // every later DBHelper call uses it.
                con = new SqlConnection(str_con);
                con.Open();
                string state = con.State.ToString();
                string version = con.ServerVersion;
                string database = con.Database;
                string dataSource = con.DataSource;
                string timeout = con.ConnectionTimeout.ToString();
                string packetSize = con.PacketSize.ToString();
                string workstationId = con.WorkstationId;
                // The caller gets either this multi-line status text or an exception message. The
                // string type alone does not tell success from failure.
                result =
                    "连接状态: " + state +
                    "\nsql server 实例名：" + dataSource +
                    "\n数据库：" + database +
                    "\nsql server 版本：" + version +
                    "\n数据库客户端id：" + workstationId +
                    "\n等待时间：" + timeout +
                    "\n数据包大小：" + packetSize;
            }
            catch (System.Exception err)
            {
                result = err.Message;
            }
            return result;
        }

        /// <summary>
        /// 关闭
        /// </summary>
        /// <returns></returns>
        public static string close()
        {
            try
            {
                // Closing a connection that is already closed or was never opened does not throw,
                // so this normally returns the closed message.
                con.Close();
                return "数据库已关闭";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        #endregion

        #region 插入
        /// <summary>
        /// 插入
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static int insert(string sql)
        {
            // Returns the affected row count. Because any exception is swallowed, a failed
            // statement (including one run on an unopened connection) also returns 0, the same as
            // a statement that touched no rows.
            int result = 0;
            try
                { result = new SqlCommand(sql, con).ExecuteNonQuery(); }
            catch (Exception)
            { }
            return result;

        }

        #endregion

        #region 查询
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <returns>返回查询结果集</returns>
        public static DataSet query(string sql)
        {
            // When the statement fails, the DataSet comes back with no tables. 获取仓储业务数据库版本 checks
            // for exactly that case.
            DataSet ds = new DataSet();
            try
                { new SqlDataAdapter(sql, con).Fill(ds); }
            catch (Exception)
            { }

            return ds;
        }

        #endregion

        #region 执行脚本
        /// <summary>
        /// 执行语句
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <returns></returns>
        public static string Exec(string sql)
        {
            try
            {
                // The whole text is sent as one batch. GO separators are not split out here;
                // ExecuteSqlWithGoUseTran does that. Returns an empty string on success, otherwise
                // the error message.
                new SqlCommand(sql.Replace("\n", "\r\n"), con).ExecuteNonQuery();
            }
            catch (System.Exception e)
            {
                return e.Message;
            }
            return "";
        }

        /// <summary>
        /// The shared connection must already be open, because BeginTransaction runs outside the
        /// try block. All batches share one transaction, so the first SqlException rolls back every
        /// earlier batch and returns its message. Only SqlException is caught; other exceptions
        /// leave the method.
        /// </summary>
        public static string ExecuteSqlWithGoUseTran(string sql)
        {
            //创建一个命令对象
            SqlCommand Cmd = new SqlCommand("", con);
            //创建一个事务
            SqlTransaction tran = con.BeginTransaction();
            //让刚穿件的命令对象也加入该事务
            Cmd.Transaction = tran;
            try
            {
                // Line feeds become CRLF first so the pattern can find a GO at the start of a
                // line, in any letter case, as a whole word (a column such as goods_no is no GO).
                // For example "A\nGO\nB" becomes "A\r\nGO\r\nB" and splits into "A" and "\r\nB".
                string[] strs = System.Text.RegularExpressions.Regex.Split(sql.Trim().Replace("\n", "\r\n"), @"\r\n\s*go\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                foreach (string str in strs)
                {
                    // Skips pieces that trim to zero or one character. For example, text ending in
                    // "GO" leaves an empty last piece, which is not executed. Kept pieces are sent
                    // untrimmed.
                    if (str.Trim().Length > 1 && str.Trim() != "\r\n")
                    {
                        Cmd.CommandText = str;
                        Cmd.ExecuteNonQuery();
                    }
                }
                //提交刚创建的事务
                tran.Commit();
            }
            catch (System.Data.SqlClient.SqlException E)
            {
                tran.Rollback();
                return E.Message;
            }


            return "";
        }
        #endregion

        #region 自定义方法

        /// <summary>
        /// The condition is appended raw after "where 1=1", so it must begin with a connector. For
        /// example, "and 系统='x'" gives "select * from t_sys_soft_wms where 1=1  and 系统='x' order by
        /// 版本号 desc". An empty or whitespace condition returns all rows, highest 版本号 first.
        /// </summary>
        public static List<t_sys_soft_wms> 获取仓储业务数据库版本(string condition="")
        {
            string sql = "select * from t_sys_soft_wms where 1=1 ";
            if (!string.IsNullOrWhiteSpace(condition))
            {
                sql += " " + condition;
            }
            sql += " order by 版本号 desc";
            
            List<t_sys_soft_wms> list = new List<t_sys_soft_wms>();
            DataSet ds = query(sql);

            // No tables means query failed, and the method returns an empty list.
            if (ds.Tables.Count != 0)
            {
                DataTable dt = ds.Tables[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    t_sys_soft_wms item = new t_sys_soft_wms();
                    // Columns are read by position 0 to 5, not by name, so the table's column
                    // order must match these properties.
                    item.版本号 = dt.Rows[i][0].ToString();
                    item.系统 = dt.Rows[i][1].ToString();
                    item.版本1 = dt.Rows[i][2].ToString();
                    item.版本2 = dt.Rows[i][3].ToString();
                    item.版本3 = dt.Rows[i][4].ToString();
                    item.软件名称 = dt.Rows[i][5].ToString();

                    list.Add(item);

                }

            }
            return list;
        }

        #endregion

    }

    /// <summary>
    /// OleDB操作类
    /// </summary>
    public class AccessHelper
    {
        /// <summary>
        /// Each AccessHelper method builds its own connection from this string, so no state is
        /// shared between calls.
        /// </summary>
        static string connStr = "Provider=Microsoft.Jet.OLEDB.4.0;" +
            "Data Source=" + "UserInfo.mdb";

        /// <summary>
        /// 删除指定客户
        /// </summary>
        /// <param name="客户名称"></param>
        public static void DelClient(string 客户名称)
        {
            // OLE DB binds ? placeholders by position; parameter names are ignored. A null name
            // becomes "", which deletes rows whose name is empty.
            string sql = " delete from t_Client where [客户名称]=? ";

            using (OleDbConnection conn = new OleDbConnection(connStr))
            {
                using (OleDbCommand comm = new OleDbCommand(sql, conn))
                {
                    comm.Parameters.AddWithValue("@客户名称", 客户名称 ?? "");

                    if (conn.State == System.Data.ConnectionState.Closed)
                        conn.Open();

                    comm.ExecuteNonQuery();

                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 添加客户
        /// </summary>
        /// <param name="顺序"></param>
        /// <param name="客户名称"></param>
        /// <param name="SQL地址"></param>
        /// <param name="SQL用户名"></param>
        /// <param name="SQL密码"></param>
        /// <param name="库名"></param>
        public static void AddClient(int 顺序, string 客户名称, string SQL地址, string SQL用户名, string SQL密码, string 库名)
        {
            // No column list is given, so the six values must match t_Client's column order.
            // Parameters are bound in the order they are added below.
            string sql = " insert into [t_Client] values(?,?,?,?,?,?) ";

            using (OleDbConnection conn = new OleDbConnection(connStr))
            {
                using (OleDbCommand comm = new OleDbCommand(sql, conn))
                {
                    comm.Parameters.AddWithValue("@顺序", 顺序);
                    comm.Parameters.AddWithValue("@客户名称", 客户名称 ?? "");
                    comm.Parameters.AddWithValue("@SQL地址", SQL地址 ?? "");
                    comm.Parameters.AddWithValue("@SQL用户名", SQL用户名 ?? "");
                    comm.Parameters.AddWithValue("@SQL密码", SQL密码 ?? "");
                    comm.Parameters.AddWithValue("@库名", 库名 ?? "");

                    if (conn.State == System.Data.ConnectionState.Closed)
                        conn.Open();

                    comm.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 增删改，insert update delete
        /// </summary>
        /// <param name="comText"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public static int ExecuteNonQuery(string comText, params OleDbParameter[] param)
        {
            // Returns the affected row count. Unlike DBHelper, errors are not caught and propagate
            // to the caller.
            using (OleDbConnection conn = new OleDbConnection(connStr))
            {
                using (OleDbCommand comm = new OleDbCommand(comText, conn))
                {
                    // A null or empty parameter array leaves the command without parameters.
                    if (param != null && param.Length > 0)
                        comm.Parameters.AddRange(param);

                    if (conn.State == System.Data.ConnectionState.Closed)
                        conn.Open();

                    return comm.ExecuteNonQuery();
                }
            }

        }

        /// <summary>
        /// select count() from stuInfo
        /// select max() from stuInfo
        /// select min() from stuInfo
        /// select avg() from stuInfo
        /// select sum() from stuInfo group by
        /// </summary>
        /// <param name="comText"></param>
        /// <returns></returns>
        public static object ExecuteScalar(string comText, params OleDbParameter[] param)
        {
            using (OleDbConnection conn = new OleDbConnection(connStr))
            {
                using (OleDbCommand comm = new OleDbCommand(comText, conn))
                {
                    if (param != null && param.Length > 0)
                        comm.Parameters.AddRange(param);

                    if (conn.State == System.Data.ConnectionState.Closed)
                        conn.Open();

                    // Returns the first column of the first row, or null when the query yields no
                    // rows.
                    return comm.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// 执行SQL，返回适配器表
        /// </summary>
        /// <param name="cmdText"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public static DataTable Adapter(string cmdText, params OleDbParameter[] param)
        {
            DataTable dtb = new DataTable();

            using (OleDbDataAdapter adapter = new OleDbDataAdapter(cmdText, connStr))
            {
                if (param != null && param.Length > 0)
                    adapter.SelectCommand.Parameters.AddRange(param);

                // A new connection is always Closed, so the branch below always replaces it with
                // one opened on connStr.
                OleDbConnection conn = new OleDbConnection();

                if (conn.State == System.Data.ConnectionState.Closed)
                {
                    conn = new OleDbConnection(connStr);
                    conn.Open();
                }

                // The adapter fills through this connection, which is closed when the fill ends.
                adapter.SelectCommand.Connection = conn;
                using (conn)
                    adapter.Fill(dtb);
            }
            return dtb;
        }

        /// <summary>
        /// The caller owns the returned reader and must dispose it. With CloseConnection, closing
        /// the reader also closes the connection. The using block disposes only the command.
        /// </summary>
        public static OleDbDataReader ExectueReader(string cmdText, params OleDbParameter[] param)
        {
            OleDbConnection conn = new OleDbConnection(connStr);
            using (OleDbCommand comm = new OleDbCommand(cmdText, conn))
            {
                if (param != null && param.Length > 0)
                    comm.Parameters.AddRange(param);

                if (conn.State == System.Data.ConnectionState.Closed)
                    conn.Open();

                try
                {
                    return comm.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                }
                catch
                {
                    // No reader holds the connection, so it is closed here.
                    conn.Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// 获取存储过程二次加载表
        /// </summary>
        /// <param name="cmdText"></param>
        /// <param name="type"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public static DataTable GetPro(string cmdText, CommandType type, params OleDbParameter[] param)
        {
            DataTable dtb = new DataTable();
            // The type lets cmdText be a stored procedure name or plain SQL. Fill opens the
            // adapter's connection itself and closes it afterwards.
            using (OleDbDataAdapter adapter = new OleDbDataAdapter(cmdText, connStr))
            {
                OleDbCommand comm = adapter.SelectCommand;

                comm.CommandType = type;

                if (param != null && param.Length > 0)
                    adapter.SelectCommand.Parameters.AddRange(param);

                adapter.Fill(dtb);
            }

            return dtb;
        }
    }

    /// <summary>
    /// Holds the parts of a SQL Server login. sqltype defaults to "SQL", the only value getconnstr
    /// turns into a connection string.
    /// </summary>
    public class conninfo
    {
        public string sqltype { get; set; }
        public string addr { get; set; }
        public string username { get; set; }
        public string pwd { get; set; }
        public string basename { get; set; }

        public conninfo(string st = "SQL")
        {
            sqltype = st;
        }

        public conninfo(string addr, string username, string pwd, string basename, string st = "SQL")
        {
            this.sqltype = st;
            this.addr = addr;
            this.username = username;
            this.pwd = pwd;
            this.basename = basename;
        }

        /// <summary>
        /// Reads the row's columns by name, so a missing column throws. A DBNull value becomes an
        /// empty string.
        /// </summary>
        public conninfo(System.Data.DataRowView currClient, string st = "SQL")
        {
            this.sqltype = st;
            addr = currClient.Row["SQL地址"].ToString();
            username = currClient.Row["SQL用户名"].ToString();
            pwd = currClient.Row["SQL密码"].ToString();
            basename = currClient.Row["库名"].ToString();
        }

        public string getconnstr()
        {
            string result = "";
            // Only sqltype "SQL" produces a string. Any other type gives an empty string. For
            // example, addr "srv", basename "db", username "u" and pwd "p" give "data
            // source=srv;initial catalog=db;user id=u;pwd=p". The builder quotes a value that
            // holds a separator such as ';', so a password "a;b" stays one value.
            if(sqltype== "SQL")
            {
                var builder = new System.Data.Common.DbConnectionStringBuilder();
                builder["data source"] = addr;
                builder["initial catalog"] = basename;
                builder["user id"] = username;
                builder["pwd"] = pwd;
                result = builder.ConnectionString;
            }
            return result;
        }   
        /// <summary>
        /// Only the first call creates the CurrConn instance. Later calls, even with different
        /// settings, keep the first connection.
        /// </summary>
        public void conn()
        {
            CurrConn.CreateInstance(this);
        }
    }
    /// <summary>
    /// One lazily created instance per process, holding a SqlConnection from the first conninfo
    /// passed to CreateInstance.
    /// </summary>
    public class CurrConn
    {
        private static CurrConn _CurrConn = null;
        private static object CurrConn_Lock = new object();
        //在这里声明一个SqlConnection的静态变量
        public static SqlConnection Sqlconn;
        public SqlConnection sqlCnt { get; set; }


        private CurrConn() { }
        //获取数据库连接字符串,同时实例化一个CurrentConn类
        public static CurrConn CreateInstance(conninfo conninfo)
        {
            //锁住防止并发操作
            lock (CurrConn_Lock)
            {
                // Checked inside the lock, so concurrent first calls still create only one
                // instance. The conninfo of every later call is ignored.
                if (_CurrConn == null)
                { //判断私有变量是否已经引用 CurrentConn对象 如果没有则去实例化
                    _CurrConn = new CurrConn(conninfo);
                }
            }
            return _CurrConn;//返回CurrentConn对象
        }

        ////在这里构造这个类的对象传进来一个参数 实质上是数据库连接字符串
        private CurrConn(conninfo conninfo)
        { //构造对象的时候 先把其关联的 SqlConnection 对象 给实例化
            // For any other sqltype, sqlCnt stays null, so Open and Close then throw
            // NullReferenceException.
            if(conninfo.sqltype== "SQL") 
                this.sqlCnt = new SqlConnection(conninfo.getconnstr());
        }
        public void Open()
        {
            this.sqlCnt.Open();
        }
        public void Close()
        {
            this.sqlCnt.Close();
        }
    }
    /// <summary>
    /// Access EF方式操作数据库
    /// </summary>
    public class AccessEFHelper
    {
        /// <summary>
        /// Points to update.mdb, a different file from AccessHelper's UserInfo.mdb. A new string is
        /// built on each read.
        /// </summary>
        public static string connStr
        {
            get
            {
                return "Provider=Microsoft.Jet.OLEDB.4.0;" +
                    "Data Source=" + "update.mdb;" +
                    "Persist Security Info=False";
            }
        }

        /// <summary>
        /// 设置ef的数据库连接字符串，同时返回连接
        /// </summary>
        /// <returns></returns>
        public static System.Data.Common.DbConnection getConn()
        {
            // The provider must be registered under this invariant name in configuration;
            // otherwise GetFactory throws. The returned connection is unopened, and the caller
            // owns it.
            var fct = System.Data.Common.DbProviderFactories.GetFactory("JetEntityFrameworkProvider");
            var cnn = fct.CreateConnection();
            cnn.ConnectionString = connStr;

            return cnn;
        }

    }

    /// <summary>
    /// 版本号 is the string key. The table name comes from the attribute, not the class name.
    /// </summary>
    [Table("t_sys_soft")]
    public class t_sys_soft
    {
        [Key]
        public string 版本号 { get; set; }
        public string 系统 { get; set; }
        public string 版本1 { get; set; }
        public string 版本2 { get; set; }
        public string 版本3 { get; set; }
        public string 软件名称 { get; set; }

    }

    /// <summary>
    /// Same shape as t_sys_soft. DBHelper fills it by column position rather than through Entity
    /// Framework.
    /// </summary>
    [Table("t_sys_soft_wms")]
    public class t_sys_soft_wms
    {
        [Key]
        public string 版本号 { get; set; }
        public string 系统 { get; set; }
        public string 版本1 { get; set; }
        public string 版本2 { get; set; }
        public string 版本3 { get; set; }
        public string 软件名称 { get; set; }

    }

    /// <summary>
    /// Composite key: Column Order makes 版本号 the first key part and 顺序 the second.
    /// </summary>
    [Table("t_sql_wms")]
    public class t_sql_wms_md
    {
        [Key, Column(Order = 0)]
        public int 版本号 { get; set; }
        [Key, Column(Order = 1)]
        public int 顺序 { get; set; }
        
        public string 执行 { get; set; }
        public string 说明 { get; set; }

        /// <summary>
        /// Keeps input order and copies only the two key values. An empty list gives an empty
        /// result, and a null list throws.
        /// </summary>
        public static List<ListUpdateItem> getList(List<t_sql_wms_md> list)
        {
            List<ListUpdateItem> result = new List<ListUpdateItem>();
            foreach (var item in list)
            {
                result.Add(new ListUpdateItem(item));
            }
            return result;
        }

        public t_sql_wms_md()
        {
        }
        public t_sql_wms_md(int 版本号, int 顺序, string 执行, string 说明)
        {
            this.版本号 = 版本号;
            this.顺序 = 顺序;
            this.执行 = 执行;
            this.说明 = 说明;
        }
        /// <summary>
        /// True only when both key parts are positive. For example, 版本号 3 with 顺序 0 gives false.
        /// </summary>
        public bool cansave()
        {
            bool result = false;
            if(版本号>0 && 顺序 > 0)
            {
                result = true;
            }           
            return result;
        }
    }
    /// <summary>
    /// Carries only the key pair of a t_sql_wms_md row, without its 执行 and 说明 text.
    /// </summary>
    public class ListUpdateItem
    {
        public int 版本号 { get; set; }
        public int 顺序 { get; set; }
        public ListUpdateItem()
        {
        }
        public ListUpdateItem(t_sql_wms_md item)
        {
            版本号 = item.版本号;
            顺序 = item.顺序;
        }
    }

}
