#!/usr/bin/env bash
# Starts the stand-ins of stubs/ (SQL Server, the web APIs, Google's token endpoint and FCM v1 behind
# an HTTPS proxy), Debian's aiosmtpd as the SMTP server, and the service on them, with every job
# switched on at short intervals and the auto-alert cron every minute. Ctrl+C stops everything.
set -euo pipefail
cd "$(dirname "$0")/.."
run="$PWD/stubs/run"

if ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then
    apt-get update -qq && apt-get install -y -qq python3-aiosmtpd
fi
dotnet build EvdeVik.slnx -nologo -v q -clp:"ErrorsOnly;NoSummary"

pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait' EXIT
dotnet stubs/bin/Debug/net10.0/Stubs.dll --SqlPort 14330 --WebPort 5080 --ProxyPort 5443 --SmtpPort 2525 --DataDir "$run" &
pids+=($!)
until (: > /dev/tcp/127.0.0.1/5080) 2>/dev/null; do
    kill -0 "${pids[0]}" || exit 1
    sleep 1
done
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$run/mail" &
pids+=($!)
cp "$run/FirebaseCredentialsHrproSheduler.json" src/bin/Debug/net10.0/

export ConnectionStrings__PeltabexHRAlerts="Server=127.0.0.1,14330;User ID=evdevik;Password=stub;Encrypt=False"
for job in HRSalaryCalculationJob HRLeaveJob EvdeVikJob AttendancePushJob FirebaseTriggerJob BulkDocumentTriggerJob AutoAlertAndTriggerJob; do
    export "Jobs__$job=true"
done
export QuartzScheduler__SalaryJobIntervalInSeconds=30 QuartzScheduler__LeaveJobIntervalInSeconds=30
export QuartzScheduler__EvdeVikJobIntervalInSeconds=20 QuartzScheduler__AttendanceIntervalInSeconds=30
export QuartzScheduler__FirebaseTriggerJobJobIntervalInSeconds=20 QuartzScheduler__BulkDocumentTriggerJobJobIntervalInSeconds=20
export QuartzScheduler__AutoAlertAndTriggerMorningCron="0 * * * * ?"
export HTTPS_PROXY=http://127.0.0.1:5443 SSL_CERT_FILE="$run/fcm-cert.pem"
dotnet run --no-build --project src
