@echo off
rem Firmware installer served by the CTSwUpd stand-in: the device is a stand-in too, so nothing is flashed.
echo Firmware 1.1.0 for MLTZ-FW-01: the stand-in device has nothing to flash.
pause
