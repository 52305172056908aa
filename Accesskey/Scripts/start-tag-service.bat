@echo off
net start AccesskeyReaderService
