-- README example data: one user, admin / 123456
insert into COM_YHB (id,yhm,xingming,mm,keshi_id,rolelevel,supervisor,position,superman) values (1,'admin','管理员','e10adc3949ba59abbe56e057f20f883e',10,1,'','主任',1);
insert into COM_YHB_ZZ (renyuan_id,keshi_id,keshi_mc,zzdm,zzcs,mrzz) values (1,10,'办公室','dept','1',1);
insert into COM_XTBL (blm,blz,fl) values ('deptname','select keshi_mc from COM_YHB_ZZ where mrzz=1 and renyuan_id=<#userid#>',1);
insert into XT_IP (ip1,ip2,ip3,ip4) values (2130706432,2147483647,'本机','');
