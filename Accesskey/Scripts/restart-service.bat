@echo off
net stop AccesskeyService
net start AccesskeyService
