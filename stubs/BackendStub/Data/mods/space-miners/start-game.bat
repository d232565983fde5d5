@echo off
bin\server.exe
