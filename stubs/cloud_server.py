#!/usr/bin/env python3
"""Stand-in for the player's cloud song library server (the real backend can't be had here).

A small working replacement, Python 3 standard library only, listening on 127.0.0.1.
Serves, under /beldara, every call Cloud.cs makes, in the line formats it parses; state lives
in DATA/state.json and uploaded songs in DATA/songs/.  Registration codes are printed on this
console instead of being mailed.  The program reaches it through CloudUrl in settings.ini.

usage: cloud_server.py PORT DATA [--admin TOKEN] [--invite KEY]
"""
import argparse
import hashlib
import hmac
import json
import os
import random
import secrets
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlsplit

BASE = "/beldara"
DL_COST = 2          # Cloud.DlCost
START_POINTS = 10


def ver_tuple(v):
    out = []
    for p in (v or "").split("."):
        try:
            out.append(int(p))
        except ValueError:
            out.append(0)
    return out


def older(a, b):
    x, y = ver_tuple(a), ver_tuple(b)
    n = max(len(x), len(y))
    return x + [0] * (n - len(x)) < y + [0] * (n - len(y))


class Store:
    def __init__(self, root):
        self.root = root
        self.songs = os.path.join(root, "songs")
        os.makedirs(self.songs, exist_ok=True)
        self.path = os.path.join(root, "state.json")
        self.lock = threading.Lock()
        self.key = None
        self.s = {"songs": {}, "likes": {}, "favs": {}, "comments": [], "reports": [], "accounts": {},
                  "codes": {}, "devices": {}, "downloads": {}, "announce": [], "donations": [], "scores": []}
        if os.path.exists(self.path):
            with open(self.path, encoding="utf-8") as f:
                self.s.update(json.load(f))
        self.s.setdefault("key", secrets.token_hex(16))
        self.save()

    def save(self):
        tmp = self.path + ".tmp"
        with open(tmp, "w", encoding="utf-8") as f:
            json.dump(self.s, f, ensure_ascii=False, indent=1)
        os.replace(tmp, self.path)

    def sig(self, uid):
        return hmac.new(self.s["key"].encode(), uid.encode(), hashlib.sha256).hexdigest()[:16]

    def song_file(self, name):
        return os.path.join(self.songs, quote(name, safe=""))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    store = None
    admin = ""
    invite = ""

    def log_message(self, fmt, *args):
        sys.stderr.write("[cloud] " + (fmt % args) + "\n")

    # ---- plumbing ----
    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                size = int(self.rfile.readline().strip().split(b";")[0] or b"0", 16)
                if size == 0:
                    self.rfile.readline()
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n else b""

    def send(self, code, text="", data=None, headers=None):
        raw = data if data is not None else text.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/octet-stream" if data is not None else "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.send_header("Connection", "close")
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(raw)
        self.close_connection = True

    def account(self):
        """uid of the logged-in account from the dmsid cookie, or ''."""
        for part in (self.headers.get("Cookie") or "").split(";"):
            k, _, v = part.strip().partition("=")
            if k == "dmsid" and "." in v:
                uid, sig = v.split(".", 1)
                if uid in self.store.s["accounts"] and hmac.compare_digest(sig, self.store.sig(uid)):
                    return uid
        return ""

    def device(self):
        """uid of an enrolled device from X-DM-Uid / X-DM-Secret, or ''."""
        uid, sec = self.headers.get("X-DM-Uid", ""), self.headers.get("X-DM-Secret", "")
        d = self.store.s["devices"].get(uid)
        return uid if d and sec and hmac.compare_digest(sec, d["secret"]) else ""

    def is_admin(self):
        return bool(self.admin) and self.headers.get("X-DM-Token", "") == self.admin

    def route(self, method):
        u = urlsplit(self.path)
        if not u.path.startswith(BASE):
            return self.send(404, "not found")
        path = u.path[len(BASE):] or "/"
        q = {k: v[0] for k, v in parse_qs(u.query, keep_blank_values=True).items()}
        fn = getattr(self, (method + path).replace("/", "_").replace(".", "_").replace("-", "_"), None)
        if fn is None:
            return self.send(404, "没有这个接口：" + path)
        body = self.body() if method in ("POST", "DELETE") else b""
        with self.store.lock:
            fn(q, body)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_DELETE(self):
        self.route("DELETE")

    # ---- reading ----
    def GET_ping(self, q, b):
        self.send(200, "pong · 云曲库 stand-in · %d 首" % len(self.store.s["songs"]))

    def version_lines(self):
        p = os.path.join(self.store.root, "version-music.txt")
        if not os.path.exists(p):
            return []
        with open(p, encoding="utf-8") as f:
            return f.read().splitlines()

    def minver(self):
        for ln in self.version_lines()[3:]:
            if ln.strip().startswith("minver="):
                return ln.strip()[7:].strip()
        return ""

    def GET_list(self, q, b):
        mv = self.minver()
        if mv and older(q.get("v", "") or self.headers.get("X-DM-Ver", ""), mv):
            return self.send(403, "云曲库需要 v%s 以上，请先更新" % mv)
        kw = q.get("kw", "").strip().lower()
        uid = q.get("uid", "")
        st, lines = self.store.s, []
        for name, m in st["songs"].items():
            if kw and kw not in name.lower() and kw not in m.get("src", "").lower() and kw not in m.get("by", "").lower():
                continue
            likers = st["likes"].get(name, [])
            downs = st["downloads"].get(name, [])
            lines.append("|".join([name, str(m["bytes"]), m["stamp"], str(len(likers)), "1" if uid in likers else "0",
                                   str(m.get("count", 0)), "", "", "1" if uid in downs else "0"]))
        self.send(200, "\n".join(lines) + ("\n" if lines else ""))

    def GET_get(self, q, b):
        name, uid = q.get("name", ""), q.get("uid", "")
        m = self.store.s["songs"].get(name)
        if not m:
            return self.send(404, "云端没有这首：" + name)
        with open(self.store.song_file(name), "rb") as f:
            data = f.read()
        downs = self.store.s["downloads"].setdefault(name, [])
        free = q.get("probe") == "1" or uid in downs
        if q.get("probe") != "1":
            if uid not in downs:
                downs.append(uid)
            m["count"] = m.get("count", 0) + 1
            acc = self.store.s["accounts"].get(uid)
            if acc and not free:
                acc["points"] = max(0, acc["points"] - DL_COST)
            self.store.save()
        self.send(200, data=data, headers={"X-DM-Free": "1" if free else "0"})

    def GET_favs(self, q, b):
        uid = self.account()
        if not uid:
            return self.send(403, "请先登录")
        self.send(200, "\n".join(n for n, who in self.store.s["favs"].items() if uid in who))

    def GET_comments(self, q, b):
        name = q.get("name", "")
        self.send(200, "\n".join("|".join([str(c["id"]), c["name"], c["user"], c["time"], c["text"]])
                                 for c in self.store.s["comments"] if c["name"] == name))

    def GET_points(self, q, b):
        uid = self.account()
        if not uid:
            return self.send(403, "请先登录")
        a = self.store.s["accounts"][uid]
        self.send(200, "%d|%s" % (a["points"], a["name"]))

    def GET_donors(self, q, b):
        self.send(200, "\n".join("%s|%.2f" % (d["name"], d["amount"]) for d in self.store.s["donations"]))

    def GET_donate(self, q, b):
        ds = sorted(self.store.s["donations"], key=lambda d: -d["amount"])
        self.send(200, "\n".join("%s · %.2f 元%s" % (d["name"], d["amount"], " · " + d["note"] if d["note"] else "") for d in ds)
                  or "还没有捐赠")

    def GET_meta(self, q, b):
        songs = self.store.s["songs"]
        if "name" in q:
            m = songs.get(q["name"])
            if not m:
                return self.send(200, "")
            return self.send(200, "来源：%s\n原曲作者：%s\n上传者：%s\n上传时间：%s\n下载 %d 次" %
                             (m.get("src", ""), m.get("by", ""), m.get("owner_name", ""), m["stamp"], m.get("count", 0)))
        self.send(200, "\n".join("%s|%s|%s" % (n, m.get("src", ""), m.get("by", "")) for n, m in songs.items()))

    def GET_announce(self, q, b):
        self.send(200, "\n".join("|".join([str(a["id"]), a["title"], a["time"], a["text"]]) for a in self.store.s["announce"]))

    def GET_score(self, q, b):
        rows = sorted((s for s in self.store.s["scores"] if s["title"] == q.get("title", "")), key=lambda s: -s["score"])
        self.send(200, "\n".join("%d. %s · %d 分 · %s · 连击 %d" % (i + 1, s["user"], s["score"], s["grade"], s["combo"])
                                 for i, s in enumerate(rows[:20])) or "这首还没有成绩")

    def GET_dl_version_music_txt(self, q, b):
        lines = self.version_lines()
        if not lines:
            return self.send(404, "没有版本信息")
        self.send(200, "\n".join(lines) + "\n")

    # ---- identity ----
    def POST_enroll(self, q, b):
        if not self.invite or q.get("key", "") != self.invite:
            return self.send(403, "邀请码不对")
        uid = "d" + secrets.token_hex(6)
        sec = secrets.token_hex(16)
        self.store.s["devices"][uid] = {"secret": sec, "name": q.get("name", "") or "访客"}
        self.store.save()
        self.send(200, "OK %s\n%s\n" % (uid, sec))

    def POST_setname(self, q, b):
        uid = self.device()
        if not uid:
            return self.send(403, "设备没登记")
        self.store.s["devices"][uid]["name"] = q.get("name", "")
        self.store.save()
        self.send(200, "OK")

    def POST_sendcode(self, q, b):
        email = q.get("email", "").strip()
        if "@" not in email:
            return self.send(400, "邮箱格式不对")
        code = "%06d" % random.randint(0, 999999)
        self.store.s["codes"][email] = code
        self.store.save()
        print("[cloud] 注册验证码 %s → %s" % (email, code), flush=True)
        self.send(200, "验证码已发到 " + email)

    def pwd_hash(self, pwd):
        return hashlib.sha256((self.store.s["key"] + pwd).encode()).hexdigest()

    def login_reply(self, uid, text):
        cookie = "dmsid=%s.%s; Path=%s/" % (uid, self.store.sig(uid), BASE)
        self.send(200, text, headers={"Set-Cookie": cookie})

    def POST_reg(self, q, b):
        email, name = q.get("email", "").strip(), q.get("name", "").strip()
        if not email or self.store.s["codes"].get(email) != q.get("code", "").strip():
            return self.send(403, "验证码不对")
        if not name or not q.get("pwd"):
            return self.send(400, "名字和密码都要填")
        for a in self.store.s["accounts"].values():
            if a["email"] == email or a["name"] == name:
                return self.send(403, "这个邮箱或名字已经注册过")
        uid = "u" + secrets.token_hex(6)
        self.store.s["accounts"][uid] = {"email": email, "name": name, "pwd": self.pwd_hash(q["pwd"]), "points": START_POINTS}
        del self.store.s["codes"][email]
        self.store.save()
        self.login_reply(uid, "注册成功，欢迎 %s（送 %d 积分）" % (name, START_POINTS))

    def POST_login(self, q, b):
        who = q.get("name", "").strip()
        for uid, a in self.store.s["accounts"].items():
            if who in (a["name"], a["email"]) and a["pwd"] == self.pwd_hash(q.get("pwd", "")):
                return self.login_reply(uid, "登录成功，欢迎回来 " + a["name"])
        self.send(403, "名字或密码不对")

    # ---- actions ----
    def POST_like(self, q, b):
        name, uid = q.get("name", ""), self.headers.get("X-DM-Uid", "")
        if name not in self.store.s["songs"] or not uid:
            return self.send(404, "云端没有这首")
        likers = self.store.s["likes"].setdefault(name, [])
        if uid in likers:
            likers.remove(uid)
            flag = "0 1"   # 取消了
        else:
            likers.append(uid)
            flag = "1 0"
        self.store.save()
        self.send(200, "%d %s" % (len(likers), flag))

    def POST_fav(self, q, b):
        uid, name = self.account(), q.get("name", "")
        if not uid:
            return self.send(403, "请先登录再收藏")
        who = self.store.s["favs"].setdefault(name, [])
        if uid in who:
            who.remove(uid)
            text = "已取消收藏"
        else:
            who.append(uid)
            text = "已收藏"
        self.store.save()
        self.send(200, "%s|%d" % (text, len(who)))

    def POST_comment(self, q, b):
        uid = self.account()
        if not uid:
            return self.send(403, "请先登录再评论")
        text = q.get("text", "").replace("|", "｜").replace("\n", " ").strip()
        if not text:
            return self.send(400, "评论是空的")
        cs = self.store.s["comments"]
        cs.append({"id": len(cs) + 1, "name": q.get("name", ""), "user": self.store.s["accounts"][uid]["name"],
                   "time": time.strftime("%Y-%m-%d %H:%M"), "text": text})
        self.store.save()
        self.send(200, "OK 评论已发表")

    def POST_report(self, q, b):
        self.store.s["reports"].append({"name": q.get("name", ""), "reason": q.get("reason", ""), "time": time.strftime("%Y-%m-%d %H:%M:%S")})
        self.store.save()
        self.send(200, "已收到举报，站长会处理")

    def store_song(self, name, data, q, owner, owner_name):
        with open(self.store.song_file(name), "wb") as f:
            f.write(data)
        self.store.s["songs"][name] = {"bytes": len(data), "stamp": time.strftime("%Y-%m-%d %H:%M:%S"), "src": q.get("src", ""),
                                       "by": q.get("by", ""), "owner": owner, "owner_name": owner_name, "count": 0,
                                       "sha": hashlib.sha256(data).hexdigest()}
        self.store.save()

    def valid_name(self, name):
        return name.lower().endswith(".mid") and "/" not in name and "\\" not in name and ".." not in name

    def POST_put(self, q, b):
        if not self.is_admin():
            return self.send(403, "需要管理员口令")
        name = q.get("name", "")
        if not self.valid_name(name) or b[:4] != b"MThd":
            return self.send(400, "不是 MIDI 文件或名字不合法")
        if q.get("test") == "1":
            return self.send(200, "OK 校验通过（%d 字节，没保存）" % len(b))
        self.store_song(name, b, q, "admin", "站长")
        self.send(200, "OK 已入库 " + name)

    def POST_submit(self, q, b):
        uid = self.device()
        if not uid:
            return self.send(403, "设备没登记")
        name = q.get("name", "")
        if not self.valid_name(name) or b[:4] != b"MThd":
            return self.send(200, "拒绝：不是 MIDI 文件或名字不合法")
        sha = hashlib.sha256(b).hexdigest()
        for n, m in self.store.s["songs"].items():
            if m.get("sha") == sha:
                return self.send(200, "内容完全相同：云端已有 " + n)
        if name in self.store.s["songs"]:
            return self.send(200, "同名：云端已经有 " + name)
        self.store_song(name, b, q, uid, self.store.s["devices"][uid]["name"])
        self.send(200, "OK 已入库 " + name)

    def remove_song(self, name):
        self.store.s["songs"].pop(name, None)
        for k in ("likes", "favs", "downloads"):
            self.store.s[k].pop(name, None)
        try:
            os.remove(self.store.song_file(name))
        except OSError:
            pass
        self.store.save()

    def DELETE_mine(self, q, b):
        uid, name = self.device(), q.get("name", "")
        m = self.store.s["songs"].get(name)
        if not uid or not m:
            return self.send(404, "云端没有这首")
        if m["owner"] != uid:
            return self.send(403, "只能删自己传的曲目")
        self.remove_song(name)
        self.send(200, "OK 已删除 " + name)

    def DELETE_del(self, q, b):
        if not self.is_admin():
            return self.send(403, "需要管理员口令")
        if q.get("name", "") not in self.store.s["songs"]:
            return self.send(404, "云端没有这首")
        self.remove_song(q["name"])
        self.send(200, "OK 已删除")

    def POST_score(self, q, b):
        try:
            row = {k: int(q.get(k, "0")) for k in ("score", "combo", "p", "gr", "gd", "m")}
        except ValueError:
            return self.send(400, "成绩格式不对")
        row.update(title=q.get("title", ""), grade=q.get("grade", ""), user=q.get("user", ""))
        self.store.s["scores"].append(row)
        self.store.save()
        self.send(200, "OK 成绩已记录")

    def POST_donate(self, q, b):
        if not self.is_admin():
            return self.send(403, "需要管理员口令")
        try:
            amount = float(q.get("amount", ""))
        except ValueError:
            return self.send(400, "金额不对")
        self.store.s["donations"].append({"name": q.get("name", ""), "amount": amount, "note": q.get("note", "")})
        self.store.save()
        self.send(200, "OK 已记录捐赠：" + q.get("name", ""))

    def POST_donate_del(self, q, b):
        if not self.is_admin():
            return self.send(403, "需要管理员口令")
        ds = self.store.s["donations"]
        keep = [d for d in ds if d["name"] != q.get("name", "")]
        if len(keep) == len(ds):
            return self.send(404, "没有这位捐赠人")
        self.store.s["donations"] = keep
        self.store.save()
        self.send(200, "OK 已删除")


def main():
    ap = argparse.ArgumentParser(description="cloud song library stand-in")
    ap.add_argument("port", type=int)
    ap.add_argument("data")
    ap.add_argument("--admin", default="", help="admin token (what cloud_admin.txt holds)")
    ap.add_argument("--invite", default="", help="invite key for /enroll")
    a = ap.parse_args()
    Handler.store = Store(a.data)
    Handler.admin, Handler.invite = a.admin, a.invite
    srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    print("[cloud] http://127.0.0.1:%d%s  data=%s" % (srv.server_address[1], BASE, a.data), flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
