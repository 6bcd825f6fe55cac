@echo off
rem Stand-in for the bundle's service launcher: starts Agent接口服务.py with the bundled pythonw.
chcp 65001 >nul 2>&1
start "" "%~dp0python\pythonw.exe" "%~dp0Agent接口服务.py" 8765
echo MCP 接口服务已启动：http://127.0.0.1:8765/api/health
