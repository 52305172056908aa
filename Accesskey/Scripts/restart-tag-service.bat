@echo off
net stop AccesskeyReaderService
net start AccesskeyReaderService
