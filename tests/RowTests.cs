/*
 * Checks the pieces that need no database: the connection string conninfo builds, t_sql_wms_md's
 * save rule and list copying, and ObjectPropertyCompare sorting. The assembly attribute here turns
 * off parallel runs for every test class, because the shared DBHelper connection and the current
 * directory would otherwise collide.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DBUpd;
using Xunit;

// DBHelper's connection and the current directory are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RowTests
{
    [Fact]
    public void GetConnStrGivesSqlServerStringOnlyForSqlType()
    {
        Assert.Equal("data source=srv;initial catalog=db;user id=u;pwd=p", new conninfo("srv", "u", "p", "db").getconnstr());
        // A fifth argument other than the default type yields an empty string, not a SQL Server
        // string.
        Assert.Equal("", new conninfo("srv", "u", "p", "db", "Oracle").getconnstr());
    }

    [Fact]
    public void CanSaveNeedsBothKeysAndGetListCopiesKeysInOrder()
    {
        Assert.True(new t_sql_wms_md(1, 2, "select 1", "").cansave());
        // A zero 顺序 fails the check, as does a default instance with neither key set.
        Assert.False(new t_sql_wms_md(1, 0, "select 1", "").cansave());
        Assert.False(new t_sql_wms_md().cansave());
        var items = t_sql_wms_md.getList(new List<t_sql_wms_md> { new t_sql_wms_md(3, 1, "a", ""), new t_sql_wms_md(2, 5, "b", "") });
        // getList keeps input order: (3,1) then (2,5), not sorted by version.
        Assert.Equal(new[] { "3/1", "2/5" }, items.Select(item => item.版本号 + "/" + item.顺序));
    }

    /// <summary>
    /// A plain class so TypeDescriptor can supply PropertyDescriptors for the comparer.
    /// </summary>
    class GridRow
    {
        public int 顺序 { get; set; }
        public string 客户名称 { get; set; }
    }

    [Fact]
    public void ObjectPropertyCompareSortsByPropertyBothWays()
    {
        var rows = new[] { 10, 2, 7 }.Select(n => new GridRow { 顺序 = n }).ToList();
        var property = TypeDescriptor.GetProperties(typeof(GridRow))["顺序"];
        rows.Sort(new ObjectPropertyCompare<GridRow>(property, ListSortDirection.Ascending));
        Assert.Equal(new[] { 2, 7, 10 }, rows.Select(row => row.顺序));
        rows.Sort(new ObjectPropertyCompare<GridRow>(property, ListSortDirection.Descending));
        Assert.Equal(new[] { 10, 7, 2 }, rows.Select(row => row.顺序));

        var named = new[] { "b", null, "a" }.Select(name => new GridRow { 客户名称 = name }).ToList();
        named.Sort(new ObjectPropertyCompare<GridRow>(TypeDescriptor.GetProperties(typeof(GridRow))["客户名称"], ListSortDirection.Ascending));
        // Ascending order puts a null value before any string.
        Assert.Equal(new[] { null, "a", "b" }, named.Select(row => row.客户名称));
    }
}
