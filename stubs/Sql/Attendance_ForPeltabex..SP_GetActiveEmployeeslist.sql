SELECT Emp_Code FROM Employees WHERE GUID = @GUID AND Active = 1;
