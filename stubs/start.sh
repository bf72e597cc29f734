#!/usr/bin/env bash
# 用替身启动程序：需要时先构建，起 SlApi 服务器替身和卖家站替身（已在跑就不再起），
# 在 exe 旁边写 slapi.txt / ozon-host.txt / kefu-exe.txt，做好 Edge 替身的链接，再用 Mono 运行 exe。
# 用法：stubs/start.sh [Program.Main 的参数，如 --extensions、--buysync "店A,店B"、--promotest 店A]
set -e
ROOT=$(cd "$(dirname "$0")/.." && pwd)
OUT="$ROOT/bin/Debug/net48"
STATE=${RENLETOR_STATE:-$HOME/.renletor-stand}
SLAPI_PORT=${SLAPI_PORT:-18793}
OZON_PORT=${OZON_PORT:-18794}
mkdir -p "$STATE"

if [ ! -f "$OUT/renletor.exe" ] || [ -n "$(find "$ROOT/src" "$ROOT/stubs/webview2" "$ROOT/ui" -newer "$OUT/renletor.exe" -type f | head -1)" ]; then
  dotnet build "$ROOT/renletor.csproj" -nologo -v q
fi

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_port() { for i in $(seq 50); do listening "$1" && return 0; sleep 0.2; done; echo "端口 $1 没起来" >&2; return 1; }

# 平台创始人 owner / Owner1234；两个有团队的账号 alice、demo_user（--apitest 用），一个没团队的 bob
if ! listening "$SLAPI_PORT"; then
  nohup python3 "$ROOT/stubs/sl-api/server.py" --port "$SLAPI_PORT" --state "$STATE/sl-api/state.json" \
    --owner owner:Owner1234 --user alice:Passw0rd1:团队A --user 'demo_user:<PASSWORD>:演示团队' --user bob:Passw0rd1 \
    --version "${RENLETOR_LATEST:-1.0.0}" > "$STATE/sl-api.log" 2>&1 &
  wait_port "$SLAPI_PORT"
fi
if ! listening "$OZON_PORT"; then
  [ -f "$STATE/ozon-data.json" ] || cp "$ROOT/stubs/ozon-seller/sample.json" "$STATE/ozon-data.json"
  nohup python3 "$ROOT/stubs/ozon-seller/server.py" --port "$OZON_PORT" --data "$STATE/ozon-data.json" > "$STATE/ozon-seller.log" 2>&1 &
  wait_port "$OZON_PORT"
fi

echo "http://127.0.0.1:$SLAPI_PORT" > "$OUT/slapi.txt"
echo "127.0.0.1:$OZON_PORT" > "$OUT/ozon-host.txt"
[ -f "$OUT/kefu-exe.txt" ] || echo "$ROOT/stubs/kefu/kefu.py" > "$OUT/kefu-exe.txt"
# EdgeCdp 用 File.Exists 查 Windows 路径（工作目录里同名文件即可），Mono 的 Process.Start 却把它换成 /Program Files/...
ln -sf "$ROOT/stubs/edge/msedge" "$OUT/C:\\Program Files\\Microsoft\\Edge\\Application\\msedge.exe"
mkdir -p "/Program Files/Microsoft/Edge/Application" 2>/dev/null && ln -sf "$ROOT/stubs/edge/msedge" "/Program Files/Microsoft/Edge/Application/msedge.exe" || true

if [ -z "$DISPLAY" ]; then
  export DISPLAY=:${RENLETOR_DISPLAY:-99}
  [ -e "/tmp/.X11-unix/X${DISPLAY#:}" ] || { Xvfb "$DISPLAY" -screen 0 1600x1000x24 >/dev/null 2>&1 & sleep 1; }
fi
cd "$OUT"
export MONO_IOMAP=all
exec mono renletor.exe "$@"
