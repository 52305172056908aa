@echo off
net stop AccesskeyService
