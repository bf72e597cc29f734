#!/usr/bin/env python3
"""快手客服程序的替身：记下启动时拿到的 --token / --app / --launcher-pid（写到旁边的 kefu-started.json），
一直活着，直到那个启动它的进程退出。"""
import json, os, sys, time

args = sys.argv[1:]
got = {k[2:]: args[i + 1] for i, k in enumerate(args[:-1]) if k in ("--token", "--app", "--launcher-pid")}
got["pid"] = os.getpid()
got["at"] = int(time.time() * 1000)
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "kefu-started.json"), "w") as f:
    json.dump(got, f, ensure_ascii=False)
launcher = int(got.get("launcher-pid") or 0)
while launcher > 0:
    try:
        os.kill(launcher, 0)
    except OSError:
        break
    time.sleep(1)
