/*
 * Runs DBHelper, CurrConn and CommonDataContext against a server started once, on a free loopback
 * port, when the class is first used. Connect gives a test a new database with a unique name and
 * points DBHelper's shared connection at it, so tables from one test never reach another. DBHelper
 * reports failures as returned text or empty results rather than exceptions, which most assertions
 * check alongside the success cases.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DBUpd;
using Xunit;

/// <summary>Runs on the SQL Server stand-in (stubs/SqlServer), started here on a free loopback port.</summary>
public class SqlServerTests
{
    /// <summary>
    /// Static initialization runs once, so every test shares one server and its folder.
    /// </summary>
    static readonly string Address = StartStandIn();

    static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port; stopping the listener frees it for
        // the server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static string StartStandIn()
    {
        int port = FreePort();
        SqlServerStandIn.Program.Start(port, Path.Combine(Path.GetTempPath(), "dbupd-" + Guid.NewGuid()));
        // SQL Server's address form puts the port after a comma.
        return "127.0.0.1," + port;
    }

    /// <summary>Connects DBHelper to a new database of the stand-in, as the tool does for a chosen client.</summary>
    static conninfo Connect()
    {
        // Format N gives 32 hex digits with no hyphens, making a unique database name per call.
        var client = new conninfo(Address, "sa", "secret", "wms" + Guid.NewGuid().ToString("N"));
        DBHelper.SetConnStr(client);
        Assert.StartsWith("连接状态: Open", DBHelper.connect());
        return client;
    }

    [Fact]
    public void ConnectReportsStatusAndCloseCloses()
    {
        DBHelper.SetConnStr(new conninfo(Address, "sa", "secret", "wms"));
        string status = DBHelper.connect();
        Assert.StartsWith("连接状态: Open", status);
        Assert.Contains("数据库：wms", status);
        Assert.Equal("数据库已关闭", DBHelper.close());

        // Nothing listens on a port just freed, so connect fails and returns the error text
        // instead of throwing.
        DBHelper.SetConnStr(new conninfo("127.0.0.1," + FreePort(), "sa", "secret", "wms"));
        string error = DBHelper.connect();
        Assert.NotEmpty(error);
        Assert.DoesNotContain("连接状态", error);
    }

    [Fact]
    public void ExecInsertAndQueryReportSuccessAndFailure()
    {
        Connect();
        // Exec returns an empty string on success and the error message otherwise, as the
        // missing-table case shows.
        Assert.Equal("", DBHelper.Exec("create table t_item (id int, name text)"));
        Assert.Equal(2, DBHelper.insert("insert into t_item values (1, 'a'), (2, 'b')"));
        var table = DBHelper.query("select id, name from t_item order by id").Tables[0];
        Assert.Equal(2L, table.Rows[1]["id"]);
        Assert.Equal("b", table.Rows[1]["name"]);

        Assert.Contains("no such table", DBHelper.Exec("delete from t_missing"));
        // insert reports rows affected, and 0 when the statement fails; query then yields a
        // DataSet with no tables.
        Assert.Equal(0, DBHelper.insert("insert into t_missing values (1)"));
        Assert.Empty(DBHelper.query("select * from t_missing").Tables);
    }

    [Fact]
    public void ScriptSplitAtGoCommitsAllOrNothing()
    {
        Connect();
        // The second line begins with "goods_no": it is a column, not a GO line.
        string script = "create table t_stock (id int,\ngoods_no text)\nGO\ninsert into t_stock values (1, 'a')\n  go  \n\ninsert into t_stock values (2, 'b')\ngo";
        Assert.Equal("", DBHelper.ExecuteSqlWithGoUseTran(script));
        Assert.Equal(2, DBHelper.query("select * from t_stock").Tables[0].Rows.Count);

        string failing = "create table t_new (id int)\nGO\ninsert into t_stock values (3, 'c')\nGO\ninsert into t_missing values (1)";
        // The third batch fails, so the whole transaction rolls back: t_new is never created and
        // t_stock keeps its two rows.
        Assert.Contains("no such table", DBHelper.ExecuteSqlWithGoUseTran(failing));
        Assert.Equal(2, DBHelper.query("select * from t_stock").Tables[0].Rows.Count);
        Assert.Empty(DBHelper.query("select * from t_new").Tables);
    }

    [Fact]
    public void WmsVersionsComeNewestFirstAndFiltered()
    {
        Connect();
        // Without the table the result is an empty list, not an error.
        Assert.Empty(DBHelper.获取仓储业务数据库版本());
        DBHelper.Exec("create table t_sys_soft_wms (版本号 text, 系统 text, 版本1 text, 版本2 text, 版本3 text, 软件名称 text)");
        DBHelper.Exec("insert into t_sys_soft_wms values ('2024.01', 'WMS', '1', '0', '0', '仓储'), ('2024.03', 'WMS', '1', '2', '0', '仓储'), ('2023.12', 'TMS', '0', '9', '0', '运输')");
        Assert.Equal(new[] { "2024.03", "2024.01", "2023.12" }, DBHelper.获取仓储业务数据库版本().Select(v => v.版本号));
        // The argument is appended as extra condition text, so it starts with and; TMS's 2023.12
        // drops out while newest-first order stays.
        var wms = DBHelper.获取仓储业务数据库版本("and 系统 = 'WMS'");
        Assert.Equal(new[] { "2024.03", "2024.01" }, wms.Select(v => v.版本号));
        Assert.Equal("2", wms[0].版本2);
        Assert.Equal("仓储", wms[0].软件名称);
    }

    [Fact]
    public void CurrConnOpensTheFirstClientsDatabase()
    {
        var client = new conninfo(Address, "sa", "secret", "wms");
        client.conn();
        var current = CurrConn.CreateInstance(client);
        // CreateInstance hands back the first instance; the second client's details are ignored.
        Assert.Same(current, CurrConn.CreateInstance(new conninfo("127.0.0.1,1", "sa", "secret", "other")));
        current.Open();
        Assert.Equal(ConnectionState.Open, current.sqlCnt.State);
        Assert.Equal("wms", current.sqlCnt.Database);
        current.Close();
        Assert.Equal(ConnectionState.Closed, current.sqlCnt.State);
    }

    [Fact]
    public void CommonDataContextReadsSoftwareVersions()
    {
        var client = Connect();
        DBHelper.Exec("create table t_sys_soft (版本号 text primary key, 系统 text, 版本1 text, 版本2 text, 版本3 text, 软件名称 text)");
        DBHelper.Exec("insert into t_sys_soft values ('3.2', 'WMS', '3', '2', '0', '仓储'), ('3.1', 'WMS', '3', '1', '0', '仓储')");
        using (var context = new CommonDataContext(client.getconnstr()))
        {
            // The context reads t_sys_soft through the same connection string the client gave
            // DBHelper.
            var versions = context.t_sys_soft.OrderBy(s => s.版本号).ToList();
            Assert.Equal(new[] { "3.1", "3.2" }, versions.Select(s => s.版本号));
            Assert.Equal("仓储", versions[1].软件名称);
        }
    }
}
