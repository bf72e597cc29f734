#!/usr/bin/env bash
# 装构建、测试和启动要用的系统包（Mono、Xvfb、chromium、截图工具、中文字体、openssl）；装过的不再装，可重复跑。
set -e
pkgs="mono-complete xvfb xauth chromium imagemagick fonts-wqy-microhei openssl python3"
missing=""
for p in $pkgs; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
command -v dotnet >/dev/null || { echo "需要 dotnet SDK" >&2; exit 1; }
