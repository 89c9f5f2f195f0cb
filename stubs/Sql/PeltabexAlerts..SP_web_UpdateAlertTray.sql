UPDATE AlertTray SET TrayStatus = @TrayStatus, Mode = @Mode, Remark = @remark WHERE TrayId = @TrayId;
