SELECT AttendenceUrl, UserName, Password, DownloadForDaysBack, GUID FROM AttendanceDevice;
