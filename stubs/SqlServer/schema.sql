-- The tables of the SQL Server stand-in, created where they are missing (msdb is attached as msdb).
CREATE TABLE IF NOT EXISTS RPT_Subscription (SubscriptionID INTEGER PRIMARY KEY, ScheduleID NVARCHAR(36) NOT NULL);
CREATE TABLE IF NOT EXISTS msdb.sysjobs (job_id NVARCHAR(36) PRIMARY KEY, name NVARCHAR(128) NOT NULL UNIQUE);
CREATE TABLE IF NOT EXISTS msdb.sysschedules (name NVARCHAR(128) PRIMARY KEY, Frequency INTEGER, Day INTEGER, Hourly INTEGER,
    MonthlyRelativeFrequency INTEGER, StartTime BIGINT, CalendarDayString NVARCHAR(4000));
