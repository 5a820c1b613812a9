-- MariaDB schema of the tables MibeLix reads and writes (loaded by db/with-mariadb.sh).

-- 临时键数据（TempDataMgr）
create table EB_TEMPDATA (
  EB_KEY varchar(50) not null,
  EB_DATA varchar(200),
  EB_EXPIRE_TIME datetime
);
