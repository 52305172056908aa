@echo off
net stop AccesskeyReaderService
