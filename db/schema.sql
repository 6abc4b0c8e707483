-- 比对服务数据库（SQL Server 的 qccenter 与 biduidb 两库的表，替身中合为一个SQLite文件）
-- qccenter
create table tb_lab_info (LAB_NO varchar(20) primary key, LAB_NAME nvarchar(100), PASSWORD varchar(200));
create table TB_ITEM_CLASS (CLASS_ID varchar(20) primary key, CLASS_NAME nvarchar(50));
create table TB_ITEM_CENTER (ITEM_ID varchar(20) primary key, ITEM_ECODE varchar(20), ITEM_CNAME nvarchar(50), CLASS_ID varchar(20), ITEM_UNIT varchar(20));
create table tb_instrument_center (INSTR_ID varchar(20) primary key, INSTR_CNAME nvarchar(100));
create table tb_rea_center (REA_ID varchar(20) primary key, REA_CNAME nvarchar(100));
create table TB_MATRIX (MATRIX_ID varchar(20) primary key, MATRIX_NAME nvarchar(50));
-- 室内质控结果（来自各实验室系统）
create table TB_IQC_RESULT (LAB_NO varchar(20), ITEM_ID varchar(20), INSTR_ID varchar(20), REA_ID varchar(20), INSTR_SN varchar(50) default '',
  GROUP_NO varchar(20), LOT_SUB_NO varchar(20), QC_DATE varchar(10), QC_TIME varchar(8), QC_VALUE float);
-- biduidb
create table TB_USER (LOGINNAME varchar(20) primary key, USER_NAME nvarchar(50), LAB_NO varchar(20), ROLE varchar(20));
create table TB_COMPARE_PLAN_INFO (PLAN_NO varchar(30) primary key, PLAN_NAME nvarchar(100), PLAN_PROVIDE varchar(20), SUPPER_PROVIDER varchar(20),
  START_DATE varchar(10), END_DATE varchar(10), IS_RAND varchar(1) default 'N', STATUS varchar(1) default '0', DEL_SIGN varchar(1) default 'N',
  REMARK nvarchar(200), CREATE_DATE varchar(19));
create table TB_COMPARE_PLAN_ITEM (PLAN_NO varchar(30), ITEM_ID varchar(20));
create table TB_COMPARE_PLAN_YBH (PLAN_NO varchar(30), YANGBENHAO varchar(30));
create table TB_COMPARE_PLAN_VS_LAB (PLAN_NO varchar(30), LAB_NO varchar(20), START_LAB varchar(20), STATUS varchar(1) default '0', CREATE_DATE varchar(19));
create table TB_COMPARE_LAB_RESULT (PLAN_NO varchar(30), LAB_NO varchar(20), ITEM_ID varchar(20), lot_no varchar(30), qcresult float,
  STATUS varchar(1) default '0', CREATE_DATE varchar(19));
create table TB_COMPARE_QCSYSTEM (PLAN_NO varchar(30), LAB_NO varchar(20), ITEM_ID varchar(20), INSTR_ID varchar(20), REA_ID varchar(20),
  INSTR_SN varchar(50) default '', GROUP_NO varchar(20), GROUP_NAME nvarchar(50), SYS_LEVEL varchar(10), LAB_POSITION varchar(20),
  LAB_POSITION_X varchar(20), LAB_POSITION_Y varchar(20), LAST_MODIFY_DATE varchar(19));
create table TB_LAB_QC_DATE_FANGCHENG (LAB_NO varchar(20), ITEM_ID varchar(20), QC_DATE varchar(10), CREATOR varchar(20), Intercept varchar(30),
  Slope varchar(30), LineRange varchar(50), MaxConvert varchar(30), MaxOriginal varchar(30), MinConvert varchar(30), MinOriginal varchar(30),
  ErrMsg nvarchar(500), PLAN_NO varchar(30), CREATE_DATE varchar(19), [IsNull] int, IsTarget int, SupperProvider varchar(20), group_no varchar(20),
  instr_id varchar(20), rea_id varchar(20), instr_sn varchar(50));
create table TB_HRSET (PARENT_TYPE varchar(20), HR_TYPE varchar(50), HR_VALUE varchar(100), PLAN_PROVIDER varchar(20), IS_FXP varchar(1) default 'N');
create table TB_TEA (TEA_ID varchar(40) primary key, ITEM_ID varchar(20), TEA_VALUE varchar(20), TEA_UNIT varchar(10), MATRIX_ID varchar(20), PLAN_PROVIDER varchar(20));
create table TB_SET_MENU (MENU_ID varchar(20) primary key, PARENT_ID varchar(20), MENU_NAME nvarchar(50), MENU_URL varchar(200), SORT_NO int);
