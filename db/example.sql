-- README example data: the users admin (a superman) and clerk, both with password 123456
insert into COM_YHB (id,yhm,xingming,mm,keshi_id,rolelevel,supervisor,position,superman) values (1,'admin','管理员','e10adc3949ba59abbe56e057f20f883e',10,1,'','主任',1);
insert into COM_YHB (id,yhm,xingming,mm,keshi_id,rolelevel,supervisor,position,superman) values (2,'clerk','职员','e10adc3949ba59abbe56e057f20f883e',10,2,'1','职员',0);
insert into COM_YHB_ZZ (renyuan_id,keshi_id,keshi_mc,zzdm,zzcs,mrzz) values (1,10,'办公室','dept','1',1);
insert into COM_YHB_ZZ (renyuan_id,keshi_id,keshi_mc,zzdm,zzcs,mrzz) values (2,10,'办公室','dept','1',1);
insert into COM_XTBL (blm,blz,fl) values ('deptname','select keshi_mc from COM_YHB_ZZ where mrzz=1 and renyuan_id=<#userid#>',1);
insert into XT_IP (ip1,ip2,ip3,ip4) values (2130706432,2147483647,'本机','');
-- a leave form: program 100 with its edit table, a sub-program 101 (rows), a multi-select and an attachment
create table BG_QJD (
  id bigint not null primary key,
  bt nvarchar(20) null,
  qjts int null,
  qjlx nvarchar(100) null,
  fj nvarchar(400) null,
  ZTZ varchar(20) null,
  sysuserid bigint null
);
create table BG_QJD_MX (
  id bigint not null primary key,
  zbid bigint null,
  rq varchar(20) null,
  sm nvarchar(100) null
);
-- the list of program 100: a row for each attachment (md5:name|… in BG_QJD.fj, the file in XT_FILE_LOG) as name*/path/file.ext.tail
create view BG_QJD_FJ as
select q.id, f.file_name + '*' + f.file_full as fj from BG_QJD q join XT_FILE_LOG f on '|' + q.fj like '%|' + f.file_md5 + ':%';
insert into XT_CX (id,bt,json,LJGJZD,bjb,zj,lbb) values (100,'请假单','"saveowner":1','','BG_QJD','id','BG_QJD_FJ');
insert into XT_CX (id,bt,json,LJGJZD,bjb,zj,lbb) values (101,'请假明细','','','BG_QJD_MX','id','BG_QJD_MX');
insert into XT_CX_KJ (cxid,kjid,xh,kjlx,dyzd,sx,qzzdlx,KJMS) values (100,1001,1,'10','BG_QJD.bt','','1','标题');
insert into XT_CX_KJ (cxid,kjid,xh,kjlx,dyzd,sx,qzzdlx,KJMS) values (100,1002,2,'20','BG_QJD.qjts','','2','天数');
insert into XT_CX_KJ (cxid,kjid,xh,kjlx,dyzd,sx,qzzdlx,KJMS) values (100,1003,3,'45','BG_QJD.qjlx','table=default','1','类型');
insert into XT_CX_KJ (cxid,kjid,xh,kjlx,dyzd,sx,qzzdlx,KJMS) values (100,1004,4,'140','BG_QJD.fj','','1','附件');
insert into XT_CX_LBKJ (cxid,xh,kjlx,dyzd,KJMS) values (100,1,'10','bt','标题');
insert into XT_CX_LBKJ (cxid,xh,kjlx,dyzd,KJMS) values (100,2,'140','fj','附件');
insert into XT_CX_ZCX (cxid,glcxid,xml,GLMS) values (100,101,'<外键>zbid</外键>','请假明细');
-- menu 10 opens the leave form at node 1 of flow 1, menus 11 and 12 at the approval nodes 2 and 4;
-- from node 1 a leave of up to 3 days goes to node 2, a longer one to node 4; both end at node 3
insert into COM_XTCDB (ID,cdmc,cxid,lcid,jdid) values (10,'请假',100,1,1);
insert into COM_XTCDB (ID,cdmc,cxid,lcid,jdid) values (11,'部门审批',100,1,2);
insert into COM_XTCDB (ID,cdmc,cxid,lcid,jdid) values (12,'领导审批',100,1,4);
insert into XT_LC (lcid,lcmc,ver,ms) values (1,'请假流程','2016','请假：<#bt#>');
insert into XT_LCJD (lcid,jdid,JDMC,JDLB,XJJD,SJJD,FZLX,TJ,CLR) values (1,1,'起草','1','2,4','','1','','<#sysuserid#>');
insert into XT_LCJD (lcid,jdid,JDMC,JDLB,XJJD,SJJD,FZLX,TJ,CLR) values (1,2,'部门审批','4','3','1','0','<#qjts#> <= 3','1');
insert into XT_LCJD (lcid,jdid,JDMC,JDLB,XJJD,SJJD,FZLX,TJ,CLR) values (1,4,'领导审批','1','3','1','0','<#qjts#> > 3','1,2');
insert into XT_LCJD (lcid,jdid,JDMC,JDLB,XJJD,SJJD,FZLX,TJ,CLR) values (1,3,'结束','9','','2,4','0','','');
-- two leave forms with attachments (files under web/app_files/example) as the edit page stores them, for packing from the list
insert into BG_QJD (id,bt,qjts,fj) values (1,'示例一',3,'0001:请假说明.txt|0002:日程.txt');
insert into BG_QJD (id,bt,qjts,fj) values (2,'示例二',1,'0003:证明.txt');
insert into XT_FILE_LOG (file_md5,file_path,file_name,file_full) values ('0001','/app_files/example','请假说明.txt','/app_files/example/请假说明.txt.0001');
insert into XT_FILE_LOG (file_md5,file_path,file_name,file_full) values ('0002','/app_files/example','日程.txt','/app_files/example/日程.txt.0002');
insert into XT_FILE_LOG (file_md5,file_path,file_name,file_full) values ('0003','/app_files/example','证明.txt','/app_files/example/证明.txt.0003');
