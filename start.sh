#!/usr/bin/env bash
# 在这台机器上用本地模式启动纵途 ERP 桌面程序：编译，照安装程序的样子摆好安装文件夹，再开窗口。
# 安装文件夹（默认 /tmp/zongtu-erp，可用 INSTALL_DIR 换）：SoldeVex.exe、config.json、
# app/launcher.mjs（stubs/ 里的 ERP 替身）、runtime/node.exe（指向这台机器的 node）。
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=${INSTALL_DIR:-/tmp/zongtu-erp}
dotnet build "$here/src/desktop" -o "$dir" -nologo -v q
mkdir -p "$dir/app" "$dir/runtime"
cp "$here/stubs/app/launcher.mjs" "$dir/app/"
ln -sf "$(command -v node)" "$dir/runtime/node.exe"
[ -f "$dir/config.json" ] || echo '{"frontendPort": 3180, "users": {"admin": "admin"}, "companies": {"acme": "http://127.0.0.1:3180"}}' > "$dir/config.json"
cd "$dir"
export PRINONOR_START=${PRINONOR_START:-http://127.0.0.1:3180/start/?app=1}   # 起始站点和更新源也是这个替身
if [ -n "$DISPLAY" ]; then exec mono SoldeVex.exe; fi
exec xvfb-run -a -s "-screen 0 1280x800x24" mono SoldeVex.exe
