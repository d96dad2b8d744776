@echo off
REM NetBackup runs this when the backup of a virtual copy ends; %5 is the backup exit status.
rmsql.exe postbackup -r %5
