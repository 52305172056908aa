@echo off
net start AccesskeyService
