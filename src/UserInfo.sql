create table t_Client (顺序 int, 客户名称 varchar(50), SQL地址 varchar(100), SQL用户名 varchar(50), SQL密码 varchar(50), 库名 varchar(50))
