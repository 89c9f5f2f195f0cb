-- Pending alerts in four tables: email, SMS, WhatsApp, push. A push row stays pending until both the
-- gateway send (Status) and the app push (Firebase_Status) are done.
SELECT * FROM Alerts WHERE Alert_Type = 1 AND Status = 0;
SELECT * FROM Alerts WHERE Alert_Type = 2 AND Status = 0;
SELECT * FROM Alerts WHERE Alert_Type = 5 AND Status = 0;
SELECT * FROM Alerts WHERE Alert_Type = 4 AND (Status = 0 OR Firebase_Status = 0);
