-- MariaDB schema of the tables MibeLix reads and writes (loaded by db/with-mariadb.sh).

-- 临时键数据（TempDataMgr）
create table EB_TEMPDATA (
  EB_KEY varchar(50) not null,
  EB_DATA varchar(200),
  EB_EXPIRE_TIME datetime
);

-- 自定义接口（DynamicMethod），EB_VERSION/EB_ACTIVE 为多版本模式
create table EB_JSONMODEL_H (
  EB_ID varchar(100) not null,
  EB_VERSION decimal(10,0) not null default 1000,
  EB_ACTIVE int default 1,
  EB_LOGICDELETE int default 0,
  EB_TYPE varchar(20),
  EB_DESC varchar(200),
  EB_DATA_MODEL longtext,
  EB_INPUT_TMP longtext,
  EB_MODEL_INFO longtext,
  EB_LASTMODIFY_DATETIME datetime default current_timestamp,
  primary key (EB_ID, EB_VERSION)
);
create table EB_JSONMODEL_D (
  EB_ID varchar(100) not null,
  EB_VERSION decimal(10,0) not null default 1000,
  EB_SQL_ID varchar(100) not null,
  EB_PROPERTY varchar(100),
  EB_SQL longtext,
  EB_VALUE varchar(200),
  primary key (EB_SQL_ID, EB_VERSION)
);
create table EB_JSONMODEL_PARAM (
  EB_SQL_ID varchar(100) not null,
  EB_PARAM_KEY varchar(100) not null,
  EB_LEVEL int default 0,
  EB_PROPERTY varchar(100)
);
create table EB_JSONMODEL_EXP (
  EB_SQL_ID varchar(100) not null,
  EB_EXP_KEY varchar(100) not null,
  EB_EXP_CONTENT varchar(2000),
  EB_PARAM_KEY varchar(100)
);
create table EB_JSONMODEL_TABLE (
  EB_ID varchar(100) not null,
  EB_VERSION decimal(10,0) not null default 1000,
  EB_TABLE varchar(100),
  EB_PKEYS varchar(200),
  EB_PROPERTY varchar(100),
  EB_ACTIONTYPE varchar(20)
);
create table EB_MODULE_DYNAMIC (
  EB_MODULE_CODE varchar(100) not null primary key,
  EB_MODULE_DESC varchar(200),
  EB_LISTCONFIG_JMID varchar(100),
  EB_LISTDATA_JMID varchar(100),
  EB_RECORDCONFIG_JMID varchar(100),
  EB_RECORDDATA_JMID varchar(100),
  EB_INSERT_JMID varchar(100),
  EB_UPDATE_JMID varchar(100),
  EB_DELETE_JMID varchar(100),
  EB_MAIN_TABLE varchar(100),
  EB_ISDELETE varchar(10)
);
-- 菜单/权限
create table EB_PERMITINFO (
  STR_PERMIT_CODE varchar(100) not null primary key,
  STR_DESC varchar(200),
  STR_PARENTCODE varchar(100),
  INT_NODELEVEL varchar(10),
  EB_LASTMODIFYBY varchar(50),
  EB_ISDELETE varchar(10),
  EB_URL varchar(500),
  EB_ICON varchar(200),
  EB_ISMOUDLUE varchar(10),
  EB_ISDATAPERMIT varchar(10)
);

-- 日期维度表（DimensionTtable.DateRange）
create table EB_DMTABLE_DATE (
  EB_FROM datetime, EB_TO datetime,
  EB_YEAR varchar(20), EB_HALFYEAR varchar(20), EB_SEASON varchar(20), EB_MONTH varchar(20),
  EB_WEEKOFYEAR varchar(20), EB_WEEKOFMONTH varchar(30), EB_DATE varchar(20), EB_DAYOFWEEK varchar(40),
  EB_DAYOFYEAR varchar(20), EB_XUN varchar(20),
  EB_MONTH_INDEX int, EB_WEEKOFYEAR_INDEX int, EB_SEASON_INDEX int, EB_WEEKOFMONTH_INDEX int, EB_DAYOFWEEK_INDEX int,
  EB_DAYOFMONTH_INDEX int, EB_DAYOFYEAR_INDEX int, EB_XUN_INDEX int, EB_DAYOFXUN_INDEX int,
  EB_CN_YEAR int, EB_CN_MONTH int, EB_CN_DAY int, EB_ZODIAC varchar(10), EB_HOLIDAY varchar(20), EB_CN_HOLIDAY varchar(20),
  EB_CN_JIAZI varchar(10), EB_CN_QIJIE varchar(10), EB_CN_DAY_DESC varchar(10)
);

-- 公式（DynamicFormula）
create table EB_FORMULA_H (
  EB_FORMULA_ID varchar(50) not null primary key,
  EB_FORMULA_SQL varchar(4000),
  EB_FORMULA_DESCI varchar(200)
);
create table EB_FORMULA_D (
  EB_FORMULA_ID varchar(50) not null,
  EB_RULE_ID varchar(50) not null,
  EB_CONDITION_EXP varchar(1000),
  EB_ALGORITHM_EXP varchar(1000),
  EB_RULE_DESCI varchar(200),
  primary key (EB_FORMULA_ID, EB_RULE_ID)
);

-- 工作流（数据驱动：FlowObject.ActionStep；委托驱动：FlowHelper）
create table EB_WORKFLOW_H (
  EB_FLOW_ID varchar(50) not null primary key,
  EB_FLOW_DESC varchar(200),
  EB_PK_FIELD varchar(50)
);
create table EB_WORKFLOW_D (
  EB_FLOW_ID varchar(50) not null,
  EB_STEP_ID varchar(50) not null,
  EB_STEP_DESC varchar(200),
  primary key (EB_FLOW_ID, EB_STEP_ID)
);
create table EB_WORKFLOW_DETAIL (
  EB_FLOW_ID varchar(50) not null,
  EB_RECORD_PK varchar(100) not null,
  EB_CURRENT_STEP varchar(50),
  EB_LASTMODIFY_DATE datetime default current_timestamp,
  primary key (EB_FLOW_ID, EB_RECORD_PK)
);
create table EB_WORKFLOW_LEDGER (
  EB_FLOW_ID varchar(50), EB_RECORD_PK varchar(100),
  EB_ORIGINAL_STEP varchar(50), EB_ORIGINAL_VALUE varchar(200),
  EB_TARGET_STEP varchar(50), EB_TARGET_VALUE varchar(200),
  EB_CREATE_DATE datetime default current_timestamp
);
create table EB_WORKFLOW_OBJECT (EB_WORKFLOW_ID varchar(50), EB_FLOWCODE varchar(50), EB_DETAILMETHOD varchar(100));
create table EB_WORKFLOW_ACTION (EB_WORKFLOW_ID varchar(50), EB_FLOWCODE varchar(50), EB_METHOD_CODE varchar(100));
create table EB_WORKFLOW_RELA (EB_WORKFLOW_ID varchar(50), EB_FLOWCODE varchar(50), EB_METHOD_CODE varchar(100), EB_NEXTFLOW varchar(50));

-- 树结构（dytree）
create table EB_TREE (
  EB_TREE_ID varchar(50) not null primary key,
  EB_TABLE varchar(100),
  EB_RECORD_ID varchar(100),
  EB_PARENT_TREE_ID varchar(50),
  EB_SEQ int default 0
);
create table EB_TREE_CONFIG (
  EB_TABLE varchar(100) not null primary key,
  EB_DESC varchar(200),
  EB_ID_FIELD varchar(100),
  EB_DESC_FIELD varchar(100)
);

-- 云同步（Cloud）与接口日志（CloudApi）
create table eb_app_user (
  EB_USER_ID varchar(50) not null primary key,
  EB_USER_KEY varchar(100),
  EB_ISSTOP int default 0
);
create table EB_APP_INFO (
  EB_USER_ID varchar(50),
  EB_TT_APPID varchar(50),
  EB_ISUNDERTT varchar(10),
  EB_TYPE_ID varchar(50)
);
create table EB_TABLE_UPDATE (
  EB_TABLENAME varchar(100) not null primary key,
  EB_LASTUPDATE datetime
);
create table EB_CRM_LOG (
  EB_USER varchar(50), EB_METHOD varchar(200), EB_REQUEST longtext, EB_RESPONSE longtext,
  EB_STATUS varchar(20), EB_LOG_TIME datetime
);

-- 微信公众号（WS.getAccessTokenByDB）
create table eb_wechat_services (
  EB_ID varchar(50) not null primary key,
  EB_APPID varchar(50),
  EB_APPSECRET varchar(100),
  EB_DESC varchar(200)
);

-- 客户标签（Tagging）与营销动作
create table EB_TAG_DIMENSION (
  EB_TAGKEY varchar(50) not null primary key,
  EB_TAGTYPE varchar(10), EB_TAGDESC varchar(200), EB_TAGVIEW varchar(4000), EB_TAGVIEW_PK varchar(100),
  EB_TAG_CYCLE varchar(10), EB_TAG_CYCLE_VECTOR int default 0,
  EB_INTOTABLE varchar(100), EB_INTOFIELD varchar(100), EB_INTOKEY varchar(100),
  EB_CAL_ONCE int default 0, EB_CREATEBY varchar(50), EB_LASTMODIFYBY varchar(50)
);
create table EB_TAG_DIMENSION_VALUE (
  EB_TAGKEY varchar(50) not null, EB_VALUEKEY varchar(50) not null, EB_TAGTYPE varchar(10),
  EB_VALUEDESC varchar(200), EB_VALUECLAUSE varchar(4000), EB_CREATEBY varchar(50), EB_LASTMODIFYBY varchar(50)
);
create table EB_TAG_SNAPSHOT (EB_PK varchar(100), EB_WEIGHTS varchar(50), EB_TAG_KEY varchar(50), EB_VALUE_KEY varchar(50), EB_LASTMODIFY_DATETIME datetime);
create table EB_TAG_DYNAMIC (EB_PK varchar(100), EB_WEIGHTS varchar(50), EB_TAG_KEY varchar(50), EB_VALUE_KEY varchar(50), EB_LASTMODIFY_DATETIME datetime);
create table EB_TAG_CUSTOM (EB_PK varchar(100), EB_TAG_DESCI varchar(200));
create table EB_TAG_CUSTOM_DIC (EB_TAG_CUSTOM_DESCI varchar(200));
create table EB_TAG_USER (EB_USERID varchar(50), EB_TAGKEY varchar(50));
create table EB_BI_ACTION (
  EB_ACTION_ID varchar(50) not null primary key, EB_ACTION_DESCI varchar(200), EB_ACTION_TYPE varchar(20),
  EB_DATA_SOURCE_TYPE varchar(10), EB_DATA_SQL varchar(4000), EB_DATA_LIST longtext, EB_DATA_SNAPSHOT varchar(50),
  EB_START_DATE datetime, EB_END_DATE datetime, EB_CYCLE varchar(10), EB_CYCLE_VECTOR int default 0, EB_ACTION_ONCE int default 0
);
create table EB_BI_ACTION_DETAIL (EB_ACTION_ID varchar(50), EB_ACTION_TYPE varchar(20), EB_ATTRIBUTE_FIELD varchar(50), EB_ATTRIBUTE_VALUE varchar(2000));
create table EB_BI_ACTION_LEDGER (
  EB_ACTION_ID varchar(50), EB_ACTION_PK varchar(100), EB_ACTION_TYPE varchar(20), EB_ACTION_BODY longtext,
  EB_ACTION_STATUS varchar(10), EB_ACTION_REMARK longtext, EB_ACTION_DATE datetime default current_timestamp
);
-- 会员与会员的社交媒体账号
create table xf_vip (
  XF_VIPCODE varchar(50) not null primary key, XF_NAME varchar(100), XF_SEX varchar(10),
  XF_GROUPID1 varchar(50), XF_GROUPID2 varchar(50), XF_GRADE varchar(50), XF_AMOUNT decimal(12,2) default 0
);
create table XF_VIPMEDIALIST (XF_VIPCODE varchar(50), EB_MEDIAID varchar(100), XF_TYPE varchar(10), XF_MEDIABUSINESSID varchar(100));

-- 多维分析（DynamicOLAP、EB_BI_CUBE）与简单数据集（SimpleBI）
create table EB_BI_CUBE (
  EB_CUBE_ID varchar(50) not null primary key,
  EB_SQL longtext, EB_DESC varchar(200), EB_ISMEMORY varchar(1) default '0', EB_ISSIMPLE varchar(1) default '0',
  EB_PK varchar(100), EB_TAG_SQL longtext, EB_CREATEBY varchar(50), EB_CREATE_DATETIME datetime default current_timestamp,
  EB_LASTMODIFY_DATETIME datetime default current_timestamp, EB_LASTMODIFYBY varchar(50),
  EB_CYCLE varchar(10), EB_CYCLE_VECTOR int default 0, EB_CAL_ONCE int default 0,
  EB_DATA longtext, EB_LINK_DATA longtext
);
create table EB_BI_DIMENSION (
  EB_DIMENSION_ID varchar(50) not null, EB_FIELD varchar(100), EB_DESC varchar(200), EB_CUBE_ID varchar(50) not null,
  EB_DIMENSION_SQL longtext, EB_SPECIAL varchar(1) default '0'
);
create table EB_BI_MEASURE (
  EB_CUBE_ID varchar(50) not null, EB_MEASURE_ID varchar(50) not null, EB_FIELD varchar(100), EB_DESC varchar(200), EB_AG_TYPE varchar(2)
);
create table EB_BI_LINK (
  EB_CUBE_ID varchar(50) not null, EB_LINK_SQL longtext, EB_FK varchar(100), EB_LINK_JSON longtext, EB_DESC varchar(200)
);
create table EB_BI_SIMPLEDATA (
  EB_SIMPLEDATA_CODE varchar(50) not null primary key, EB_CYCLE varchar(10), EB_CYCLE_VECTOR int default 0,
  EB_CAL_ONCE int default 0, EB_SQL longtext, EB_DATA longtext
);

-- 动态报表（DynamicReport）与自定义报表（DIY_Report）
create table EB_REPORT_DYNAMIC (EB_REPORT_ID varchar(50) not null primary key, EB_REPORT_DESC varchar(200), EB_REPORT_SQL longtext);
create table EB_REPORT_DYNAMIC_COL (EB_REPORT_ID varchar(50) not null, EB_REPORT_COLOBJ longtext);
create table EB_REPORT_DIY (
  EB_REPORT_ID varchar(50) not null primary key, EB_REPORT_DESC varchar(200), EB_METHOD_ID varchar(100),
  EB_CREATEBY varchar(50), EB_LASTMODIFYBY varchar(50), EB_COLUMN longtext
);
create table EB_REPORT_DIY_PARAM (
  EB_REPORT_ID varchar(50) not null, EB_KEY varchar(100), EB_DESC varchar(200), EB_DATATYPE varchar(20),
  EB_CONTRALTYPE varchar(20), EB_NECESSARY varchar(1), EB_SQL longtext
);
-- 数据权限：用户、角色、规则与条件（EB平台）；员工与门店数据权限、系统配置、菜单（61平台）
create table eb_userinfo (str_user_code varchar(50) not null primary key, str_user_name varchar(100));
create table eb_userrole (str_user_code varchar(50), str_role_code varchar(50));
create table eb_datapermit_rule (eb_rule_code varchar(50), eb_permit_code varchar(100), EB_CONTRALID varchar(50));
create table eb_condition (eb_id varchar(50) not null primary key, eb_json longtext);
create table xf_staff (xf_staffcode varchar(50) not null primary key, xf_dataaccessid varchar(50));
create table XF_MDDATAACCESS (XF_DATAACCESSID varchar(50) not null primary key, STORE varchar(200));
create table xf_sysconfigdef (xf_configname varchar(100) not null primary key, xf_configvalue varchar(500));
create table XF_MENUTREERPT (
  XF_HANDLEPARENT varchar(100), XF_HANDLECURRENT varchar(100), XF_FUNCTIONID varchar(100), XF_FUNCTIONNAME varchar(200),
  XF_FUNCTIONDESCI varchar(200), XF_ICONPATH varchar(200), XF_EXECLASSPATH varchar(500), XF_EXECATTRIB varchar(500), XF_REMARKS varchar(200), XF_ENABLE varchar(1)
);

-- 预测与数据挖掘：随机森林、线性回归、关联分析、推荐
create table EB_AI_RF (
  EB_RF_ID varchar(50) not null primary key, EB_RF_DATA longtext, EB_ACCURACY double, EB_FEATURES longtext,
  EB_SAMPLE_DATA longtext, EB_OOBVALUE longtext, EB_FORECASTFEATURE varchar(100), EB_FORECASTFEATURE_TYPE int
);
create table EB_AI_RF_SQL (EB_RF_SQL_ID varchar(50), EB_RF_ID varchar(50), EB_RF_SQL_DESC varchar(200), EB_FIELDS longtext);
create table EB_AI_REGRESSION (
  EB_REGRESSION_ID varchar(50) not null primary key, EB_REGRESSION_DATA longtext, EB_FEATURES longtext, EB_ORG_SAMPLE_DATA longtext,
  EB_SAMPLE_DATA longtext, EB_FORECASTFEATURE longtext, EB_ORG_FEATURE_INFO longtext, EB_FIELD_DESCI longtext, EB_SAMPLE_PK varchar(100)
);
create table EB_AI_REGRESSION_SQL (EB_REGRESSION_SQL_ID varchar(50), EB_REGRESSION_ID varchar(50), EB_SQL_DESC varchar(200), EB_FIELDS longtext);
create table EB_AI_APRIORI (
  EB_APRIORI_ID varchar(50) not null primary key, EB_APRIORI_RESULT longtext, EB_BATCH_KEY varchar(100), EB_EVENT_CODE varchar(100),
  EB_MINSUPPORT double, EB_MINCONFIDENCE double, EB_TOTAL_FREQUENT longtext, EB_EVENT_LIST longtext, EB_EVENT_COUNT double
);
create table EB_BIGDATA (
  EB_DATA longtext, EB_DIVISION_DAYS int default 0, EB_OBJECT_SQL longtext, EB_START_DAY datetime, EB_RELATED_SQL longtext, EB_SEARCH_SQL longtext
);
create table EB_BIGDATA_PROMO (EB_START datetime, EB_END datetime, EB_USER_CONDITION longtext, EB_ITEM_CODES varchar(2000), EB_SCORE decimal(12,2));
