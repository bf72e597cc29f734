#!/usr/bin/env python3
"""Stand-in for the program's own server (SlApi): accounts, devices, e-mail codes, teams, messages,
tasks, todos, versioned state and store keys, JSON over HTTP on 127.0.0.1, state kept in one JSON file.
Mail goes to a host this machine cannot reach, so once the owner has saved mail settings with a
password each mail is written as a file into <folder of the state file>/outbox/.

  python3 server.py --port P --state FILE [--owner USER:PASS] [--user USER:PASS[:TEAMNAME]]... [--version X.Y.Z]
"""
import argparse, base64, hashlib, json, os, random, re, secrets, string, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

LOCK = threading.Lock()
MIN, MAX_TRIES, LOCK_MIN, CODE_MIN, TEAM_MAX, DEVICES, ONLINE_MS = 60000, 5, 10, 15, 10, 2, 120000
S = {}          # the whole state, saved after every request
ARGS = None


def now(): return int(time.time() * 1000)


def save():
    tmp = ARGS.state + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f: json.dump(S, f, ensure_ascii=False)
    os.replace(tmp, ARGS.state)


class Err(Exception):
    def __init__(self, code, **extra): self.code, self.extra = code, extra


def nid(prefix):
    S["seq"] = S.get("seq", 0) + 1
    return prefix + str(S["seq"])


def hashpw(pw, salt=None):
    salt = salt or secrets.token_hex(8)
    return salt, hashlib.pbkdf2_hmac("sha256", pw.encode(), salt.encode(), 10000).hex()


def pw_ok(a, pw): return hashpw(pw, a["salt"])[1] == a["hash"]


def weak(pw): return len(pw) < 8 or not re.search(r"[A-Za-z]", pw) or not re.search(r"\d", pw)


def set_pw(a, pw): a["salt"], a["hash"] = hashpw(pw)


def new_account(user, pw, name="", email="", verified=True, owner=False):
    a = {"user": user, "name": name or user, "email": email, "verified": verified, "owner": owner,
         "team": "", "teamRole": "", "kefuTeam": "", "kefuRole": "", "perms": [], "disabled": False,
         "fails": 0, "lockUntil": 0, "devices": [], "deviceLimit": DEVICES, "lastLogin": 0, "seen": 0,
         "token": "", "mustChangePass": False, "created": now()}
    set_pw(a, pw)
    S["accounts"][user] = a
    return a


def by_email(email):
    return next((a for a in S["accounts"].values() if a["email"] and a["email"].lower() == email.lower()), None)


def audit(a, action, target, result="ok", team=""):
    S["audit"].append({"ts": now(), "user": a["user"], "action": action, "target": target, "result": result, "team": team})
    del S["audit"][:-1000]


def notify(user, title, text):
    S["msgs"].append({"id": nid("m"), "to": user, "title": title, "text": text, "read": False, "at": now()})


def online(a):
    return a["token"] in S["tokens"] and now() - a.get("seen", 0) < ONLINE_MS


# ---------- mail ----------
def mail_ready(): return bool(S["mail"].get("pass"))


def send_mail(to, subject, body):
    if not mail_ready(): return False
    box = os.path.join(os.path.dirname(os.path.abspath(ARGS.state)), "outbox")
    os.makedirs(box, exist_ok=True)
    S["mailSeq"] = S.get("mailSeq", 0) + 1
    m = S["mail"]
    text = "To: %s\nFrom: %s <%s>\nSubject: %s\n\n%s\n" % (to, m.get("fromName", ""), m.get("user", ""), subject, body)
    with open(os.path.join(box, "%013d-%06d.txt" % (now(), S["mailSeq"])), "w", encoding="utf-8") as f: f.write(text)
    return True


def send_code(email, kind):
    """Mails a fresh 6-digit code; too_fast within 60 s of the last one; False when mail is not set up."""
    key = kind + ":" + email.lower()
    old = S["codes"].get(key)
    if old and now() - old["sent"] < MIN: raise Err("too_fast")
    code = "%06d" % random.randint(0, 999999)
    what = "注册验证码" if kind == "verify" else "重置密码验证码"
    if not send_mail(email, "renletor " + what, "你的%s是 %s ，%d 分钟内有效。不是你本人操作请忽略。" % (what, code, CODE_MIN)):
        return False
    S["codes"][key] = {"code": code, "sent": now(), "exp": now() + CODE_MIN * MIN, "tries": 0}
    return True


def use_code(email, kind, code):
    key = kind + ":" + (email or "").lower()
    c = S["codes"].get(key)
    if not c: raise Err("no_code")
    if c["tries"] >= MAX_TRIES: raise Err("too_many_tries")
    if now() > c["exp"]: raise Err("code_expired")
    if str(code).strip() != c["code"]:
        c["tries"] += 1
        raise Err("too_many_tries" if c["tries"] >= MAX_TRIES else "bad_code")
    del S["codes"][key]


# ---------- sessions ----------
def team_of(a, app="ozon"):
    return S["teams"].get(a["kefuTeam"] if app == "kefu" else a["team"])


def session(a):
    t = team_of(a)
    return {"user": a["user"], "name": a["name"], "role": "owner" if a["owner"] else (a["teamRole"] or "user"),
            "team": a["team"], "teamName": t["name"] if t else "", "email": a["email"],
            "perms": ["all"] if a["teamRole"] == "admin" or a["owner"] else a["perms"], "mustChangePass": a["mustChangePass"]}


def data(a):
    """Team data (state, todos, tasks, stores, keys); an account without a team has its own."""
    k = a["team"] or "u:" + a["user"]
    return S["data"].setdefault(k, {"state": {}, "version": 0, "todos": [], "todoVer": 0, "tasks": [],
                                    "stores": [], "accounts": [], "rr": 0, "keys": [], "dash": {}})


def issue_token(a, mid, app="ozon"):
    tok = secrets.token_hex(16)
    S["tokens"][tok] = {"user": a["user"], "mid": mid, "app": app, "at": now()}
    return tok


def end_session(a, by_mid=""):
    if a["token"] in S["tokens"]:
        S["ended"][a["token"]] = {"user": a["user"], "mid": S["tokens"].pop(a["token"])["mid"], "by": by_mid, "at": now()}
        del_old = sorted(S["ended"], key=lambda k: S["ended"][k]["at"])[:-500]
        for k in del_old: del S["ended"][k]
    a["token"] = ""


def auth(p):
    t = S["tokens"].get(p.get("token") or "")
    a = S["accounts"].get(t["user"]) if t else None
    if not a: raise Err("bad_token")
    if a["disabled"]: raise Err("disabled")
    a["seen"] = now()
    return a


def need_owner(a):
    if not a["owner"]: raise Err("not_owner")


def need_admin(a, app="ozon"):
    t = team_of(a, app)
    if not t: raise Err("no_team")
    if (a["kefuRole"] if app == "kefu" else a["teamRole"]) != "admin": raise Err("not_admin")
    return t


def member(t, user):
    if user not in t["members"]: raise Err("not_member")
    return S["accounts"][user]


# ---------- accounts ----------
def login(p):
    user, pw, mid = (p.get("user") or "").strip(), p.get("pass") or "", p.get("machineId") or ""
    if not user or re.search(r"\s", user): raise Err("bad_user")
    a = S["accounts"].get(user)
    if not a: raise Err("no_user")
    if a["disabled"]: raise Err("disabled")
    if a["lockUntil"] > now(): raise Err("locked", minutes=-(-(a["lockUntil"] - now()) // MIN))
    if not pw_ok(a, pw):
        a["fails"] += 1
        if a["fails"] >= MAX_TRIES:
            a["fails"], a["lockUntil"] = 0, now() + LOCK_MIN * MIN
            raise Err("locked", minutes=LOCK_MIN)
        raise Err("bad_pass", left=MAX_TRIES - a["fails"])
    a["fails"] = 0
    if a["email"] and not a["verified"]: raise Err("unverified", email=a["email"])
    if mid and mid not in a["devices"]:
        if len(a["devices"]) >= a["deviceLimit"]: raise Err("device_limit", limit=a["deviceLimit"])
        a["devices"].append(mid)
    end_session(a, mid)
    a["token"], a["lastLogin"], a["seen"] = issue_token(a, mid), now(), now()
    return dict(session(a), token=a["token"], version=data(a)["version"])


def check(p):
    tok, mid = p.get("token") or "", p.get("machineId") or ""
    e = S["ended"].get(tok)
    if e and mid and e["by"] and e["by"] != mid: raise Err("kicked")
    a = auth(p)
    return dict(session(a), version=data(a)["version"])


def me(p):
    a = auth(p)
    pend = [{"id": r["id"], "kind": r["kind"], "app": r["app"], "teamName": r["teamName"]}
            for r in S["requests"] if r["user"] == a["user"] and r["status"] == "pending"]
    teams = [{"name": t["name"], "app": t["app"]} for t in (team_of(a), team_of(a, "kefu")) if t]
    return dict(session(a), pending=pend, teams=teams)


def signup(p):
    user, pw, name, email = (p.get("user") or "").strip(), p.get("pass") or "", (p.get("name") or "").strip(), (p.get("email") or "").strip()
    if weak(pw): raise Err("weak_pass")
    if "email" in p and not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", email): raise Err("bad_email")
    if user and (user in S["accounts"] or re.search(r"\s", user)): raise Err("user_taken")
    if name and any(x["name"] == name for x in S["accounts"].values()): raise Err("name_taken")
    if email and by_email(email): raise Err("email_taken")
    if not user:
        S["userSeq"] = S.get("userSeq", 100000) + 1
        user = "u%d" % S["userSeq"]
    a = new_account(user, pw, name, email, verified=not email)
    r = {"user": user}
    if email and not send_code(email, "verify"): r["mailError"] = "服务器还没配置发信邮箱"
    return r


def verify(p):
    a = by_email(p.get("email") or "")
    use_code(p.get("email"), "verify", p.get("code") or "")
    if a: a["verified"] = True
    return {"user": a["user"] if a else ""}


def verify_resend(p):
    a = by_email(p.get("email") or "")
    if not a: raise Err("no_user")
    if a["verified"]: raise Err("already_verified")
    if not send_code(a["email"], "verify"): raise Err("mail_not_configured")
    return {}


def reset_request(p):
    a = by_email(p.get("email") or "")
    if not a: raise Err("no_user")
    if not send_code(a["email"], "reset"): raise Err("mail_not_configured")
    return {}


def new_pass(a, pw):
    set_pw(a, pw)
    a["fails"], a["lockUntil"], a["mustChangePass"] = 0, 0, False


def reset_confirm(p):
    a = by_email(p.get("email") or "")
    if not a: raise Err("no_user")
    if weak(p.get("pass") or ""): raise Err("weak_pass")
    use_code(a["email"], "reset", p.get("code") or "")
    new_pass(a, p["pass"])
    a["verified"] = True
    return {}


def passwd(p):
    a = auth(p)
    pw = p.get("pass") or ""
    if weak(pw): raise Err("weak_pass")
    if "old" in p:
        if not pw_ok(a, p["old"] or ""): raise Err("bad_old")
    elif "code" in p: use_code(a["email"], "reset", p["code"] or "")
    elif not a["mustChangePass"]: raise Err("need_old")
    new_pass(a, pw)
    return {}


def rename(p):
    a, name = auth(p), (p.get("name") or "").strip()
    if not name: raise Err("no_name")
    if any(x["name"] == name and x is not a for x in S["accounts"].values()): raise Err("name_taken")
    a["name"] = name
    return {"name": name}


def avatar_dir(): return os.path.join(os.path.dirname(os.path.abspath(ARGS.state)), "avatars")


def avatar_file(user): return os.path.join(avatar_dir(), hashlib.sha1(user.encode()).hexdigest())


def avatar_up(p):
    a = auth(p)
    m = re.fullmatch(r"data:(image/[a-z+]+);base64,(.+)", (p.get("dataUrl") or "").strip(), re.S)
    if not m: raise Err("bad_image")
    raw = base64.b64decode(m.group(2))
    os.makedirs(avatar_dir(), exist_ok=True)
    with open(avatar_file(a["user"]), "wb") as f: f.write(m.group(1).encode() + b"\n" + raw)
    return {}


# ---------- messages ----------
def ann_view(x): return {k: x[k] for k in ("id", "title", "body", "to", "at", "readBy")}


def ann_list(p):
    a = auth(p)
    return {"anns": [ann_view(x) for x in reversed(S["anns"]) if x["to"] in ("all", a["user"])]}


def ann_read(p):
    a = auth(p)
    for x in S["anns"]:
        if x["id"] == p.get("id") and a["user"] not in x["readBy"]: x["readBy"].append(a["user"])
    return {}


def msg_list(p):
    a = auth(p)
    return {"msgs": [{k: m[k] for k in ("id", "title", "text", "read", "at")} for m in reversed(S["msgs"]) if m["to"] == a["user"]]}


def msg_read(p):
    a = auth(p)
    for m in S["msgs"]:
        if m["to"] == a["user"] and (not p.get("id") or m["id"] == p["id"]): m["read"] = True
    return {}


# ---------- teams ----------
def request_team(a, app, name):
    if not name: raise Err("no_team_name")
    if team_of(a, app): raise Err("already_in_team")
    if any(r["user"] == a["user"] and r["app"] == app and r["kind"] == "create" and r["status"] == "pending" for r in S["requests"]):
        raise Err("already_pending")
    if any(t["name"] == name and t["app"] == app for t in S["teams"].values()): raise Err("name_taken")
    r = {"id": nid("r"), "kind": "create", "app": app, "user": a["user"], "teamName": name, "team": "", "status": "pending", "createdAt": now()}
    S["requests"].append(r)
    return {"id": r["id"]}


def open_team(app, name, admin):
    t = {"id": nid("t"), "app": app, "name": name, "owner": admin["user"], "members": [], "max": TEAM_MAX, "created": now()}
    S["teams"][t["id"]] = t
    put_in(t, admin, "admin")
    return t


def put_in(t, a, role):
    t["members"].append(a["user"])
    if t["app"] == "kefu": a["kefuTeam"], a["kefuRole"] = t["id"], role
    else: a["team"], a["teamRole"], a["perms"] = t["id"], role, []


def take_out(t, a):
    if a["user"] in t["members"]: t["members"].remove(a["user"])
    if t["app"] == "kefu": a["kefuTeam"], a["kefuRole"] = "", ""
    else: a["team"], a["teamRole"], a["perms"] = "", "", []


def close_team(t):
    for u in list(t["members"]): take_out(t, S["accounts"][u])
    del S["teams"][t["id"]]
    S["data"].pop(t["id"], None)
    for c in S["invites"].values():
        if c["team"] == t["id"]: c["used"] = True


def invite(a, app):
    t = need_admin(a, app)
    code = "".join(secrets.choice(string.ascii_uppercase + string.digits) for _ in range(8))
    S["invites"][code] = {"team": t["id"], "app": app, "by": a["user"], "exp": now() + 24 * 60 * MIN, "used": False}
    audit(a, "邀请码", code, team=t["id"])
    return {"code": code}


def take_code(a, app, code):
    """Checks an invite code for app and uses it up; returns its team."""
    if team_of(a, app): raise Err("already_in_team")
    c = S["invites"].get((code or "").strip().upper())
    if not c: raise Err("bad_code")
    if c["app"] != app: raise Err("wrong_app")
    if c["used"]: raise Err("code_used")
    if now() > c["exp"]: raise Err("code_expired")
    t = S["teams"].get(c["team"])
    if not t: raise Err("bad_code")
    if len(t["members"]) >= t["max"]: raise Err("team_full")
    if app == "ozon" and any(r["user"] == a["user"] and r["kind"] == "join" and r["status"] == "pending" for r in S["requests"]):
        raise Err("already_pending")
    c["used"] = True
    return t


def team_create(p): return request_team(auth(p), "ozon", (p.get("teamName") or "").strip())


def team_join(p):
    a = auth(p)
    t = take_code(a, "ozon", p.get("code"))
    r = {"id": nid("r"), "kind": "join", "app": "ozon", "user": a["user"], "teamName": t["name"], "team": t["id"], "status": "pending", "createdAt": now()}
    S["requests"].append(r)
    return {"id": r["id"]}


def team_requests(p):
    t = need_admin(auth(p))
    return {"requests": [{"id": r["id"], "user": r["user"], "name": S["accounts"][r["user"]]["name"], "createdAt": r["createdAt"]}
                         for r in S["requests"] if r["team"] == t["id"] and r["kind"] == "join" and r["status"] == "pending"]}


def decided(r, ok):
    r["status"] = "approved" if ok else "refused"
    what = "开通团队" if r["kind"] == "create" else "加入团队"
    notify(r["user"], what + ("申请已通过" if ok else "申请被拒绝"),
           "「%s」%s" % (r["teamName"], "已开通，你是团队管理员。" if ok and r["kind"] == "create" else "，申请已通过。" if ok else "，申请没有通过。"))


def request_decide(p):
    a = auth(p)
    t = need_admin(a)
    r = next((r for r in S["requests"] if r["id"] == p.get("id") and r["team"] == t["id"] and r["status"] == "pending"), None)
    if not r: raise Err("no_request")
    u = S["accounts"][r["user"]]
    if p.get("approve"):
        if u["team"]: raise Err("already_in_team")
        if len(t["members"]) >= t["max"]: raise Err("team_full")
        put_in(t, u, "member")
    decided(r, bool(p.get("approve")))
    audit(a, "同意加入" if p.get("approve") else "拒绝加入", u["user"], team=t["id"])
    return {}


def team_dissolve(p):
    a = auth(p)
    if a["teamRole"] != "admin": raise Err("only_owner")
    t = team_of(a)
    audit(a, "解散团队", t["name"], team=t["id"])
    close_team(t)
    return {}


def team_leave(p):
    a = auth(p)
    t = team_of(a)
    if not t: raise Err("no_team")
    if a["teamRole"] == "admin": raise Err("owner_cannot_leave")
    take_out(t, a)
    audit(a, "退出团队", t["name"], team=t["id"])
    return {}


def members_of(t):
    return [{"user": u, "name": S["accounts"][u]["name"], "role": S["accounts"][u]["kefuRole" if t["app"] == "kefu" else "teamRole"],
             "online": "online" if online(S["accounts"][u]) else "offline"} for u in t["members"]]


def team_members(p):
    t = team_of(auth(p))
    if not t: raise Err("no_team")
    return {"members": members_of(t)}


def team_pulse(p):
    r = team_members(p)
    return dict(r, online=sum(m["online"] == "online" for m in r["members"]))


def member_op(action):
    def f(p):
        a = auth(p)
        t = need_admin(a)
        u = member(t, p.get("user"))
        r = {}
        if action == "perms": u["perms"] = [str(x) for x in p.get("perms") or []]
        elif action == "disable":
            u["disabled"] = bool(p.get("disabled"))
            if u["disabled"]: end_session(u)
        elif action == "role":
            if p.get("role") not in ("admin", "member"): raise Err("bad_role")
            u["teamRole"] = p["role"]
        elif action == "reset":
            r["pass"] = "".join(secrets.choice(string.ascii_lowercase) for _ in range(6)) + "%02d" % random.randint(10, 99)
            set_pw(u, r["pass"])
            u["mustChangePass"], u["devices"], u["fails"], u["lockUntil"] = True, [], 0, 0
        elif action == "transfer":
            u["teamRole"], a["teamRole"], t["owner"] = "admin", "member", u["user"]
        audit(a, {"perms": "改权限", "disable": "停用/启用", "role": "改角色", "reset": "重置密码", "transfer": "转让团队"}[action], u["user"], team=t["id"])
        return r
    return f


def team_audit(p):
    t = need_admin(auth(p))
    return {"audit": [x for x in reversed(S["audit"]) if x["team"] == t["id"]]}


# ---------- kefu (companion app) teams ----------
def kefu_team(p):
    a = auth(p)
    t = team_of(a, "kefu")
    if not t: return {"team": "", "name": "", "role": "", "members": 0, "online": 0}
    ms = members_of(t)
    return {"team": t["id"], "name": t["name"], "role": a["kefuRole"], "members": len(ms), "online": sum(m["online"] == "online" for m in ms)}


def kefu_request(p): return request_team(auth(p), "kefu", (p.get("teamName") or p.get("name") or "").strip())


def kefu_join(p):
    a = auth(p)
    t = take_code(a, "kefu", p.get("code"))
    put_in(t, a, "member")
    audit(a, "加入快手团队", t["name"], team=t["id"])
    return {"team": t["id"], "name": t["name"]}


def kefu_leave(p):
    a = auth(p)
    t = team_of(a, "kefu")
    if not t: raise Err("no_team")
    if a["kefuRole"] == "admin":
        if len(t["members"]) > 1: raise Err("owner_must_dissolve")
        close_team(t)
    else: take_out(t, a)
    return {}


def kefu_online(p):
    r = kefu_team(p)
    if not r["team"]: raise Err("no_team")
    return r


def token_app(p):
    a = auth(p)
    app = p.get("app") or ""
    if app != "kefu": raise Err("bad_app")
    return {"token": issue_token(a, S["tokens"][p["token"]]["mid"], app)}


# ---------- platform owner ----------
def admin_teams(p):
    need_owner(auth(p))
    return {"pending": [{"id": r["id"], "app": r["app"], "name": S["accounts"][r["user"]]["name"], "user": r["user"], "teamName": r["teamName"], "createdAt": r["createdAt"]}
                        for r in S["requests"] if r["kind"] == "create" and r["status"] == "pending"],
            "teams": [{"id": t["id"], "app": t["app"], "name": t["name"], "owner": t["owner"], "members": len(t["members"]), "max": t["max"], "created": t["created"]} for t in S["teams"].values()]}


def admin_decide(p):
    a = auth(p)
    need_owner(a)
    r = next((r for r in S["requests"] if r["id"] == p.get("id") and r["kind"] == "create" and r["status"] == "pending"), None)
    if not r: raise Err("no_request")
    u = S["accounts"][r["user"]]
    ok = bool(p.get("approve"))
    if ok:
        if team_of(u, r["app"]): raise Err("already_in_team")
        r["team"] = open_team(r["app"], r["teamName"], u)["id"]
    decided(r, ok)
    audit(a, "开通团队" if ok else "拒绝开通", r["teamName"] + "（" + u["user"] + "）")
    return {"team": r["team"]}


def admin_users(p):
    need_owner(auth(p))
    return {"users": [dict(session(u), disabled=u["disabled"], devices=len(u["devices"]), deviceLimit=u["deviceLimit"], lastLogin=u["lastLogin"])
                      for u in S["accounts"].values()]}


def admin_disable(p):
    a = auth(p)
    need_owner(a)
    u = S["accounts"].get(p.get("user") or "")
    if not u: raise Err("no_user")
    if u["owner"]: raise Err("not_allowed")
    u["disabled"] = bool(p.get("disabled"))
    if u["disabled"]: end_session(u)
    audit(a, "停用账号" if u["disabled"] else "启用账号", u["user"])
    return {}


def admin_audit(p):
    need_owner(auth(p))
    return {"audit": list(reversed(S["audit"]))}


def admin_stats(p):
    need_owner(auth(p))
    return {"teams": len(S["teams"]), "users": len(S["accounts"]), "online": sum(online(u) for u in S["accounts"].values()),
            "pendingTeams": sum(r["kind"] == "create" and r["status"] == "pending" for r in S["requests"]), "anns": len(S["anns"])}


def admin_ann_list(p):
    need_owner(auth(p))
    return {"anns": [ann_view(x) for x in reversed(S["anns"])]}


def admin_ann_save(p):
    a = auth(p)
    need_owner(a)
    title = (p.get("title") or "").strip()
    if not title: raise Err("no_title")
    x = next((x for x in S["anns"] if p.get("id") and x["id"] == p["id"]), None)
    if not x:
        x = {"id": nid("a"), "at": now(), "readBy": []}
        S["anns"].append(x)
    x.update(title=title, body=p.get("body") or "", to=p.get("to") or "all")
    audit(a, "发公告", title)
    return {"id": x["id"]}


def admin_ann_delete(p):
    a = auth(p)
    need_owner(a)
    S["anns"] = [x for x in S["anns"] if x["id"] != p.get("id")]
    audit(a, "删公告", p.get("id") or "")
    return {}


def mail_view():
    m = S["mail"]
    return {"host": m.get("host", ""), "port": m.get("port", ""), "user": m.get("user", ""), "fromName": m.get("fromName", ""), "ready": mail_ready()}


def mail_get(p):
    need_owner(auth(p))
    return mail_view()


def mail_save(p):
    a = auth(p)
    need_owner(a)
    port = str(p.get("port") or "").strip()
    if port and not port.isdigit(): raise Err("bad_port")
    S["mail"].update({k: str(p.get(k) or "").strip() for k in ("host", "user", "fromName")}, port=port)
    if p.get("pass"): S["mail"]["pass"] = p["pass"]
    audit(a, "邮件设置", S["mail"]["host"])
    return mail_view()


def mail_test(p):
    need_owner(auth(p))
    to = (p.get("to") or "").strip()
    if not to: raise Err("no_to", message="没有收件人")
    if not send_mail(to, "renletor 测试邮件", "发信设置可用。"): raise Err("mail_not_configured", message="还没配授权码")
    return {}


# ---------- team data ----------
def state_get(p):
    d = data(auth(p))
    return {"version": d["version"], "state": d["state"]}


def merge(dst, patch):
    for k, v in patch.items():
        if isinstance(v, dict) and isinstance(dst.get(k), dict): merge(dst[k], v)
        elif v is None: dst.pop(k, None)
        else: dst[k] = v


def state_push(p):
    d = data(auth(p))
    patch = p.get("patch")
    if not isinstance(patch, dict): raise Err("bad_patch")
    merge(d["state"], patch)
    d["version"] += 1
    return {"version": d["version"]}


def version_get(p): return {"version": data(auth(p))["version"]}


def todo_list(p):
    d = data(auth(p))
    return {"list": d["todos"], "version": d["todoVer"]}


def todo_save(p):
    d = data(auth(p))
    if not isinstance(p.get("list"), list): raise Err("bad_list")
    d["todos"] = p["list"]
    d["todoVer"] += 1
    return {"version": d["todoVer"]}


def todo_watch(p): return {"version": data(auth(p))["todoVer"]}


def task_list(p): return {"tasks": data(auth(p))["tasks"]}


def task_save(p):
    a = auth(p)
    d = data(a)
    t = next((t for t in d["tasks"] if p.get("id") and t["id"] == p["id"]), None)
    if not t:
        t = {"id": nid("k"), "by": a["user"], "created": now(), "last": None}
        d["tasks"].append(t)
    t.update({k: p.get(k) for k in ("name", "time", "action", "store", "sku", "user", "auto", "once")})
    return {"id": t["id"]}


def task_delete(p):
    d = data(auth(p))
    d["tasks"] = [t for t in d["tasks"] if t["id"] != p.get("id")]
    return {}


def task_result(p):
    d = data(auth(p))
    t = next((t for t in d["tasks"] if t["id"] == p.get("id")), None)
    if not t: raise Err("no_task")
    t["last"] = {"ok": bool(p.get("ok")), "msg": p.get("msg") or "", "device": p.get("device") or "", "at": now()}
    if t.get("once") and t["last"]["ok"]: d["tasks"].remove(t)
    return {}


def stores_save(p):
    d = data(auth(p))
    d["stores"], d["accounts"] = p.get("stores") or [], p.get("accounts") or []
    return {"stores": len(d["stores"]), "accounts": len(d["accounts"])}


def stores_get(p):
    d = data(auth(p))
    return {"stores": d["stores"], "accounts": d["accounts"]}


def account_next(p):
    d = data(auth(p))
    if not d["accounts"]: raise Err("no_account")
    acc = d["accounts"][d["rr"] % len(d["accounts"])]
    d["rr"] = (d["rr"] + 1) % len(d["accounts"])
    return {"account": acc}


def keys_push(p):
    d = data(auth(p))
    try: keys = json.loads(p.get("storesJson") or "")
    except ValueError: raise Err("bad_json")
    d["keys"] = [{"name": k.get("name", ""), "clientId": str(k["clientId"]), "apiKey": str(k["apiKey"])}
                 for k in keys if isinstance(k, dict) and k.get("clientId") and k.get("apiKey")]
    return {"count": len(d["keys"])}


def dash_refresh(p):
    d = data(auth(p))
    d["dash"] = {"stores": [{"name": k["name"], "clientId": k["clientId"]} for k in d["keys"]], "at": now()}
    return {"stores": len(d["keys"]), "at": d["dash"]["at"]}


def diag(p):
    t = S["tokens"].get(p.get("token") or "")
    S["diag"].append({"at": now(), "user": t["user"] if t else "", "msg": p.get("msg") or "", "ver": p.get("ver") or "", "device": p.get("device") or ""})
    del S["diag"][:-500]
    return {}


ROUTES = {
    "/login": login, "/check": check, "/me": me, "/signup": signup, "/verify": verify, "/verify/resend": verify_resend,
    "/reset/request": reset_request, "/reset/confirm": reset_confirm, "/passwd": passwd, "/user/rename": rename,
    "/user/avatar": avatar_up, "/ann/list": ann_list, "/ann/read": ann_read, "/msg/list": msg_list, "/msg/read": msg_read,
    "/team/create": team_create, "/team/join": team_join, "/team/dissolve": team_dissolve, "/team/leave": team_leave,
    "/team/members": team_members, "/team/pulse": team_pulse, "/team/member/perms": member_op("perms"),
    "/team/member/disable": member_op("disable"), "/team/member/role": member_op("role"), "/team/member/reset": member_op("reset"),
    "/team/transfer": member_op("transfer"), "/team/invite": lambda p: invite(auth(p), "ozon"), "/team/requests": team_requests,
    "/team/request/decide": request_decide, "/team/audit": team_audit,
    "/kefu/team": kefu_team, "/kefu/team/create": kefu_request, "/kefu/team/request": kefu_request, "/kefu/team/join": kefu_join,
    "/kefu/team/invite": lambda p: invite(auth(p), "kefu"), "/kefu/team/leave": kefu_leave, "/kefu/online": kefu_online, "/token/app": token_app,
    "/admin/teams": admin_teams, "/admin/team/decide": admin_decide, "/admin/users": admin_users, "/admin/user/disable": admin_disable,
    "/admin/audit": admin_audit, "/admin/stats": admin_stats, "/admin/ann/list": admin_ann_list, "/admin/ann/save": admin_ann_save,
    "/admin/ann/delete": admin_ann_delete, "/admin/mail/get": mail_get, "/admin/mail/save": mail_save, "/admin/mail/test": mail_test,
    "/version/current": lambda p: {"latest": ARGS.version}, "/diag": diag, "/api/keys/push": keys_push, "/api/dash/refresh": dash_refresh,
    "/task/list": task_list, "/task/save": task_save, "/task/delete": task_delete, "/task/result": task_result,
    "/todo/list": todo_list, "/todo/watch": todo_watch, "/todo/save": todo_save, "/account/next": account_next,
    "/team/stores/save": stores_save, "/team/stores/get": stores_get, "/state": state_push,
}
GETS = {"/state": state_get, "/version": version_get}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # keep-alive: the client's HttpClient reuses its connections

    def reply(self, code, body, ctype="application/json; charset=utf-8"):
        if isinstance(body, dict): body = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def run(self, fn, p):
        with LOCK:
            try: r = dict(fn(p), ok=True)
            except Err as e: r = dict(e.extra, ok=False, error=e.code)
            save()
        self.reply(200, r)

    def do_GET(self):
        u = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        if u.path == "/avatar":
            f = avatar_file(q.get("u", ""))
            if not os.path.exists(f): return self.reply(404, b"", "text/plain")
            with open(f, "rb") as fh: mime, raw = fh.read().split(b"\n", 1)
            return self.reply(200, raw, mime.decode())
        if u.path not in GETS: return self.reply(404, {"ok": False, "error": "not_found"})
        self.run(GETS[u.path], q)

    def do_POST(self):
        path = urlparse(self.path).path
        try: p = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError: return self.reply(400, {"ok": False, "error": "bad_json"})
        if path not in ROUTES: return self.reply(404, {"ok": False, "error": "not_found"})
        self.run(ROUTES[path], p if isinstance(p, dict) else {})

    def log_message(self, fmt, *a): pass


def main():
    global ARGS, S
    ap = argparse.ArgumentParser(description="SlApi stand-in")
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--state", required=True)
    ap.add_argument("--owner")
    ap.add_argument("--user", action="append", default=[])
    ap.add_argument("--version", default="1.0.0")
    ARGS = ap.parse_args()
    os.makedirs(os.path.dirname(os.path.abspath(ARGS.state)), exist_ok=True)
    if os.path.exists(ARGS.state):
        with open(ARGS.state, encoding="utf-8") as f: S = json.load(f)
    for k in ("accounts", "tokens", "ended", "teams", "invites", "codes", "data", "mail"): S.setdefault(k, {})
    for k in ("requests", "anns", "msgs", "audit", "diag"): S.setdefault(k, [])
    if ARGS.owner:
        u, pw = ARGS.owner.split(":", 1)
        if u not in S["accounts"]: new_account(u, pw, owner=True)
    for spec in ARGS.user:
        u, pw, team = (spec.split(":", 2) + [""])[:3]
        if u in S["accounts"]: continue
        a = new_account(u, pw)
        if team:
            t = next((t for t in S["teams"].values() if t["app"] == "ozon" and t["name"] == team), None)
            if t: put_in(t, a, "admin")
            else: open_team("ozon", team, a)
    save()
    srv = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    print("sl-api listening on 127.0.0.1:%d" % ARGS.port, flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
