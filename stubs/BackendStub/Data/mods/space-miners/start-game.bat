@echo off
server\server.exe
