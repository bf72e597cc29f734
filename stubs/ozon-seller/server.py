#!/usr/bin/env python3
"""Stand-in for the Ozon seller site (the seller back office the program opens in each store's browser profile).

https on 127.0.0.1 with a self-signed certificate made at start (openssl). Usage:
  python3 server.py --port P --data FILE
FILE (JSON, written by the tester) holds the stores:
  {"店A": {"password": "pw", "postings": [{"posting", "product", "qty", "image", "deadline", "status", "hint"?}],
          "promos": [{"id", "product", "price", "max" (absent: the page shows no ceiling), "in"?, "promo"?}]}}
status is awaiting_packaging, awaiting_deliver, delivering, delivered or cancelled.
Pages: /signin (form; sets the cookie naming the store), /app/postings/fbs (status tabs + postings table),
/app/highlights (promotion rows; submitting records the ticked rows and prices into FILE, shown on reload).
Every page but /signin shows the sign-in form while the browser carries no store cookie.
"""
import argparse, html, json, os, ssl, subprocess, tempfile, threading
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlparse, parse_qs, quote, unquote

TABS = [("awaiting_registration", "等待登记"), ("awaiting_packaging", "等待备货"), ("awaiting_deliver", "等待发运"),
        ("delivering", "运输中"), ("delivered", "已送达"), ("cancelled", "已取消")]
CSS = ("body{font:14px sans-serif;margin:24px;color:#222}table{border-collapse:collapse;margin-top:12px}"
       "td,th{border-bottom:1px solid #ddd;padding:6px 10px;text-align:left}img{width:40px;height:40px;vertical-align:middle}"
       "button[data-postings-onboarding-id]{margin-right:6px;padding:6px 12px;border:1px solid #ccc;background:#fff}"
       "button[data-active=true]{background:#005bff;color:#fff}.tc3134-a{margin-left:6px;font-size:12px}.msg{color:#080}.err{color:#c00}")
E = lambda s: html.escape(str(s), quote=True)
lock = threading.Lock()


def load():
    with open(ARGS.data, encoding="utf-8") as f:
        return json.load(f)


class H(BaseHTTPRequestHandler):
    def send(self, body, code=200, headers=()):
        b = body.encode("utf-8")
        self.send_response(code)
        for k, v in headers:
            self.send_header(k, v)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def page(self, title, body, code=200, headers=()):
        self.send("<!doctype html><html><head><meta charset=utf-8><title>%s</title><style>%s</style></head><body>%s</body></html>"
                  % (E(title), CSS, body), code, headers)

    def store(self, data):
        for part in (self.headers.get("Cookie") or "").split(";"):
            k, _, v = part.strip().partition("=")
            if k == "sc_store" and unquote(v) in data:
                return unquote(v)
        return None

    def signin(self, nxt, err=""):
        self.page("登录 · 卖家中心", "<h2>登录卖家中心</h2>%s<form method=post action=/signin id=signin>"
                  "<input type=hidden name=next value='%s'><p>店铺 <input name=store></p><p>密码 <input name=password type=password></p>"
                  "<p><button type=submit>登录</button></p></form>" % ("<p class=err>%s</p>" % E(err) if err else "", E(nxt)))

    def form(self):
        n = int(self.headers.get("Content-Length") or 0)
        return parse_qs(self.rfile.read(n).decode("utf-8"), keep_blank_values=True)

    def do_GET(self):
        u = urlparse(self.path)
        data = load()
        st = self.store(data)
        if u.path == "/signin" or st is None:
            return self.signin(parse_qs(u.query).get("next", [u.path if u.path != "/signin" else "/app/postings/fbs"])[0])
        if u.path == "/app/postings/fbs":
            return self.postings(st, data[st].get("postings", []))
        if u.path == "/app/highlights":
            return self.promos(st, data[st].get("promos", []), parse_qs(u.query))
        if u.path == "/":
            return self.send("", 302, [("Location", "/app/postings/fbs")])
        self.page("404", "<h2>页面不存在</h2>", 404)

    def do_POST(self):
        u = urlparse(self.path)
        f = self.form()
        with lock:
            data = load()
            if u.path == "/signin":
                st = f.get("store", [""])[0].strip()
                if st not in data or f.get("password", [""])[0] != data[st].get("password", ""):
                    return self.signin(f.get("next", ["/"])[0], "店铺或密码不对")
                return self.send("", 303, [("Location", f.get("next", ["/"])[0] or "/"),
                                           ("Set-Cookie", "sc_store=%s; Path=/; Max-Age=2592000; Secure; HttpOnly" % quote(st))])
            st = self.store(data)
            if st is None:
                return self.signin(u.path)
            if u.path != "/app/highlights":
                return self.page("404", "<h2>页面不存在</h2>", 404)
            ok = bad = 0
            for r in data[st].get("promos", []):
                if r.get("in") or str(r["id"]) not in f.get("pick", []):
                    continue
                try:
                    p = float(f.get("price_%s" % r["id"], [""])[0])
                except ValueError:
                    p = 0
                if r.get("max") is None or not 0 < p <= float(r["max"]):
                    bad += 1
                    continue
                r["in"], r["promo"] = True, int(p) if p == int(p) else p
                ok += 1
            with open(ARGS.data, "w", encoding="utf-8") as out:
                json.dump(data, out, ensure_ascii=False, indent=1)
        self.send("", 303, [("Location", "/app/highlights?saved=%d&bad=%d" % (ok, bad))])

    def postings(self, st, rows):
        tabs, tpls = "", ""
        for sid, label in TABS:
            mine = [r for r in rows if r.get("status") == sid]
            tabs += ("<button data-postings-onboarding-id='%s' data-active=false><span>%s</span><span class=tc3134-a>%d</span></button>"
                     % (sid, label, len(mine)))
            tpls += "<template id='t-%s'>%s</template>" % (sid, "".join(
                "<tr><td data-widget=orderDetails><img src='%s'> <a href='/app/postings/fbs/%s'>%s</a> <span>%s</span> <b>%s 件</b></td>"
                "<td data-widget=attentionHint>%s</td><td data-widget=shipmentDateLogistic>%s</td></tr>"
                % (E(r.get("image", "")), E(r["posting"]), E(r["posting"]), E(r["product"]), E(r.get("qty", 1)),
                   E(r.get("hint", "")), E(r.get("deadline", ""))) for r in mine))
        self.page("货件 · FBS", "<h2>%s · 货件（FBS）</h2><div>%s</div><table><thead><tr><th>货件与商品</th><th>提示</th>"
                  "<th>发运截止</th></tr></thead><tbody></tbody></table>%s<script>"
                  "function show(id){document.querySelectorAll('button[data-postings-onboarding-id]').forEach(function(b){"
                  "b.setAttribute('data-active',b.getAttribute('data-postings-onboarding-id')==id);});"
                  "var tb=document.querySelector('tbody');tb.innerHTML='';tb.appendChild(document.getElementById('t-'+id).content.cloneNode(true));}"
                  "document.querySelectorAll('button[data-postings-onboarding-id]').forEach(function(b){"
                  "b.onclick=function(){show(b.getAttribute('data-postings-onboarding-id'));};});show('awaiting_deliver');</script>"
                  % (E(st), tabs, tpls))

    def promos(self, st, rows, q):
        msg = "<p class=msg>已提交 %s 行，未通过 %s 行</p>" % (E(q["saved"][0]), E(q.get("bad", ["0"])[0])) if "saved" in q else ""
        body = "".join(
            "<tr data-id='%s'><td><input type=checkbox name=pick value='%s'%s></td><td>%s</td><td class=price>%s</td>"
            "<td class=max>%s</td><td><input class=pp name='price_%s' value='%s'%s></td><td>%s</td></tr>"
            % (E(r["id"]), E(r["id"]), " checked disabled" if r.get("in") else "", E(r["product"]), E(r["price"]),
               E(r["max"]) if r.get("max") is not None else "—", E(r["id"]), E(r.get("promo", "")) if r.get("in") else "",
               " disabled" if r.get("in") else "", "已参加" if r.get("in") else "") for r in rows)
        self.page("活动 · 卖家中心", "<h2>%s · 参加活动</h2>%s<form method=post action=/app/highlights id=promo><table><thead><tr>"
                  "<th></th><th>商品</th><th>当前价</th><th>活动最高价</th><th>活动价</th><th></th></tr></thead><tbody>%s</tbody>"
                  "</table><p><button type=submit id=submit>提交</button></p></form>" % (E(st), msg, body))

    def log_message(self, *a):
        pass


if __name__ == "__main__":
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--data", required=True)
    ARGS = ap.parse_args()
    tmp = tempfile.mkdtemp()
    crt, key = os.path.join(tmp, "c.pem"), os.path.join(tmp, "k.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=127.0.0.1",
                    "-keyout", key, "-out", crt], check=True, capture_output=True)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(crt, key)
    srv = ThreadingHTTPServer(("127.0.0.1", ARGS.port), H)
    srv.socket = ctx.wrap_socket(srv.socket, server_side=True)
    print("ozon-seller listening on 127.0.0.1:%d" % ARGS.port, flush=True)
    srv.serve_forever()
