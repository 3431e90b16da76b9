/*
 * Exercises AccessHelper and AccessEFHelper on the SQLite-backed OleDb classes shown above, taking
 * OleDbParameter from the assembly referenced under the Jet alias. Each test gets a new empty
 * current folder from the constructor, so the relative files UserInfo.mdb and update.mdb start out
 * absent. Client tests build t_Client first through CreateClientTable. IsOpen inspects this
 * process's open file handles to check when a connection really lets go of its file.
 */
extern alias Jet;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using DBUpd;
using Xunit;
using OleDbParameter = Jet::System.Data.OleDb.OleDbParameter;

/// <summary>Runs on the Jet stand-in (stubs/Jet), each test in a folder of its own holding UserInfo.mdb and update.mdb.</summary>
public class AccessTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test runs in its own temporary folder;
    /// the current directory is process-wide, which is why RowTests.cs turns parallel runs off.
    /// </summary>
    public AccessTests()
    {
        Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dbupd-" + Guid.NewGuid())).FullName);
    }

    /// <summary>
    /// readlink returns the number of bytes written, without a terminating zero, or -1 on failure;
    /// /proc/self/fd makes this Linux-only.
    /// </summary>
    [DllImport("libc")]
    static extern int readlink(string path, byte[] buffer, int size);

    /// <summary>Whether this process holds the file open (Linux: /proc/self/fd), as an open connection to it does.</summary>
    static bool IsOpen(string file)
    {
        var target = new byte[4096];
        // One buffer serves every descriptor because only its first n bytes are decoded; n > 0
        // skips failed lookups, and the target is compared against the absolute path.
        return Directory.GetFiles("/proc/self/fd").Any(fd => readlink(fd, target, target.Length) is int n && n > 0 && Encoding.UTF8.GetString(target, 0, n) == Path.GetFullPath(file));
    }

    static void CreateClientTable()
    {
        AccessHelper.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserInfo.sql")));
    }

    [Fact]
    public void ClientListAddsListsAndDeletes()
    {
        CreateClientTable();
        // Arguments run 顺序, 客户名称, address, user, password, database, as the connection string
        // checked below shows for client 2.
        AccessHelper.AddClient(1, "甲", "127.0.0.1,1433", "sa", "pw", "wms");
        AccessHelper.AddClient(2, "乙", "srv", "u", "p", "db2");
        var clients = AccessHelper.Adapter("select * from t_Client order by 顺序");
        Assert.Equal(new[] { "甲", "乙" }, clients.Rows.Cast<DataRow>().Select(row => row["客户名称"]));
        // Adapter's fill has closed the connection and disposed its command, so nothing keeps the
        // file open.
        Assert.False(IsOpen("UserInfo.mdb"));
        // DefaultView[1] is the second row, 乙: srv, db2, u and p map to data source, initial
        // catalog, user id and pwd.
        Assert.Equal("data source=srv;initial catalog=db2;user id=u;pwd=p", new conninfo(clients.DefaultView[1]).getconnstr());

        AccessHelper.DelClient("甲");
        Assert.Equal(new object[] { "乙" }, AccessHelper.Adapter("select 客户名称 from t_Client").Rows.Cast<DataRow>().Select(row => row[0]));
    }

    [Fact]
    public void SqlTakesParametersByPosition()
    {
        CreateClientTable();
        // The parameter names are dropped; the values bind to the ? marks in order, so their order
        // must match the column list.
        Assert.Equal(1, AccessHelper.ExecuteNonQuery("insert into t_Client (顺序, 客户名称, 库名) values (?, ?, ?)",
            new OleDbParameter("@顺序", 1), new OleDbParameter("@客户名称", "甲"), new OleDbParameter("@库名", "wms")));
        AccessHelper.ExecuteNonQuery("insert into t_Client (顺序, 客户名称) values (?, ?)", new OleDbParameter("@顺序", 2), new OleDbParameter("@客户名称", "乙"));
        Assert.Equal(2, Convert.ToInt32(AccessHelper.ExecuteScalar("select count(*) from t_Client where 顺序 >= ?", new OleDbParameter("@顺序", 1))));
        var found = AccessHelper.GetPro("select 客户名称 from t_Client where 顺序 = ? and 客户名称 <> ?", CommandType.Text,
            new OleDbParameter("@顺序", 2), new OleDbParameter("@客户名称", "甲"));
        Assert.Equal("乙", found.Rows.Cast<DataRow>().Single()[0]);
        AccessHelper.ExecuteNonQuery("create view q_second as select 客户名称 from t_Client where 顺序 = 2");
        // As a stored procedure, q_second becomes select * from [q_second], reading the view just
        // created.
        Assert.Equal("乙", AccessHelper.GetPro("q_second", CommandType.StoredProcedure).Rows.Cast<DataRow>().Single()[0]);

        using (var reader = AccessHelper.ExectueReader("select 库名 from t_Client where 客户名称 = ?", new OleDbParameter("@客户名称", "甲")))
        {
            Assert.True(reader.Read());
            Assert.Equal("wms", reader["库名"]);
            // While the reader is live its command holds the file; disposing the reader also
            // disposes that command, which the next assertion relies on.
            Assert.True(IsOpen("UserInfo.mdb"));
        }
        Assert.False(IsOpen("UserInfo.mdb"));

        // AccessHelper lets database errors escape as exceptions.
        Assert.ThrowsAny<Exception>(() => AccessHelper.ExecuteNonQuery("delete from t_missing"));
    }

    [Fact]
    public void GetConnOpensUpdateMdb()
    {
        using (var connection = AccessEFHelper.getConn())
        {
            Assert.Equal(AccessEFHelper.connStr, connection.ConnectionString);
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = "create table t_sql_wms (版本号 int, 顺序 int, 执行 text, 说明 text)";
            command.ExecuteNonQuery();
            command.CommandText = "select count(*) from t_sql_wms";
            // SQLite returns count(*) as a 64-bit integer, hence 0L rather than 0.
            Assert.Equal(0L, command.ExecuteScalar());
        }
        // The file exists only because the connection opened; getConn alone is not asserted to
        // create it.
        Assert.True(File.Exists("update.mdb"));
    }
}
