# 卸载 AI 工具箱：安装程序把本脚本放在 CorelDRAW 的 Programs64\BeldeRix.Runtime 中。
# 它删除同一安装的 Programs64\Addons\BeldeRix 插件目录，再删除自己所在的运行目录。
# 请先关闭 CorelDRAW 和 AI 工具箱。
$ErrorActionPreference = 'Stop'
$runtime = $PSScriptRoot
$programs = Split-Path -Parent $runtime
$addon = Join-Path (Join-Path $programs 'Addons') 'BeldeRix'
if (Test-Path -LiteralPath $addon) { Remove-Item -LiteralPath $addon -Recurse -Force }
Set-Location -LiteralPath $programs
Remove-Item -LiteralPath $runtime -Recurse -Force
Write-Host "已卸载 AI 工具箱：$addon 和 $runtime"
