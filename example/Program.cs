// DBUpd's example: keeps a client in UserInfo.mdb (in the current folder), connects to its SQL Server
// database, applies an upgrade script split at GO lines, and prints the versions it then holds.
// Usage: mono DBUpd.Example.exe ADDRESS DATABASE USER PASSWORD SCRIPT
using System;
using System.Data;
using System.IO;
using System.Linq;
using DBUpd;

class Program
{
    static void Main(string[] args)
    {
        try
        {
            AccessHelper.Adapter("select * from t_Client");
        }
        catch (Exception)
        {
            AccessHelper.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserInfo.sql")));
        }
        AccessHelper.AddClient(AccessHelper.Adapter("select * from t_Client").Rows.Count + 1, args[1], args[0], args[2], args[3], args[1]);

        Console.WriteLine("客户:");
        var clients = AccessHelper.Adapter("select * from t_Client order by 顺序").DefaultView;
        foreach (DataRowView row in clients)
            Console.WriteLine("  " + row["顺序"] + " " + row["客户名称"] + " " + row["SQL地址"]);
        var client = new conninfo(clients.Cast<DataRowView>().Last(row => row["客户名称"].ToString() == args[1]));

        DBHelper.SetConnStr(client);
        string status = DBHelper.connect();
        Console.WriteLine(status);
        if (!status.StartsWith("连接状态"))
            return;

        string result = DBHelper.ExecuteSqlWithGoUseTran(File.ReadAllText(args[4]));
        Console.WriteLine("升级脚本: " + (result == "" ? "OK" : result));

        Console.WriteLine("仓储业务数据库版本:");
        foreach (var version in DBHelper.获取仓储业务数据库版本())
            Console.WriteLine("  " + version.版本号 + " " + version.系统 + " " + version.软件名称);
        Console.WriteLine("t_sys_soft:");
        using (var context = new CommonDataContext(client.getconnstr()))
            foreach (var soft in context.t_sys_soft.ToList())
                Console.WriteLine("  " + soft.版本号 + " " + soft.系统 + " " + soft.软件名称);
        Console.WriteLine(DBHelper.close());
    }
}
