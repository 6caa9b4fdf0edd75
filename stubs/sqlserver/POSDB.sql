-- Seed of the SQL Server stand-in: the POS database's price-change tables (no identity columns:
-- CaldaLin's RecordingToPos inserts every column). Runs once, on a new POSDB file.
CREATE TABLE BS_PRICE_TRAN_HEADRES (LOGICALREF int, USER_DOC_NUMBER varchar(25), DOC_DATE datetime, DESCRIPTION varchar(101), BRANCH smallint);
CREATE TABLE BS_PRICE_TRAN_LINES (LOGICALREF int, HEADER_CODE varchar(25), STOCK_REFERANSNR int, STOCK_CODE varchar(25), PRICE float, UNITCODE varchar(11));
