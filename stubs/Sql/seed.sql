-- Seed of the SQL Server stand-in: the tables its procedure scripts use, and a few rows for each
-- job. The stand-in binds @Web (base URL of the web stand-ins), @SmtpPort and @Pickup (a mail
-- pickup folder). Dates are local time, as the service compares them with DateTime.Now.
CREATE TABLE Alerts (
    Transaction_Id INTEGER PRIMARY KEY, Alert_Type INT, TrayId INT DEFAULT 0,
    Email_Id NVARCHAR, Display_Name NVARCHAR, Alert_To NVARCHAR, Alert_CC NVARCHAR, Alert_BCC NVARCHAR,
    Subject NVARCHAR, Message NVARCHAR, AttacheFileName NVARCHAR,
    Server_Name NVARCHAR, Server_Port NVARCHAR, SSL_Enable BIT DEFAULT 0, DefaultCredinatial BIT DEFAULT 0,
    User_Name NVARCHAR, Password NVARCHAR, Delivery_Method NVARCHAR, Pickup_Directory NVARCHAR,
    URL NVARCHAR, API_KEY NVARCHAR, SID NVARCHAR, SMSTemplate_Id NVARCHAR, Business_AcNo NVARCHAR, WATemplate_Id INT,
    FirebaseId NVARCHAR, Alert_Log_Id INT, Ref_Id2 INT, Event NVARCHAR, Alert_Date DATETIME, Schedule_Date DATETIME,
    Status INT DEFAULT 0, Remark NVARCHAR, Firebase_Status INT DEFAULT 0);
CREATE TABLE AlertTray (TrayId INT PRIMARY KEY, TrayStatus INT DEFAULT 0, Mode INT, Remark NVARCHAR);
CREATE TABLE CampaignDocuments (SrNo INT PRIMARY KEY, Json NVARCHAR, BaseURL NVARCHAR, User_ID NVARCHAR,
    Module_Id INT, Event_Id INT, Status INT DEFAULT 1, Remark NVARCHAR);
CREATE TABLE AttendanceDevice (AttendenceUrl NVARCHAR, UserName NVARCHAR, Password NVARCHAR, DownloadForDaysBack INT, GUID INT);
CREATE TABLE Employees (Emp_Code NVARCHAR, GUID INT, Active BIT);
-- The table type of @AttendenceData: its columns in the order AttendancePushJob sends them.
CREATE TABLE AttendenceData (EnrollId NVARCHAR, PunchTime DATETIME, GUID INT);
CREATE TABLE Attendance (EnrollId NVARCHAR, PunchTime DATETIME, GUID INT, UNIQUE (EnrollId, PunchTime));
CREATE TABLE ProcRuns (Id INTEGER PRIMARY KEY, Name NVARCHAR, Ran_At DATETIME);

INSERT INTO AlertTray (TrayId) VALUES (1);
-- Email: one over SMTP, one to the pickup folder, one scheduled for tomorrow.
INSERT INTO Alerts (Transaction_Id, Alert_Type, TrayId, Email_Id, Display_Name, Alert_To, Alert_CC, Alert_BCC, Subject, Message,
    Server_Name, Server_Port, User_Name, Password, Delivery_Method, Pickup_Directory, Schedule_Date) VALUES
    (1, 1, 1, 'alerts@evdevik.test', 'EvdeVik Alerts', 'ravi@evdevik.test; meena@evdevik.test', 'hr@evdevik.test', 'audit@evdevik.test',
     'Leave approved', '<p>Your leave for 15 Dec is approved.</p>', '127.0.0.1', @SmtpPort, 'alerts', 'secret', 'Network', NULL, NULL),
    (2, 1, 0, 'alerts@evdevik.test', 'EvdeVik Alerts', 'ravi@evdevik.test', NULL, NULL,
     'Payslip ready', '<p>Your November payslip is ready.</p>', NULL, NULL, NULL, NULL, 'SpecifiedPickupDirectory', @Pickup, NULL),
    (3, 1, 0, 'alerts@evdevik.test', 'EvdeVik Alerts', 'meena@evdevik.test', NULL, NULL,
     'Reminder', '<p>Appraisal due.</p>', '127.0.0.1', @SmtpPort, NULL, NULL, 'Network', NULL, datetime('now', 'localtime', '+1 day'));
-- SMS and WhatsApp: one each that the gateway accepts, and one it refuses.
INSERT INTO Alerts (Transaction_Id, Alert_Type, Alert_To, Message, URL, API_KEY, SID, SMSTemplate_Id, Business_AcNo, WATemplate_Id) VALUES
    (4, 2, '9876543210', 'OTP 4711 & valid for 5 min', @Web || '/sms/send', 'sms-key', 'EVDVIK', 'T100', NULL, NULL),
    (5, 2, '9876543211', 'Shift changed', @Web || '/sms/send', 'expired-key', 'EVDVIK', 'T101', NULL, NULL),
    (6, 5, '919812345678', 'Shift starts at 9', @Web || '/whatsapp/send', 'wa-key', NULL, NULL, '919800000001', 12),
    (7, 5, '', 'Shift starts at 10', @Web || '/whatsapp/send', 'wa-key', NULL, NULL, '919800000001', 12);
-- Push: a device that FCM knows, and one it does not.
INSERT INTO Alerts (Transaction_Id, Alert_Type, Subject, Message, URL, API_KEY, FirebaseId, Alert_Log_Id, Ref_Id2, Event, Alert_Date) VALUES
    (8, 4, 'Leave', 'Your leave is approved', @Web || '/push/send', 'push-key', 'device-token-1', 101, 7, 'Leave approved', datetime('now', 'localtime')),
    (9, 4, 'Payslip', 'Your payslip is ready', @Web || '/push/send', 'push-key', 'device-token-gone', 102, 8, 'Payslip', datetime('now', 'localtime'));

INSERT INTO CampaignDocuments (SrNo, Json, BaseURL, User_ID, Module_Id, Event_Id) VALUES
    (1, '{"ReportName":"Payslip","EmpId":7,"Month":"2026-11"}', @Web, 'admin', 3, 21),
    (2, '{"ReportName":"Form16","EmpId":8,"Year":"2026"}', @Web || '/', 'admin', 3, 22),
    (3, '{"EmpId":9}', @Web, 'admin', 3, 23);

INSERT INTO AttendanceDevice VALUES (@Web || '/device/attendance?', 'device01', 'dev&ce#pass+1', -7, 1);
INSERT INTO Employees VALUES ('E001', 1, 1), ('E002', 1, 1), ('E003', 1, 0), ('E101', 2, 1);
