#!/usr/bin/env bash
# 在本机启动辰星网络助手：构建，启动 stubs/ 中的服务端替身、放好 mihomo 替身，并用环境设置把程序指向它们。
# 没有屏幕时在 xvfb-run 下运行。参数原样传给程序（例如 --background）。
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -v q -nologo
port="${SYLEVIA_STUB_PORT:-5080}"
export DRARETIX_DATA_DIR="${DRARETIX_DATA_DIR:-$HOME/.local/share/SyleVia}"
export DRARETIX_API_BASE_URL="http://127.0.0.1:$port/api/v1"
export DRARETIX_PROBE_URL="http://127.0.0.1:$port/generate_204"
export FONTCONFIG_FILE="$PWD/fonts.conf"
# 把 mihomo 替身放到 MihomoService 查找内核的位置（数据目录下的 core/）。
mkdir -p "$DRARETIX_DATA_DIR/core"
cp stubs/Mihomo/bin/Debug/net10.0/* "$DRARETIX_DATA_DIR/core/"

dotnet stubs/ApiServer/bin/Debug/net10.0/ApiServer.dll --urls "http://127.0.0.1:$port" &
api=$!
trap 'kill $api 2>/dev/null' EXIT
until curl -fs -o /dev/null "$DRARETIX_PROBE_URL"; do sleep 0.2; done

program=src/SyleVia/bin/Debug/net48/SyleVia.exe
if [ -n "${DISPLAY:-}" ]; then mono "$program" "$@"; else xvfb-run -a mono "$program" "$@"; fi
