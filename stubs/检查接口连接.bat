@echo off
rem Stand-in for the bundle's connection check: asks the service for its health answer.
chcp 65001 >nul 2>&1
curl -s http://127.0.0.1:8765/api/health || echo 未连接，请先双击「启动MCP接口服务.bat」
pause
