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

create table COM_XTCDB (
  ID bigint not null primary key,
  cdmc nvarchar(50) null,
  cxid bigint null,
  lcid bigint null,
  jdid bigint null
);

create table XT_CX (
  id bigint not null primary key,
  bt nvarchar(100) null,
  json nvarchar(1000) null,
  LJGJZD varchar(200) null,
  bjb varchar(50) null,
  zj varchar(50) null,
  lbb varchar(50) null
);

create table XT_CX_KJ (
  cxid bigint not null,
  kjid bigint not null,
  xh int null,
  kjlx varchar(10) null,
  dyzd varchar(100) null,
  sx nvarchar(500) null,
  qzzdlx varchar(10) null,
  KJMS nvarchar(100) null
);

create table XT_CX_LBKJ (
  cxid bigint not null,
  xh int null,
  kjlx varchar(10) null,
  dyzd varchar(100) null,
  KJMS nvarchar(100) null
);

create table XT_CX_ZCX (
  cxid bigint not null,
  glcxid bigint not null,
  xml nvarchar(1000) null,
  GLMS nvarchar(100) null
);

create table XT_ZDQX (
  kjid bigint not null,
  ryid bigint not null
);

create table xt_objectsvalues (
  rid varchar(50) not null,
  oid varchar(50) null,
  val nvarchar(200) null
);

create table XT_FILE_LOG (
  file_md5 varchar(50) not null primary key,
  file_path nvarchar(200) null,
  file_name nvarchar(200) null,
  file_full nvarchar(400) null
);

create table XT_LC (
  lcid bigint not null primary key,
  lcmc nvarchar(100) null,
  ver varchar(10) null,
  ms nvarchar(500) null
);

create table XT_LCJD (
  lcid bigint not null,
  jdid bigint not null,
  JDMC nvarchar(50) null,
  JDLB varchar(10) null,
  XJJD varchar(100) null,
  SJJD varchar(100) null,
  FZLX varchar(10) null,
  TJ nvarchar(500) null,
  CLR nvarchar(500) null,
  PARAM nvarchar(500) null,
  QZZD varchar(50) null,
  QZTJ nvarchar(500) null,
  flzd varchar(50) null,
  flbl varchar(50) null
);

create table XT_LCSL (
  jlid varchar(50) not null primary key,
  lcid bigint null,
  STARTTIME datetime null,
  STARTOPERATOR bigint null,
  STARTOPERATORCN nvarchar(50) null,
  STATE int null,
  OBJECTID varchar(50) null,
  MS nvarchar(100) null,
  ZTZ varchar(20) null,
  ZTMS nvarchar(50) null
);

create table XT_LCRW (
  ID bigint not null primary key,
  lcid bigint null,
  jdid bigint null,
  jlid varchar(50) null,
  jssj datetime null,
  JSRID bigint null,
  FSRID bigint null,
  LX nvarchar(20) null,
  CXMC nvarchar(100) null,
  dl int null,
  bdlrid bigint null,
  fl nvarchar(100) null,
  SYSTEM_ID varchar(20) null,
  qtid bigint not null default 0,
  bz nvarchar(500) null,
  jdms nvarchar(50) null,
  jsr nvarchar(50) null,
  fsr nvarchar(50) null,
  tb varchar(10) null,
  QUERY_AUTH varchar(50) null
);

create table XT_LCSL_SPYJ (
  id bigint not null primary key,
  lcid bigint null,
  lcms nvarchar(100) null,
  jdms nvarchar(50) null,
  jdid bigint null,
  jlid varchar(50) null,
  fsrid bigint null,
  fsr nvarchar(50) null,
  jssj datetime null,
  spjg nvarchar(50) null,
  zt varchar(10) null,
  lx varchar(10) null,
  pid bigint null,
  hqid bigint null,
  yfsrid bigint null,
  czsj datetime null,
  yj nvarchar(500) null
);

create table XT_LCRZ (
  ID bigint not null primary key,
  LCID bigint null,
  JDID bigint null,
  JDMC nvarchar(50) null,
  JLID varchar(50) null,
  LX nvarchar(20) null,
  CZSJ datetime null,
  CZRID bigint null,
  BZ nvarchar(500) null,
  JDID_D bigint null,
  ZT int null,
  JSR nvarchar(500) null,
  jssj datetime null,
  CXMC nvarchar(100) null
);

create table XT_TASKS_DONE (
  ID bigint not null,
  LCID bigint null,
  JDID bigint null,
  JLID varchar(50) null,
  JSSJ datetime null,
  JSRID bigint null,
  FSRID bigint null,
  LX nvarchar(20) null,
  CXMC nvarchar(100) null,
  fl nvarchar(100) null,
  wcsj datetime null,
  czrid bigint null
);

create table XT_TASK_VALIDATE (
  guid varchar(50) not null,
  jlid varchar(50) null
);

create table XT_LCJD_CheckList (
  id bigint not null primary key,
  lcid bigint null,
  jdid bigint null,
  ms nvarchar(200) null,
  sfbx nvarchar(10) null
);

create table xt_lcsl_ck (
  id bigint not null primary key,
  jlid varchar(50) null,
  lcid varchar(20) null,
  jdid varchar(20) null,
  项目 nvarchar(200) null,
  必须 nvarchar(10) null,
  结果 nvarchar(10) null,
  意见 nvarchar(500) null,
  yjid bigint null
);

create table XT_LCSL_HQ (
  hqid bigint not null primary key,
  jlid varchar(50) null,
  jd1 bigint null,
  jd2 bigint null,
  ryid bigint null,
  zt int null,
  cx int null,
  ryid2 bigint null,
  lx int null,
  fromid bigint null,
  pc bigint null,
  nt int null,
  ryid3 bigint null
);

create table xt_lcsl_czr (
  jlid varchar(50) not null,
  ryid bigint not null,
  lasttime datetime null
);

create table XT_LCRW_SYNC (
  SYSTEM_ID varchar(20) null,
  rwid bigint null,
  jlid varchar(50) null,
  jsrid bigint null,
  cxmc nvarchar(100) null,
  jssj datetime null
);
