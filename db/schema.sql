-- SQL Server schema of the tables the project uses
create sequence seq_id as bigint start with 1000;

create table COM_YHB (
  id bigint not null primary key,
  yhm nvarchar(50) not null,
  xingming nvarchar(50) null,
  mm varchar(50) null,
  keshi_id bigint null,
  rolelevel int null,
  supervisor varchar(50) null,
  position nvarchar(50) null,
  superman int null
);

create table COM_YHB_ZZ (
  renyuan_id bigint not null,
  keshi_id bigint not null,
  keshi_mc nvarchar(100) null,
  zzdm varchar(50) null,
  zzcs varchar(50) null,
  mrzz int null
);

create table COM_XTBL (
  blm varchar(50) not null primary key,
  blz nvarchar(1000) null,
  fl int null
);

create table XT_OnlineUsers (
  guid varchar(50) not null primary key,
  userid bigint null,
  usercnname nvarchar(50) null,
  type varchar(10) null,
  ip varchar(50) null,
  addr nvarchar(100) null,
  addr2 nvarchar(100) null,
  LoginTime datetime null,
  LastRegTime datetime null
);

create table xt_m_session (
  guid varchar(50) not null primary key,
  userid bigint null,
  expires datetime null
);

create table XT_IP (
  ip1 float null,
  ip2 float null,
  ip3 nvarchar(100) null,
  ip4 nvarchar(100) null
);

create table XT_ERRORLOG (
  id bigint not null primary key,
  funCode int null,
  optUserId bigint null,
  optUserCnName nvarchar(50) null,
  optTime datetime null,
  xml nvarchar(max) null,
  errDesc nvarchar(max) null
);
