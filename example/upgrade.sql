create table t_sys_soft_wms (版本号 nvarchar(20), 系统 nvarchar(20), 版本1 nvarchar(10), 版本2 nvarchar(10), 版本3 nvarchar(10), 软件名称 nvarchar(50))
GO
insert into t_sys_soft_wms values ('2024.01', 'WMS', '1', '0', '0', '仓储管理');
insert into t_sys_soft_wms values ('2024.03', 'WMS', '1', '2', '0', '仓储管理');
GO
create table t_sys_soft (版本号 nvarchar(20) primary key, 系统 nvarchar(20), 版本1 nvarchar(10), 版本2 nvarchar(10), 版本3 nvarchar(10), 软件名称 nvarchar(50))
GO
insert into t_sys_soft values ('3.1', 'DBUpd', '3', '1', '0', '数据库升级');
GO
