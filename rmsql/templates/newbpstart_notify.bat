@echo off
REM NetBackup runs this when the backup of a virtual copy starts.
rmsql.exe 2.2.4
