@echo off
rem Removes the Chrome connection that the installer made: the native-messaging host key in
rem both registry views and the manifest the installer wrote beside the programs.
reg delete "HKCU\Software\Google\Chrome\NativeMessagingHosts\com.baskidiz.bridge" /f /reg:32 >nul 2>&1
reg delete "HKCU\Software\Google\Chrome\NativeMessagingHosts\com.baskidiz.bridge" /f /reg:64 >nul 2>&1
if exist "%~dp0windows\com.baskidiz.bridge.json" del /f /q "%~dp0windows\com.baskidiz.bridge.json"
echo Chrome baglantisi kaldirildi.
pause
