#!/usr/bin/env python3
"""Stands in for the app's own business server (https://203.0.113.10) and the other hosts the app
reaches through settings (the updates, downloads and components hosts, the live media host, CCTV's
guide and live APIs, vbus.cc's API) on 127.0.0.1 over HTTPS.

It keeps its own state in memory, loaded from data.json at start: accounts with passwords, sessions
and devices, bans, VIP expiry, daily media usage (the free tier: a user without VIP gets
`dailyFreePlays` media accesses a day, then 403 daily_play_limit), points, AI conversations,
videos with lines and episodes, live channels, songs, novels and VBus programs. Media files are
made at start with ffmpeg in the cache folder. Users start unpaid; VIP, points, paid chat, manager
rights and bans change (and admins write in 消息) only through /test-admin/<action>, which exists only when the server is
started with --test-admin-token.

    server.py [--port 8443] [--cache DIR] [--data data.json] [--test-admin-token TOKEN] [--beta-package FILE]

Prints "listening https://127.0.0.1:<port>" once it accepts connections (port 0 picks a free one).
"""
import argparse
import array
import base64
import email.parser
import hashlib
import hmac
import io
import json
import os
import re
import secrets
import shutil
import ssl
import subprocess
import sys
import threading
import time
import urllib.parse
import wave
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

API = "/pririria_api/public/index.php"
HERE = os.path.dirname(os.path.abspath(__file__))
FOREVER = 4102444800  # 2100-01-01: the expiry of a lifetime membership
PAID_MODELS = {"doubao-seed-2-1-pro-260628": 200, "doubao-seed-2-1-turbo-260628": 100}  # units reserved per request
AI_MODELS = ("glm-4-flash", "glm-4.6v-flash", "glm-4v-flash")


class Refused(Exception):
    """An answer that refuses the request: status, machine code, the server's own message."""

    def __init__(self, status, code, message, **extra):
        super().__init__(message)
        self.status, self.body = status, {"ok": False, "error": code, "message": message, **extra}


def now():
    return int(time.time())


def today():
    # The server's day is China time (UTC+8).
    return time.strftime("%Y-%m-%d", time.gmtime(time.time() + 8 * 3600))


def points_text(units):
    fraction = ("%04d" % (units % 10000)).rstrip("0").ljust(2, "0")
    return "%d.%02d积分（%d.%s元人民币）" % (units // 100, units % 100, units // 10000, fraction)


def digest(text):
    return hashlib.sha256(text.encode()).hexdigest()


class State:
    """Everything the server remembers; one condition guards it and wakes account watchers."""

    def __init__(self, data):
        self.lock = threading.Condition()
        self.data = data
        self.limit = data["dailyFreePlays"]
        self.users = {}
        for row in data["users"]:
            self.add_user(row["id"], row["phone"], row["nickname"], row["password"], row.get("gender", ""))
        self.sessions, self.refresh = {}, {}
        self.usage = {}  # (user id, day) -> set of counted "kind:operationId"
        self.conversations, self.next_id = {}, 1
        self.paid, self.quotes, self.ledger = {}, {}, {}
        self.topups, self.vip_history, self.lucky = {}, [], {}
        self.vbus_tokens = {}
        self.vbus = {"users": data["vbus"]["users"], "albums": list(data["vbus"]["albums"]),
                     "programs": list(data["vbus"]["programs"])}
        self.vbus_next = 1000
        self.sync, self.coins, self.diagnostics = {}, {}, {}  # synced lists per (user id, kind); 斗地主 coins per user; uploaded logs
        self.chat, self.audio, self.files, self.file_tokens = {}, {}, {}, {}
        self.playlists, self.shares, self.favorites, self.reading, self.skip_rules = {}, {}, {}, {}, []
        self.version = 0
        self.codes, self.transfers, self.previews = {}, {}, {}  # sms codes; applied VIP transfers; previewed targets
        self.clock, self.clock_sounds, self.clock_epoch = {}, {}, secrets.token_hex(16)  # per-user entries; sounds by SHA-256; this run's history

    def add_user(self, user_id, phone, nickname, password, gender=""):
        self.users[user_id] = {"id": user_id, "username": phone, "phone": phone, "nickname": nickname,
                               "gender": gender, "password": digest(password), "vipExpireAt": 0,
                               "manager": False, "paidChat": False, "points": 0, "reserved": 0,
                               "ban": None, "profileRevision": 1, "createdAt": now(), "version": 0, "announcementRead": 0,
                               "slots": [{"id": "d%d" % n, "label": "附属设备%d" % n, "applyPlatform": "windows", "until": 0, "follow": False}
                                         for n in range(1, self.data["secondaryDevices"] + 1)]}
        return self.users[user_id]

    def changed(self, user):
        self.version += 1
        user["version"] = self.version
        self.lock.notify_all()

    def find_user(self, username):
        return next((u for u in self.users.values() if username in (u["username"], u["phone"])), None)

    def next_number(self):
        self.next_id += 1
        return self.next_id

    def is_vip(self, user):
        return user["vipExpireAt"] > now()

    def used(self, user):
        return len(self.usage.get((user["id"], today()), ()))

    def media_allowed(self, user):
        return self.is_vip(user) or self.used(user) < self.limit

    def slot(self, user, slot_id):
        found = next((slot for slot in user["slots"] if slot["id"] == slot_id), None)
        if found is None:
            raise Refused(404, "device_not_found", "未找到该附属设备。")
        return found

    def slot_until(self, user, slot_id):
        """A secondary device is open until its own expiry, never past the main account's VIP."""
        slot = next((slot for slot in user["slots"] if slot["id"] == slot_id), None)
        if slot is None or not self.is_vip(user):
            return 0
        return user["vipExpireAt"] if slot["follow"] else min(slot["until"], user["vipExpireAt"])

    def remaining_text(self, until):
        return "永久" if until >= FOREVER else "剩余%d天%d小时" % ((until - now()) // 86400, (until - now()) % 86400 // 3600)

    def user_json(self, user):
        vip = self.is_vip(user)
        expiry = user["vipExpireAt"] if vip else 0
        return {"username": user["username"], "nickname": user["nickname"], "displayName": user.get("displayName", ""),
                "vipText": ("永久会员" if expiry >= FOREVER else "会员至" + time.strftime("%Y-%m-%d", time.localtime(expiry))) if vip else "普通用户",
                "canManageVip": user["manager"], "isVip": vip, "serverTime": now(), "vipExpireAt": expiry,
                "mediaAccessAllowed": not user["ban"] and self.media_allowed(user), "gender": user["gender"],
                "profileRevision": user["profileRevision"], "aiPoints": user["points"], "announcementRead": user["announcementRead"]}

    def manager_json(self, user):
        vip = self.is_vip(user)
        days = max(0, (user["vipExpireAt"] - now() + 86399) // 86400) if vip else 0
        return {"id": user["id"], "username": user["username"], "nickname": user["nickname"], "phone": user["phone"],
                "isVip": vip, "vipExpireAt": user["vipExpireAt"] if vip else 0, "vipText": self.user_json(user)["vipText"],
                "createdAt": user["createdAt"], "isManager": user["manager"],
                "vipActivationChannel": user.get("vipChannel", "") if vip else "", "vipActivatedBy": user.get("vipBy", "") if vip else "",
                "vipRemainingText": ("永久" if user["vipExpireAt"] >= FOREVER else "剩余%d天" % days) if vip else "未开通"}

    def banned(self, user):
        ban = user["ban"]
        if ban and ban["until"] <= now():
            user["ban"] = ban = None
        return ban

    def wallet(self, user):
        return {"balanceUnits": user["points"], "balanceText": points_text(user["points"]),
                "availableText": points_text(user["points"] - user["reserved"]),
                "reservedText": points_text(user["reserved"]), "paused": False}

    def add_ledger(self, user, kind, units, **extra):
        rows = self.ledger.setdefault(user["id"], [])
        row = {"sequence": len(rows) + 1, "id": "%s-%d-%d" % (kind, user["id"], len(rows) + 1), "kind": kind,
               "units": units, "unitsText": points_text(units), "balanceUnits": user["points"], "at": now(), **extra}
        rows.append(row)
        return row


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "RenlaBexStandIn/1"

    # ---- transport ----

    def log_message(self, format, *args):
        if self.server.verbose:
            sys.stderr.write("%s %s\n" % (self.command, format % args))

    def do_GET(self):
        self.handle_request()

    do_POST = do_DELETE = do_HEAD = do_GET

    def handle_request(self):
        url = urllib.parse.urlsplit(self.path)
        self.query = {k: v[-1] for k, v in urllib.parse.parse_qs(url.query, keep_blank_values=True).items()}
        length = int(self.headers.get("Content-Length") or 0)
        self.raw = self.rfile.read(length) if length else b""
        path = url.path
        try:
            if path.startswith(API + "/"):
                path = path[len(API):]
            for method, pattern, action in ROUTES:
                match = re.fullmatch(pattern, path)
                if match and (method == "*" or method == self.command or (method == "GET" and self.command == "HEAD")):
                    if getattr(action, "unlocked", False):
                        return action(self, *match.groups())
                    with self.server.state.lock:
                        return action(self, *match.groups())
            raise Refused(404, "not_found", "接口不存在。")
        except Refused as refusal:
            self.reply(refusal.status, refusal.body)
        except (ValueError, KeyError, TypeError) as error:
            self.reply(400, {"ok": False, "error": "bad_request", "message": "请求无效：%s" % error})

    def body(self):
        value = json.loads(self.raw or b"{}")
        if not isinstance(value, dict):
            raise ValueError("body")
        return value

    def form(self):
        kind = self.headers.get("Content-Type", "")
        if kind.startswith("multipart/form-data"):
            message = email.parser.BytesParser().parsebytes(b"Content-Type: " + kind.encode() + b"\r\n\r\n" + self.raw)
            fields, files = {}, {}
            for part in message.get_payload():
                name = part.get_param("name", header="content-disposition")
                if part.get_filename():
                    files[name] = (part.get_filename(), part.get_payload(decode=True))
                else:
                    fields[name] = part.get_payload(decode=True).decode()
            return fields, files
        return {k: v[-1] for k, v in urllib.parse.parse_qs(self.raw.decode(), keep_blank_values=True).items()}, {}

    def origin(self):
        return "https://" + self.headers.get("Host", "127.0.0.1")

    def send(self, status, payload, kind, headers=()):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(payload)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(payload)

    def reply(self, status, value):
        self.send(status, json.dumps(value, ensure_ascii=False).encode(), "application/json; charset=utf-8")

    def ok(self, **value):
        self.reply(200, {"ok": True, **value})

    def html(self, text):
        self.send(200, text.encode(), "text/html; charset=utf-8")

    def file(self, path, kind):
        if not os.path.isfile(path):
            raise Refused(404, "not_found", "文件不存在。")
        size = os.path.getsize(path)
        start, end = 0, size - 1
        match = re.fullmatch(r"bytes=(\d*)-(\d*)", self.headers.get("Range", ""))
        if match and size and (match.group(1) or match.group(2)):
            if match.group(1):
                start, end = int(match.group(1)), min(int(match.group(2) or end), end)
            else:
                start = max(0, size - int(match.group(2)))
        with open(path, "rb") as stream:
            stream.seek(start)
            payload = stream.read(end - start + 1)
        headers = [("Accept-Ranges", "bytes")] + ([("Content-Range", "bytes %d-%d/%d" % (start, end, size))] if match else [])
        self.send(206 if match else 200, payload, kind, headers)

    # ---- account ----

    def session(self, refresh=None):
        """The session named by the bearer token, or by a refresh token (given, or the watch's bearer)."""
        state = self.server.state
        header = self.headers.get("Authorization", "")
        token = header[7:] if header.startswith("Bearer ") else ""
        found = state.sessions.get(state.refresh.get(token if refresh is True else refresh) if refresh else token)
        if found is None:
            raise Refused(401, "unauthorized", "请先登录。")
        user = state.users.get(found["user"])
        if user is None:
            raise Refused(401, "unauthorized", "账号已不存在，请重新登录。")
        if found["replaced"]:
            raise Refused(401, "session_replaced", "账号已在其他设备登录，本机已退出。")
        ban = state.banned(user)
        if ban:
            raise Refused(401, "account_banned", ban["message"], login_ban_until=ban["until"])
        if refresh is None and found["expiresAt"] <= now():
            raise Refused(401, "invalid_token", "登录已过期，请重新登录。")
        if found["slot"] != "main" and state.slot_until(user, found["slot"][10:]) <= now():
            raise Refused(401, "secondary_device_disabled", "附属设备已到期或已取消，本机已退出。")
        return found, user

    def open_session(self, user, device, slot):
        state = self.server.state
        for other in state.sessions.values():
            if other["user"] == user["id"] and other["slot"] == slot:
                other["replaced"] = True
        token, refresh = secrets.token_hex(24), secrets.token_hex(24)
        state.sessions[token] = {"user": user["id"], "device": device, "slot": slot, "replaced": False,
                                 "expiresAt": now() + 7200, "refresh": refresh, "seen": -1, "heartbeat": now()}
        state.refresh[refresh] = token
        state.changed(user)
        return token, refresh

    def login(self):
        state, body = self.server.state, self.body()
        user = state.find_user(str(body.get("username", "")).strip())
        if user is None or not hmac.compare_digest(user["password"], digest(str(body.get("password", "")))):
            raise Refused(401, "bad_credentials", "账号或密码不正确")
        ban = state.banned(user)
        if ban:
            raise Refused(403, "account_banned", ban["message"], login_ban_until=ban["until"])
        device, choice = str(body.get("deviceId", "")), body.get("loginDevice")
        open_slots = ["secondary:" + slot["id"] for slot in user["slots"] if state.slot_until(user, slot["id"]) > now()]
        holders = {s["slot"]: s for s in state.sessions.values() if s["user"] == user["id"] and not s["replaced"] and s["expiresAt"] > now()}
        holder = holders.get("main")
        if choice is None and body.get("selectDevice") and (open_slots or holder and holder["device"] != device):
            return self.ok(requiresDeviceSelection=True,
                           account={"nickname": user["nickname"], "phone": user["phone"], "username": user["username"]},
                           devices=[{"id": slot, "label": "主设备（电脑版）" if slot == "main" else state.slot(user, slot[10:])["label"],
                                     "current": slot in holders and holders[slot]["device"] == device,
                                     "occupied": slot in holders and holders[slot]["device"] != device} for slot in ["main"] + open_slots])
        slot = choice or "main"
        if slot != "main" and slot not in open_slots:
            raise Refused(400, "device_unknown", "所选设备不存在或未开通，请重新登录。")
        holder = holders.get(slot)
        if holder and holder["device"] != device and not body.get("replaceDevice"):
            raise Refused(409, "device_occupied", "账号已在其他设备登录。")
        token, refresh = self.open_session(user, device, slot)
        self.ok(token=token, refreshToken=refresh, expiresAt=state.sessions[token]["expiresAt"],
                user=state.user_json(user), message="登录成功")

    def refresh_token(self):
        state, body = self.server.state, self.body()
        found, user = self.session(refresh=str(body.get("refreshToken", "")) or "-")
        old = state.refresh.pop(found["refresh"])
        state.sessions.pop(old)
        token, refresh = secrets.token_hex(24), secrets.token_hex(24)
        state.sessions[token] = {**found, "expiresAt": now() + 7200, "refresh": refresh}
        state.refresh[refresh] = token
        self.ok(token=token, refreshToken=refresh, expiresAt=now() + 7200, user=state.user_json(user))

    def me(self):
        _, user = self.session()
        self.ok(user=self.server.state.user_json(user))

    def watch(self):
        """Long poll: answers at once when the account changed since this session last looked,
        else after the change or 50 s, whichever comes first."""
        state = self.server.state
        found, user = self.session(refresh=True)
        deadline = time.time() + 50
        while found["seen"] == user["version"] and time.time() < deadline:
            state.lock.wait(deadline - time.time())
            found, user = self.session(refresh=True)
        found["seen"] = user["version"]
        self.ok(user=state.user_json(user))

    def profile(self):
        state = self.server.state
        _, user = self.session()
        if self.command == "POST":
            body = self.body()
            if "profileRevision" in body and body["profileRevision"] != user["profileRevision"]:
                raise Refused(409, "profile_conflict", "资料已在其他设备修改，请刷新后重试。")
            nickname = str(body.get("nickname", user["nickname"])).strip()
            if not 1 <= len(nickname) <= 20:
                raise Refused(400, "invalid_nickname", "昵称需为1至20个字。")
            user.update(nickname=nickname, gender=str(body.get("gender", user["gender"])))
            user["profileRevision"] += 1
            state.changed(user)
        self.ok(user={"nickname": user["nickname"], "gender": user["gender"], "profileRevision": user["profileRevision"]})

    # ---- account: verification codes, register, password reset, heartbeat, secondary devices ----

    def send_code(self, purpose):
        """Makes a six-digit code for the phone; the stand-in's SMS is a line on its standard error."""
        state, phone = self.server.state, str(self.body().get("phone", "")).strip()
        if not re.fullmatch(r"1\d{10}", phone):
            raise Refused(400, "invalid_phone", "手机号格式不正确。")
        registered = state.find_user(phone) is not None
        if purpose == "register" and registered:
            raise Refused(409, "user_exists", "该手机号已注册，请直接登录。")
        if purpose == "reset" and not registered:
            raise Refused(404, "user_not_found", "该手机号未注册。")
        sent = state.codes.get((purpose, phone))
        if sent and sent["sent"] > now() - 60:
            raise Refused(429, "too_frequent", "操作过于频繁，请稍后再试。")
        state.codes[(purpose, phone)] = {"code": "%06d" % secrets.randbelow(1000000), "sent": now()}
        sys.stderr.write("sms %s %s %s\n" % (phone, purpose, state.codes[(purpose, phone)]["code"]))
        self.ok(message="验证码已发送。")

    def use_code(self, purpose, phone, code):
        sent = self.server.state.codes.get((purpose, phone))
        if sent is None or sent["sent"] <= now() - 300 or not hmac.compare_digest(sent["code"], str(code)):
            raise Refused(400, "invalid_code", "验证码错误或已过期。")
        del self.server.state.codes[(purpose, phone)]

    def register(self):
        state, body = self.server.state, self.body()
        phone, nickname, password = str(body.get("phone", "")).strip(), str(body.get("nickname", "")).strip(), str(body.get("password", ""))
        if not 2 <= len(nickname) <= 20 or not 6 <= len(password) <= 128 or body.get("gender") not in ("male", "female", "secret"):
            raise Refused(400, "bad_request", "请填写2至20字的昵称、6至128位的密码并选择性别。")
        if state.find_user(phone):
            raise Refused(409, "user_exists", "该手机号已注册，请直接登录。")
        self.use_code("register", phone, body.get("code", ""))
        state.add_user(state.next_number(), phone, nickname, password, body["gender"])
        self.ok(message="注册成功。")

    def password_reset(self):
        state, body = self.server.state, self.body()
        phone, password = str(body.get("phone", "")).strip(), str(body.get("password", ""))
        user = state.find_user(phone)
        if user is None:
            raise Refused(404, "user_not_found", "该手机号未注册。")
        if not 6 <= len(password) <= 128:
            raise Refused(400, "bad_request", "新密码长度必须是 6 到 128 位。")
        self.use_code("reset", phone, body.get("code", ""))
        user["password"] = digest(password)
        for token in [t for t, s in state.sessions.items() if s["user"] == user["id"]]:
            state.refresh.pop(state.sessions.pop(token)["refresh"], None)
        state.changed(user)
        self.ok(message="密码已重置。")

    def heartbeat(self):
        found, _ = self.session()
        if str(self.body().get("deviceId", "")) != found["device"]:
            raise Refused(401, "session_replaced", "账号已在其他设备登录，本机已退出。")
        found["heartbeat"] = now()
        self.ok(message="在线")

    def slot_rows(self, user, manager):
        state, rows = self.server.state, []
        for slot in user["slots"]:
            until = state.slot_until(user, slot["id"])
            online = any(s["user"] == user["id"] and s["slot"] == "secondary:" + slot["id"] and not s["replaced"]
                         and s["heartbeat"] > now() - 120 for s in state.sessions.values())
            if manager:
                rows.append({"id": slot["id"], "label": slot["label"], "applyPlatform": slot["applyPlatform"], "validUntil": until, "online": online})
            elif until > now():
                rows.append({"id": slot["id"], "label": slot["label"], "platform": "desktop", "online": online,
                             "remainingText": state.remaining_text(until)})
        return rows

    def secondary_devices(self):
        state = self.server.state
        _, user = self.session()
        self.ok(currentDuration=state.remaining_text(user["vipExpireAt"]) if state.is_vip(user) else "无",
                items=self.slot_rows(user, manager=False))

    def manager_secondary_devices(self, action=None):
        state, body = self.server.state, self.body()
        self.manager()
        found = self.target(body)
        if action is None:
            expiry = found["vipExpireAt"] if state.is_vip(found) else 0
            return self.ok(serverExpireAtMs=expiry * 1000, offline=False, validUntil=expiry, secondaryAccounts=self.slot_rows(found, manager=True))
        slot = state.slot(found, str(body.get("id", "")))
        if action == "extend":
            days = int(body.get("days") or 0)
            if not state.is_vip(found):
                raise Refused(409, "vip_required", "主账号没有有效VIP，附属设备不可开通。")
            if days != -1 and not 1 <= days <= 3650:
                raise Refused(400, "bad_request", "天数需为1至3650，或跟随主账号。")
            slot["until"] = 0 if days == -1 else max(state.slot_until(found, slot["id"]), now()) + days * 86400
            slot["follow"] = days == -1
            message = "已开通%s，有效至%s。" % (slot["label"], time.strftime("%Y-%m-%d %H:%M", time.localtime(state.slot_until(found, slot["id"]))))
        elif action == "update":
            if body.get("platform") not in ("windows", "macos"):
                raise Refused(400, "bad_request", "登录平台只能是 Windows 端或 Mac 端。")
            slot["applyPlatform"] = body["platform"]
            message = "%s已更换为%s。" % (slot["label"], "Mac 端" if body["platform"] == "macos" else "Windows 端")
        else:
            slot.update(until=0, follow=False)
            message = "已取消%s。" % slot["label"]
        state.changed(found)
        self.ok(message=message)

    # ---- manager: user list and VIP transfer ----

    def manager_list(self):
        state = self.server.state
        self.manager()
        limit, offset, name = int(self.query.get("limit", "20")), max(0, int(self.query.get("offset", "0"))), self.query.get("name", "").strip()
        if not 1 <= limit <= 100:
            raise Refused(400, "bad_request", "每页数量需为1至100。")
        rows = [u for _, u in sorted(state.users.items()) if not name or name in u["nickname"] or name in u["phone"]]
        self.ok(users=[state.manager_json(u) for u in rows[offset:offset + limit]])

    def vip_transfer(self, action):
        state, body = self.server.state, self.body()
        manager = self.manager()
        if action == "confirm" and body.get("operationId") in state.transfers:
            return self.ok(message=state.transfers[body["operationId"]])
        target = state.find_user(str(body.get("targetPhone", "")).strip())
        if target is None or str(body.get("targetUserId") or target["id"]) != str(target["id"]):
            raise Refused(404, "user_not_found", "未找到接收账号。")
        if action == "preview":
            state.previews[(manager["id"], target["id"])] = target["vipExpireAt"]
            live = [s for s in state.sessions.values() if s["user"] == target["id"] and not s["replaced"] and s["expiresAt"] > now()]
            return self.ok(snapshot={"nickname": target["nickname"], "phone": target["phone"], "userId": target["id"],
                                     "vipExpireTime": state.manager_json(target)["vipText"],
                                     "vipDaysLeft": max(0, (target["vipExpireAt"] - now()) // 86400) if state.is_vip(target) else 0,
                                     "createdAt": time.strftime("%Y-%m-%d", time.localtime(target["createdAt"])), "logout": not live,
                                     "deleted": False, "frozen": bool(state.banned(target)), "integralCount": target["points"] // 100,
                                     "hasDevice": bool(live)})
        source = state.users.get(int(body.get("sourceId") or 0))
        if source is None or source is target or body.get("targetMask") != target["phone"][:3] + "****" + target["phone"][7:]:
            raise Refused(400, "bad_request", "转移的账号不正确。")
        if state.previews.get((manager["id"], target["id"])) != target["vipExpireAt"] or not state.is_vip(source):
            raise Refused(409, "membership_changed", "会员状态已变化，请重新查询后再转移。")
        target["vipExpireAt"] = FOREVER if source["vipExpireAt"] >= FOREVER else max(target["vipExpireAt"], now()) + source["vipExpireAt"] - now()
        target.update(vipChannel="transfer", vipBy=manager["nickname"])
        source["vipExpireAt"] = 0
        del state.previews[(manager["id"], target["id"])]
        state.transfers[body["operationId"]] = "已将%s的VIP转移给%s。" % (source["phone"], target["phone"])
        state.changed(source)
        state.changed(target)
        self.ok(message=state.transfers[body["operationId"]])

    # ---- media usage and access ----

    def media_usage(self):
        state, body = self.server.state, self.body()
        _, user = self.session()
        operation, kind = str(body["operationId"]), body["kind"]
        if not 0 < len(operation) <= 64 or kind not in ("play", "download") or not re.fullmatch(r"[0-9a-f]{64}", str(body["resource"])):
            raise ValueError("operation")
        counted = state.usage.setdefault((user["id"], today()), set())
        key = kind + ":" + operation
        if key not in counted:
            if not state.is_vip(user) and len(counted) >= state.limit:
                raise Refused(403, "daily_play_limit", "今日免费%d次播放已用完，请开通会员后继续播放。" % state.limit)
            counted.add(key)
            state.changed(user)
        self.ok(operationId=operation, remaining=None if state.is_vip(user) else state.limit - len(counted))

    def require_media(self):
        """Play pages: a signed-in user with VIP, a free play left today, or one already counted."""
        state = self.server.state
        _, user = self.session()
        operation = self.headers.get("X-Haozhui-Media-Operation", "")
        counted = state.usage.get((user["id"], today()), set())
        if not (state.media_allowed(user) or "play:" + operation in counted or "download:" + operation in counted):
            raise Refused(403, "daily_play_limit", "今日免费%d次播放已用完，请开通会员后继续播放。" % state.limit)

    # ---- video search and pages ----

    def video_results(self, keyword, source):
        keyword = keyword.strip().lower()
        if not keyword:
            raise Refused(400, "keyword_required", "请输入搜索关键词。")
        return [{"title": v["title"], "summary": v["summary"], "sourceId": v["source"], "isOfficial": v["source"] != "hhkan",
                 "url": self.origin() + API + "/api/video/detail?source=%s&url=%s" % (v["source"], v["id"])}
                for v in self.server.state.data["videos"]
                if (source in ("", "all") or v["source"] == source) and (keyword in v["title"].lower() or keyword in v["summary"].lower())]

    def search(self):
        self.ok(results=self.video_results(self.query.get("keyword", ""), ""))

    def search_stream(self):
        """The whole-site search as resource-search-v1 lines: the results so far after each source, then the final one."""
        results, items, lines = self.video_results(self.query.get("keyword", ""), ""), [], []
        for source in dict.fromkeys(r["sourceId"] for r in results):
            items += [r for r in results if r["sourceId"] == source]
            lines.append({"protocol": "resource-search-v1", "done": False, "items": list(items)})
        lines.append({"protocol": "resource-search-v1", "done": True, "complete": True, "items": items})
        self.send(200, "".join(json.dumps(line, ensure_ascii=False) + "\n" for line in lines).encode(), "application/x-ndjson; charset=utf-8")

    def video_search(self):
        page, limit = max(1, int(self.query.get("page", "1"))), min(50, max(1, int(self.query.get("limit", "20"))))
        results = self.video_results(self.query.get("keyword", ""), self.query.get("source", ""))
        self.ok(results=results[(page - 1) * limit:page * limit], page=page, hasNext=len(results) > page * limit)

    def video(self, video_id):
        video = next((v for v in self.server.state.data["videos"] if v["id"] == video_id), None)
        if video is None:
            raise Refused(404, "video_not_found", "视频不存在或已下架。")
        return video

    def video_detail(self):
        video = self.video(self.query.get("url", ""))
        parts = ["<html><head><meta charset=\"utf-8\"><title>%s</title></head><body><h1>%s</h1>" % (video["title"], video["title"])]
        for line_index, line in enumerate(video["lines"]):
            parts.append("<span class=\"source-item-label\">%s</span>\n<div class=\"episode-list\">" % line["name"])
            for episode_index, episode in enumerate(line["episodes"]):
                parts.append("<a class=\"episode-item\" href=\"%s%s/play/resource.html?video=%s&amp;line=%d&amp;episode=%d\">%s</a>"
                             % (self.origin(), API, video["id"], line_index, episode_index, episode["title"]))
            parts.append("</div>")
        self.html("\n".join(parts) + "</body></html>")

    def play_page(self):
        self.require_media()
        video = self.video(self.query.get("video", ""))
        episode = video["lines"][int(self.query.get("line", "0"))]["episodes"][int(self.query.get("episode", "0"))]
        media = self.origin() + "/media/" + episode["media"]
        self.html("<html><head><meta charset=\"utf-8\"></head><body><script>var playSource={src:%s,type:\"%s\"};</script></body></html>"
                  % (json.dumps(media).replace("/", "\\/"), "m3u8" if media.endswith(".m3u8") else "mp4"))

    # ---- official sources' catalogues, transcoding ----

    def video_categories(self):
        """An official source's categories: those of data.json's videoCategories holding a video of the source."""
        source, data = self.query.get("source", ""), self.server.state.data
        sources = {v["id"]: v["source"] for v in data["videos"]}
        self.ok(categories=[{"title": c["title"], "path": "%s/%s" % (source, c["id"])} for c in data["videoCategories"]
                            if any(sources.get(i) == source for i in c["videos"])])

    def video_catalog(self):
        """A page of a category ("{source}/{id}"): the source's videos in it, shaped as a search page."""
        source, path, data = self.query.get("source", ""), self.query.get("path", ""), self.server.state.data
        page, limit = max(1, int(self.query.get("page", "1"))), min(50, max(1, int(self.query.get("limit", "20"))))
        category = next((c for c in data["videoCategories"] if path == "%s/%s" % (source, c["id"])), None)
        if category is None:
            raise Refused(404, "category_not_found", "分类不存在。")
        results = [{"title": v["title"], "summary": v["summary"], "sourceId": v["source"], "isOfficial": v["source"] != "hhkan",
                    "url": self.origin() + API + "/api/video/detail?source=%s&url=%s" % (v["source"], v["id"])}
                   for v in data["videos"] if v["source"] == source and v["id"] in category["videos"]]
        self.ok(results=results[(page - 1) * limit:page * limit], page=page, hasNext=len(results) > page * limit)

    def video_transcode(self):
        """Transcodes a media address with ffmpeg (H.264/AAC MP4) for a session with media access; the file is
        served under /api/video/transcode/ by its job id."""
        with self.server.state.lock:
            self.require_media()
        url = str(self.body().get("url", "")).strip()
        if not re.match(r"https?://", url):
            raise Refused(400, "bad_request", "转码地址无效。")
        job, folder = secrets.token_hex(16), os.path.join(self.server.cache, "transcode")
        os.makedirs(folder, exist_ok=True)
        target = os.path.join(folder, job + ".mp4")
        done = subprocess.run(["ffmpeg", "-v", "error", "-y", "-i", url, "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p",
                               "-c:a", "aac", "-movflags", "+faststart", target + ".partial.mp4"], capture_output=True)
        if done.returncode != 0:
            raise Refused(502, "transcode_failed", "转码失败：" + done.stderr.decode(errors="replace").strip()[-200:])
        os.replace(target + ".partial.mp4", target)
        self.ok(playUrl=self.origin() + API + "/api/video/transcode/%s.mp4" % job, jobId=job, ready=True)
    video_transcode.unlocked = True

    def transcoded(self, job):
        self.file(os.path.join(self.server.cache, "transcode", job + ".mp4"), "video/mp4")
    transcoded.unlocked = True

    # ---- live ----

    def live_source(self, source_id):
        source = next((s for s in self.server.state.data["live"]["sources"] if s["id"] == source_id), None)
        if source is None:
            raise Refused(404, "source_not_found", "直播源不存在。")
        channels = [c for c in self.server.state.data["live"]["channels"] if c["source"] == source_id]
        playlist = "#EXTM3U\n" + "".join("#EXTINF:-1 group-title=\"%s\" tvg-id=\"%s\" tvg-name=\"%s\",%s\n%s%s/api/live/line/%s/%s.m3u8\n"
                                          % (c["group"], c["id"], c["name"], c["name"], self.origin(), API, source_id, digest(c["id"]))
                                          for c in channels)
        return {"id": source_id, "name": source["name"], "identity": digest("identity:" + source_id), "revision": digest(playlist)}, playlist

    def live_catalog(self, source_id=None):
        self.session()
        if source_id is None:
            return self.reply(200, {"success": True, "code": 1, "complete": True,
                                    "sources": [self.live_source(s["id"])[0] for s in self.server.state.data["live"]["sources"]]})
        manifest, playlist = self.live_source(source_id)
        self.reply(200, {"success": True, "code": 1, **manifest, "playlist": playlist})

    def permit(self, channel, line_id):
        return hmac.new(self.server.secret, (channel + "/" + line_id).encode(), hashlib.sha256).hexdigest()

    def live_line(self, source_id, line_id):
        """A line reference resolves, for a session with media access, to a permitted link on the live host."""
        self.require_media()
        channel = next((c for c in self.server.state.data["live"]["channels"] if c["source"] == source_id and digest(c["id"]) == line_id), None)
        if channel is None:
            raise Refused(404, "line_not_found", "直播线路不存在。")
        self.ok(url="%s/pririria_live/play/%s/%s.m3u8?p=%s" % (self.origin(), channel["id"], line_id, self.permit(channel["id"], line_id)))

    def live_media(self, channel, line_id):
        if not hmac.compare_digest(self.query.get("p", ""), self.permit(channel, line_id)):
            raise Refused(403, "permit_invalid", "直播授权无效或已过期。")
        self.hls()

    def hls(self, *_):
        """The HLS stream every live and CCTV link plays, from the made playlist with absolute segment links: a replay
        (begintimeabs) gets it whole, a live link a window of three segments that moves on with the clock and loops."""
        self.server.media_ready.wait()
        with open(os.path.join(self.server.media, "video.m3u8"), encoding="utf-8") as playlist:
            text = playlist.read()
        if "begintimeabs" not in self.query:
            segments = re.findall(r"^(#EXTINF:[^\n]*\n)(video\d+\.ts)$", text, flags=re.M)
            first = int(time.time() // 2)
            text = ("#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:2\n#EXT-X-MEDIA-SEQUENCE:%d\n#EXT-X-DISCONTINUITY-SEQUENCE:%d\n"
                    % (first, first // len(segments)) + "".join(("#EXT-X-DISCONTINUITY\n" if n % len(segments) == 0 and n != first else "")
                                                               + "".join(segments[n % len(segments)]) + "\n" for n in range(first, first + 3)))
        text = re.sub(r"^(video\d+\.ts)$", lambda m: self.origin() + "/media/" + m.group(1), text, flags=re.M)
        self.send(200, text.encode(), "application/vnd.apple.mpegurl")

    def live_config(self):
        sources = [{"name": s["name"], "url": self.origin() + "/haozhui_live/%s.m3u" % s["id"], "userAgent": "", "enabled": True,
                    "referer": "", "origin": "", "cookie": ""} for s in self.server.state.data["live"]["sources"]]
        self.reply(200, {"enabled": True, "liveStartTimeoutMs": 15000, "sources": sources})

    def live_playlist(self, source_id):
        """A third-party style playlist (live_config.json's sources): channel names and direct stream links."""
        channels = [c for c in self.server.state.data["live"]["channels"] if c["source"] == source_id]
        if not channels:
            raise Refused(404, "not_found", "直播源不存在。")
        text = "#EXTM3U\n" + "".join("#EXTINF:-1 group-title=\"%s\",%s\n%s/haozhui_live/%s/%s.m3u8\n"
                                      % (c["group"], c["name"], self.origin(), source_id, c["id"]) for c in channels)
        self.send(200, text.encode(), "audio/x-mpegurl; charset=utf-8")

    # ---- CCTV guide and live (RENLABEX_CCTV_URL) ----

    def cctv_guide(self):
        """A day's guide computed from the channel and date: hourly programmes."""
        channel, day = self.query.get("c", ""), self.query.get("d", "")
        start = int(time.mktime(time.strptime(day, "%Y%m%d")))
        titles = ("新闻直播间", "纪录片", "电视剧", "综艺晚会", "天气预报", "体育新闻")
        rows = [{"title": "%s %s" % (channel.upper(), titles[(hour + len(channel)) % len(titles)]), "startTime": start + hour * 3600,
                 "endTime": start + hour * 3600 + 3600} for hour in range(24)]
        self.reply(200, {"data": {channel: {"list": rows}}})

    def cctv_live(self):
        channel = self.query.get("channel", "")
        match = re.fullmatch(r"pa://cctv_p2p_hd([a-z0-9]+)", channel)
        if not match:
            return self.reply(200, {"ack": "no"})
        self.reply(200, {"ack": "yes", "hls_url": {"hls1": self.origin() + "/cctv/live/%s.m3u8" % match.group(1)}})

    def media(self, name):
        self.server.media_ready.wait()
        kinds = {".mp4": "video/mp4", ".m3u8": "application/vnd.apple.mpegurl", ".ts": "video/mp2t", ".mp3": "audio/mpeg", ".m4a": "audio/mp4"}
        self.file(os.path.join(self.server.media, name), kinds[os.path.splitext(name)[1]])

    # ---- update host ----

    def update_info(self):
        self.reply(200, {**self.server.state.data["update"], "downloadUrl": self.origin() + "/haozhui_update/RenlaBex-setup.exe",
                         "packageSize": 0, "packageSha256": "", "serverDate": time.strftime("%Y-%m-%d"),
                         "startupUnavailableTitle": "", "startupUnavailableMessage": ""})

    def beta_update(self):
        """The beta build given with --beta-package (its size, SHA-256 and modification time); none without it."""
        update, package = self.server.state.data["update"], self.server.beta_package
        if package:
            with open(package, "rb") as built:
                payload = built.read()
            return self.ok(channel="beta", platform="desktop", available=True, versionName=update["versionName"] + ".1",
                           versionCode=update["versionCode"], buildId=time.strftime("%Y%m%d%H%M%S", time.gmtime(os.path.getmtime(package))) + "000",
                           fileName="RenlaBex-beta.exe", packageSize=len(payload), packageSha256=hashlib.sha256(payload).hexdigest(),
                           changelog=update["changelog"])
        self.ok(channel="beta", platform="desktop", available=False, versionName=update["versionName"], versionCode=update["versionCode"],
                buildId="", fileName="", packageSize=0, packageSha256="", changelog=[])

    def beta_package(self):
        if not self.server.beta_package:
            raise Refused(404, "beta_unavailable", "暂无可下载的测试版。")
        self.file(self.server.beta_package, "application/octet-stream")

    def subtitle_model(self, name):
        folder = os.path.join(self.server.cache, "ocr")
        with self.server.ocr_lock:
            if not os.path.isfile(os.path.join(folder, name)):
                generator = os.path.join(HERE, "..", "subtitle-models", "bin", "SubtitleModels.exe")
                if not os.path.isfile(generator):
                    raise Refused(503, "unavailable", "字幕模型尚未生成（先构建 stubs/subtitle-models）。")
                subprocess.run(["mono", generator, folder], check=True, stdout=subprocess.DEVNULL)
        self.file(os.path.join(folder, name), "application/gzip")

    def component(self, name):
        """An optional component or the 斗地主 audio bundle, as 005's build packed them (stubs/components)."""
        self.file(os.path.join(HERE, "..", "components", "bin", name), "application/octet-stream")

    # ---- AI ----

    def answer(self, model, question):
        """The model's stand-in: a short answer computed from the question."""
        text = question.strip() or "（图片）"
        return "【%s 本地替身】你说的是“%s”，共%d个字。" % (model, text[:200], len(text))

    def ai_chat(self):
        self.session()
        body = self.body()
        if body.get("model") not in AI_MODELS or not body.get("messages"):
            raise Refused(400, "bad_request", "AI 请求无效。")
        last = body["messages"][-1]["content"]
        question = last if isinstance(last, str) else " ".join(part.get("text", "") for part in last if isinstance(part, dict))
        self.ok(model=body["model"], content=self.answer(body["model"], question))

    def conversation(self, user, conversation_id):
        found = self.server.state.conversations.get(int(conversation_id))
        if found is None or found["user"] != user["id"]:
            raise Refused(404, "conversation_not_found", "对话不存在或已删除。")
        return found

    @staticmethod
    def conversation_json(found):
        return {k: found[k] for k in ("id", "title", "continuous", "revision", "createdAt", "updatedAt")}

    def revised(self, found, revision):
        if revision != found["revision"]:
            raise Refused(409, "conversation_changed", "对话已在其他设备变化，请刷新后重试。")
        found["revision"] += 1
        found["updatedAt"] = now()

    def conversations(self):
        state = self.server.state
        _, user = self.session()
        if self.command == "POST":
            title = str(self.body().get("title", "")).strip() or "新对话"
            number = state.next_number()
            state.conversations[number] = found = {"id": number, "user": user["id"], "title": title[:40], "continuous": True,
                                                  "revision": 1, "createdAt": now(), "updatedAt": now(), "items": []}
            return self.ok(conversation=self.conversation_json(found))
        before = int(self.query.get("beforeId", "0"))
        mine = sorted((c for c in state.conversations.values() if c["user"] == user["id"] and (before == 0 or c["id"] < before)),
                      key=lambda c: -c["id"])
        page = mine[:20]
        self.ok(conversations=[self.conversation_json(c) for c in page], nextBeforeId=page[-1]["id"] if len(mine) > 20 else 0)

    def conversation_page(self, conversation_id):
        _, user = self.session()
        found = self.conversation(user, conversation_id)
        if self.command == "DELETE":
            del self.server.state.conversations[found["id"]]
            return self.ok()
        before = int(self.query.get("beforeId", "0"))
        items = [i for i in found["items"] if before == 0 or i["id"] < before]
        page = items[-20:]
        self.ok(conversation=self.conversation_json(found), items=page, nextBeforeId=page[0]["id"] if len(items) > 20 else 0)

    def conversation_action(self, conversation_id, action):
        state, body = self.server.state, self.body()
        _, user = self.session()
        found = self.conversation(user, conversation_id)
        if action == "messages":
            done = next((i for i in found["items"] if i["requestId"] == body["requestId"]), None)
            if done is None:
                if body.get("model") not in AI_MODELS:
                    raise Refused(400, "bad_request", "AI 请求无效。")
                self.revised(found, body["revision"])
                question = str(body.get("text", ""))
                done = {"id": state.next_number(), "requestId": body["requestId"], "model": body["model"], "question": question,
                        "reply": self.answer(body["model"], question), "hasImage": bool(body.get("image")), "status": "success",
                        "errorMessage": "", "createdAt": now()}
                found["items"].append(done)
            return self.ok(conversation=self.conversation_json(found), item=done, content=done["reply"], model=done["model"])
        self.revised(found, body["revision"])
        if action == "settings":
            found["continuous"] = bool(body["continuous"])
        else:
            found["items"] = []
        self.ok(conversation=self.conversation_json(found))

    # ---- paid chat, lucky draw ----

    def receipt(self, request):
        return {k: request[k] for k in ("requestId", "conversationId", "model", "state", "fundsState", "reservedUnits",
                                        "chargeUnits", "content", "thinking", "search")} | {
            "reservedText": points_text(request["reservedUnits"]),
            "chargeText": "" if request["chargeUnits"] is None else points_text(request["chargeUnits"]),
            "usage": {"searchCalls": 0}, "sources": []}

    def paid_chat(self, action):
        state, body = self.server.state, self.body()
        _, user = self.session()
        mine = state.paid.setdefault(user["id"], {})
        if action == "catalog":
            return self.ok(enabled=user["paidChat"], vipEligible=state.is_vip(user),
                           models=[{"id": m, "available": user["paidChat"]} for m in PAID_MODELS])
        if action == "wallet":
            active = next((r for r in mine.values() if r["fundsState"] == "held"), None)
            return self.ok(wallet=state.wallet(user), activeRequest=active and self.receipt(active))
        if action == "ledger":
            kind = body.get("kind") or body.get("type") or "all"
            kinds = {"all": None, "topup": {"topup"}, "consumption": {"settle", "release"}, "adjustment": {"reverse", "resume"}}[kind]
            before = int(body.get("beforeSequence") or body.get("before") or 0)
            rows = [r for r in reversed(state.ledger.get(user["id"], []))
                    if (kinds is None or r["kind"] in kinds) and (before == 0 or r["sequence"] < before)]
            return self.ok(items=rows[:20], nextBeforeSequence=rows[19]["sequence"] if len(rows) > 20 else 0)
        if action in ("status", "stop"):
            request = mine.get(str(body.get("requestId", "")))
            if request is None:
                raise Refused(404, "request_not_found", "未找到该收费请求。")
            return self.ok(request=self.receipt(request))
        if action == "recover":
            quote = next((q for q in state.quotes.values() if q["recovery"] == body.get("recovery") and q["user"] == user["id"]), None)
            if quote is None:
                raise Refused(404, "request_not_found", "未找到该收费请求。")
            request = mine.get(quote["requestId"])
            return self.ok(state="completed" if request else "not_committed", request=request and self.receipt(request))
        if action not in ("quote", "send"):
            raise Refused(404, "not_found", "接口不存在。")
        if not user["paidChat"]:
            raise Refused(403, "paid_chat_disabled", "豆包收费聊天暂未开放或已暂停。")
        if not state.is_vip(user):
            raise Refused(403, "vip_required", "发起豆包聊天需要云帆VIP。")
        found = self.conversation(user, body["conversationId"])
        if body.get("revision") != found["revision"]:
            raise Refused(409, "conversation_changed", "对话已在其他设备变化，请刷新后重试。")
        model, reserved = body.get("model"), PAID_MODELS.get(body.get("model"))
        if reserved is None or not str(body.get("text", "")).strip():
            raise Refused(400, "bad_request", "收费请求无效。")
        if action == "quote":
            if user["points"] - user["reserved"] < reserved:
                raise Refused(402, "insufficient_points", "积分不足，请联系客服充值。")
            confirmation = secrets.token_hex(16)
            state.quotes[confirmation] = {"user": user["id"], "requestId": body["requestId"], "model": model, "revision": found["revision"],
                                          "text": body["text"], "reserved": reserved, "recovery": secrets.token_hex(16), "expiresAt": now() + 300}
            quote = state.quotes[confirmation]
            return self.ok(confirmation=confirmation, recovery=quote["recovery"], revision=found["revision"], expiresAt=quote["expiresAt"],
                           omittedTurns=0, omittedImageTurns=0, reservedUnits=reserved, reservedText=points_text(reserved))
        if body["requestId"] in mine:
            return self.ok(request=self.receipt(mine[body["requestId"]]), conversation=self.conversation_json(found))
        quote = state.quotes.get(str(body.get("confirmation", "")))
        if not body.get("confirmed") or quote is None or quote["user"] != user["id"] or quote["expiresAt"] <= now() or \
                any(quote[k] != body.get(k) for k in ("requestId", "model", "revision", "text")):
            raise Refused(409, "quote_changed", "报价已失效，请重新发送以核对。")
        if user["points"] - user["reserved"] < reserved:
            raise Refused(402, "insufficient_points", "积分不足，请联系客服充值。")
        content = self.answer(model, body["text"])
        charge = min(reserved, 50 + len(content))
        user["points"] -= charge
        request = {"requestId": body["requestId"], "conversationId": found["id"], "model": model, "state": "usage_confirmed",
                   "fundsState": "settled", "reservedUnits": reserved, "chargeUnits": charge, "content": content,
                   "thinking": body.get("thinking", "disabled"), "search": bool(body.get("search"))}
        mine[body["requestId"]] = request
        state.add_ledger(user, "settle", charge, deltaUnits=-charge, request={"model": model, "thinking": request["thinking"], "search": request["search"]})
        self.revised(found, found["revision"])
        found["items"].append({"id": state.next_number(), "requestId": body["requestId"], "model": model, "question": body["text"],
                               "reply": content, "hasImage": False, "status": "success", "errorMessage": "", "createdAt": now()})
        self.ok(request=self.receipt(request), conversation=self.conversation_json(found))

    def lucky(self, action):
        state, body = self.server.state, self.body()
        _, user = self.session()
        config = state.data["lucky"]
        draws = state.lucky.setdefault(user["id"], {})
        drawn_today = any(d["day"] == today() for d in draws.values())
        if action == "status":
            return self.ok(epoch=config["epoch"], enabled=True, canDraw=not drawn_today, rules=config["rules"],
                           message="今天已经抽过了，明天再来。" if drawn_today else "今天还可以抽一次。")
        if body.get("epoch") != config["epoch"]:
            raise Refused(409, "epoch_changed", "活动已重置，请刷新。")
        if action == "records":
            before = int(body.get("before") or 0)
            won = [d for d in sorted(draws.values(), key=lambda d: -d["sequence"]) if d["won"] and (before == 0 or d["sequence"] < before)]
            return self.ok(epoch=config["epoch"], items=[self.lucky_json(d) for d in won[:20]],
                           before=won[19]["sequence"] if len(won) > 20 else 0)
        request_id = str(body.get("requestId", ""))
        if action == "recover":
            return self.ok(result=self.lucky_json(draws[request_id])) if request_id in draws else self.ok(missing=True)
        if action != "draw" or not request_id:
            raise Refused(404, "not_found", "接口不存在。")
        if request_id not in draws:
            if drawn_today:
                raise Refused(409, "already_drawn", "今天已经抽过了，明天再来。")
            total = sum(p["weight"] for p in config["prizes"])
            pick = secrets.randbelow(total)
            prize = next(p for p in config["prizes"] if (pick := pick - p["weight"]) < 0)
            draws[request_id] = {"sequence": len(draws) + 1, "day": today(), "won": bool(prize["name"]), "prizeName": prize["name"],
                                 "receipt": "LD%d%06d" % (user["id"], len(draws) + 1), "at": now()}
        self.ok(result=self.lucky_json(draws[request_id]))

    def lucky_json(self, draw):
        config = self.server.state.data["lucky"]
        copy = "疯狂幸运抽 %s，兑奖编号 %s" % (draw["prizeName"], draw["receipt"]) if draw["won"] else ""
        return {"epoch": config["epoch"], "won": draw["won"], "prizeName": draw["prizeName"], "receipt": draw["receipt"],
                "copyText": copy, "message": "", "at": draw["at"]}

    # ---- 消息, 公告栏, customer support and background reports ----

    def customer_support(self):
        self.ok(**self.server.state.data["customerSupport"])

    def announcements(self, board=None):
        """In force now: startAt <= now < endAt (endAt 0 = open). The wait form (no board) answers those published
        since the client started and not shown, holding up to 25 s until there is one."""
        state = self.server.state
        def live():
            return sorted((a for a in state.data["announcements"] if a["startAt"] <= now() and (a["endAt"] == 0 or now() < a["endAt"])),
                          key=lambda a: -a["id"])
        if board:
            self.session()
            return self.ok(items=live())
        since, shown = int(self.query.get("since") or 0), {int(i) for i in self.query.get("shown", "").split(",") if i}
        fresh = lambda: [a for a in live() if a["createdAt"] * 1000 >= since and a["id"] not in shown]
        deadline = time.time() + (25 if self.query.get("wait") == "1" else 0)
        while not fresh() and time.time() < deadline:
            state.lock.wait(deadline - time.time())
        self.ok(items=fresh())

    def announcements_read(self):
        state = self.server.state
        _, user = self.session()
        user["announcementRead"] = max((a["id"] for a in state.data["announcements"]), default=0)
        state.changed(user)
        self.ok()

    def chat(self, action=None):
        """The account's chat with the admins; each message gets the admins' receipt at once."""
        state = self.server.state
        _, user = self.session()
        rows = state.chat.setdefault(user["id"], [])
        if action in ("delivered", "read"):
            self.body()["messageId"]
            return self.ok()
        if self.command == "POST":
            content = str(self.body().get("content", "")).strip()
            if not 1 <= len(content) <= 255:
                raise Refused(400, "invalid_content", "消息内容需为1至255个字。")
            for direction, text in (("user", content), ("admin", "已收到您的消息：“%s”，管理员会尽快回复。" % content[:40])):
                rows.append({"id": state.next_number(), "userId": user["id"], "direction": direction, "content": text,
                             "createdAt": now(), "senderLabel": "" if direction == "user" else "管理员", "displayText": ""})
            state.lock.notify_all()
            return self.ok(message="已发送")
        after = int(self.query.get("afterId") or 0)
        deadline = time.time() + (25 if action == "wait" else 0)
        while not any(m["id"] > after for m in rows) and time.time() < deadline:
            state.lock.wait(deadline - time.time())
        self.ok(items=[m for m in rows if m["id"] > after], latestId=rows[-1]["id"] if rows else 0)

    def activity(self):
        self.session()
        self.ok(seq=int(self.body()["seq"]))

    def playback_status(self):
        self.session()
        self.body()
        self.ok()

    def skip_rules(self):
        state = self.server.state
        if self.command == "GET":
            return self.ok(rules=state.skip_rules)
        self.session()
        body = self.body()
        rule = {"detailUrl": str(body["detailUrl"]), "videoTitle": str(body["videoTitle"]), "openingMs": int(body["openingMs"]),
                "endingMs": int(body["endingMs"]), "updatedAt": now()}
        if not rule["detailUrl"] or rule["openingMs"] < 0 or rule["endingMs"] < 0:
            raise Refused(400, "bad_request", "片头片尾无效。")
        state.skip_rules[:] = [r for r in state.skip_rules if r["detailUrl"] != rule["detailUrl"]] + [rule]
        self.ok(message="片头片尾已保存，观看这部剧的人都会跳过。")

    # ---- 豆包音频生成 ----

    def audio_json(self, record):
        return {k: v for k, v in record.items() if k not in ("wav", "prompt", "user")}

    def audio(self, action):
        """Doubao audio: 2 points a second (200 units), 240 points held while a job runs; the clip is the prompt spoken
        by espeak-ng as a 48 kHz WAV. Submitting needs VIP; paying a shortfall needs the points."""
        state, body = self.server.state, self.body()
        _, user = self.session()
        mine = state.audio.setdefault(user["id"], {})
        request_id = str(body.get("requestId", ""))
        if action == "list":
            before = int(body.get("beforeSequence") or 0)
            rows = [r for r in sorted(mine.values(), key=lambda r: -r["sequence"]) if before == 0 or r["sequence"] < before]
            return self.ok(enabled=True, availableUnits=user["points"] - user["reserved"], reservedUnits=user["reserved"],
                           items=[self.audio_json(r) for r in rows[:20]], nextBeforeSequence=rows[19]["sequence"] if len(rows) > 20 else 0)
        if action == "recover":
            found = mine.get(request_id)
            return self.ok(request=self.audio_json(found) if found else
                           {"requestId": request_id, "title": "", "state": "not_submitted", "message": "原任务未提交，没有扣除积分。"})
        if action in ("submit", "regenerate"):
            if request_id in mine:
                return self.ok(request=self.audio_json(mine[request_id]))
            if not re.fullmatch(r"[0-9a-f-]{36}", request_id):
                raise ValueError("requestId")
            if not state.is_vip(user):
                raise Refused(403, "vip_required", "豆包音频生成需要有效VIP。")
            if action == "regenerate":
                source = mine.get(str(body.get("sourceRequestId", "")))
                if source is None:
                    raise Refused(404, "request_not_found", "原音频不存在或已删除。")
                body = source["prompt"]
            prompt, speed = str(body["prompt"]).strip(), int(body["speed"])
            if not 1 <= len(prompt) <= 3000 or not -50 <= speed <= 100 or not -50 <= int(body["volume"]) <= 100 or not -12 <= int(body["pitch"]) <= 12:
                raise Refused(400, "bad_request", "生成参数无效。")
            if user["points"] - user["reserved"] < 24000:
                raise Refused(402, "insufficient_points", "可用积分不足240积分，请联系客服充值。")
            wav = subprocess.run(["espeak-ng", "-v", "cmn", "-s", str(175 * (100 + speed) // 100), "-p", str(50 + 4 * int(body["pitch"])),
                                  "--stdout", prompt], capture_output=True, check=True).stdout
            pcm = subprocess.run(["ffmpeg", "-v", "error", "-i", "-", "-ar", "48000", "-ac", "1", "-af", "volume=%.2f" % ((100 + int(body["volume"])) / 100),
                                  "-f", "s16le", "-"], input=wav, capture_output=True, check=True).stdout
            out = io.BytesIO()
            with wave.open(out, "wb") as clip:
                clip.setnchannels(1), clip.setsampwidth(2), clip.setframerate(48000), clip.writeframes(pcm)
            wav = out.getvalue()
            seconds = max(1, -(-len(pcm) // (48000 * 2)))
            cost = seconds * 200
            paid = cost <= user["points"]
            if paid:
                user["points"] -= cost
                state.add_ledger(user, "settle", cost, deltaUnits=-cost, request={"model": "doubao-audio", "thinking": "disabled", "search": False})
            mine[request_id] = {"requestId": request_id, "sequence": len(mine) + 1, "title": prompt[:20], "prompt": body,
                                "state": "completed" if paid else "awaiting_payment", "bytes": len(wav),
                                "sha256": hashlib.sha256(wav).hexdigest(), "billableSeconds": seconds, "totalUnits": cost, "canRegenerate": True,
                                "message": "生成完成。" if paid else "积分不足以结算，充值后可补款领取。", "wav": wav}
            state.changed(user)
            return self.ok(request=self.audio_json(mine[request_id]))
        found = mine.get(request_id)
        if found is None:
            raise Refused(404, "request_not_found", "音频不存在或已删除。")
        if action == "pay":
            if found["state"] == "awaiting_payment":
                if user["points"] < found["totalUnits"]:
                    raise Refused(402, "insufficient_points", "积分不足，请联系客服充值后再领取。")
                user["points"] -= found["totalUnits"]
                found.update(state="completed", message="已补款，可以播放和下载。")
                state.changed(user)
            return self.ok(request=self.audio_json(found))
        if action == "delete":
            del mine[request_id]
            return self.ok(deleted=True, requestId=request_id)
        if action != "download" or found["state"] != "completed":
            raise Refused(404, "not_found", "接口不存在。")
        offset = int(body["offset"])
        chunk = found["wav"][offset:offset + 131072]  # base64 of it stays under the pinned replies' 256 KiB
        self.ok(offset=offset, total=found["bytes"], sha256=found["sha256"], data=base64.b64encode(chunk).decode())

    # ---- 直链工具 (the token here, the files host below) ----

    def direct_token(self):
        state = self.server.state
        _, user = self.session()
        action = self.body().get("action")
        if action not in ("list", "upload", "delete"):
            raise Refused(400, "bad_request", "文件操作无效。")
        token = secrets.token_hex(24)
        state.file_tokens[token] = {"user": user["id"], "action": action, "expiresAt": now() + 300}
        self.ok(token=token)

    def direct_files(self, action, file_id=None):
        """The files host: 1 GiB per account, uploads for VIP only; a file is downloaded by its link alone."""
        state = self.server.state
        header = self.headers.get("Authorization", "")
        grant = state.file_tokens.pop(header[6:], None) if header.startswith("Files ") else None
        if grant is None or grant["action"] != action or grant["expiresAt"] <= now():
            raise Refused(401, "unauthorized", "直链授权已失效，请刷新。")
        user = state.users[grant["user"]]
        mine = state.files.setdefault(user["id"], {})
        if action == "upload":
            if not state.is_vip(user):
                raise Refused(403, "vip_required", "上传需要有效VIP。")
            if sum(f["size"] for f in mine.values()) + len(self.raw) > 1 << 30:
                raise Refused(413, "quota_exceeded", "文件超过1GB空间。")
            number = secrets.token_hex(16)
            mine[number] = {"id": number, "name": urllib.parse.unquote(self.headers.get("X-File-Name", "文件"))[:200], "size": len(self.raw),
                            "link": secrets.token_hex(32), "data": self.raw}
        elif action == "delete" and mine.pop(file_id, None) is None:
            raise Refused(404, "file_not_found", "文件不存在或已删除。")
        used = sum(f["size"] for f in mine.values())
        self.ok(total=1 << 30, remaining=(1 << 30) - used, canUpload=state.is_vip(user),
                items=[{"id": f["id"], "name": f["name"], "size": f["size"], "url": "https://www.files-host.example/haozhui_files/d/" + f["link"]}
                       for f in mine.values()])

    def direct_download(self, link):
        found = next((f for files in self.server.state.files.values() for f in files.values() if f["link"] == link), None)
        if found is None:
            raise Refused(404, "not_found", "文件不存在。")
        self.send(200, found["data"], "application/octet-stream",
                  [("Content-Disposition", "attachment; filename*=UTF-8''" + urllib.parse.quote(found["name"]))])

    # ---- 我的歌单, 我的收藏, reading progress ----

    def my_playlists(self, playlist_id=None):
        state = self.server.state
        _, user = self.session()
        mine = state.playlists.setdefault(user["id"], {"revision": 1, "order": [], "lists": {}})
        lists = mine["lists"]
        def detail(found):
            return {"id": found["id"], "name": found["name"], "songs": found["songs"]}
        def named(value):
            name = str(value).strip()
            if not 1 <= len(name) <= 40:
                raise Refused(400, "invalid_name", "歌单名称需为1至40个字。")
            return name
        body = self.body() if self.command == "POST" else {}
        action = body.get("action")
        if playlist_id is None:
            if self.command == "POST":
                if action is None and body["id"] not in lists:
                    lists[body["id"]] = {"id": body["id"], "name": named(body["name"]), "songs": []}
                    mine["order"].append(body["id"])
                elif action == "deleteMany":
                    for number in body["ids"]:
                        lists.pop(number, None)
                    mine["order"] = [i for i in mine["order"] if i in lists]
                elif action == "import":
                    shared = state.shares.get(str(body["code"]))
                    if shared is None:
                        raise Refused(404, "share_not_found", "分享码无效或歌单已不存在。")
                    lists[body["id"]] = {"id": body["id"], "name": shared["name"], "songs": json.loads(json.dumps(shared["songs"]))}
                    mine["order"].append(body["id"])
                elif action == "reorder":
                    if body.get("revision") != mine["revision"] or sorted(body["ids"]) != sorted(mine["order"]):
                        raise Refused(409, "playlist_changed", "歌单已在其他设备变化，请刷新后重试。")
                    mine["order"] = list(body["ids"])
                mine["revision"] += 1
            return self.ok(playlists=[{"id": i, "name": lists[i]["name"], "count": len(lists[i]["songs"])} for i in mine["order"]],
                           revision=mine["revision"])
        found = lists.get(playlist_id)
        if found is None:
            raise Refused(404, "playlist_not_found", "歌单不存在或已删除。")
        if action == "add":
            key = "%s:%s" % (body["song"]["s"], body["song"]["i"])
            added = all(row["key"] != key for row in found["songs"])
            if added:
                found["songs"].append({"key": key, "song": body["song"]})
                mine["revision"] += 1
            return self.ok(added=added)
        if action == "rename":
            found["name"] = named(body["name"])
        elif action == "share":
            code = secrets.token_hex(32)
            state.shares[code] = json.loads(json.dumps(detail(found)))
            return self.ok(shareCode=code, playlist=detail(found))
        elif action == "remove":
            found["songs"] = [row for row in found["songs"] if row["key"] != body["key"]]
        elif action == "reorder":
            if body.get("revision") != mine["revision"] or sorted(body["keys"]) != sorted(row["key"] for row in found["songs"]):
                raise Refused(409, "playlist_changed", "歌单已在其他设备变化，请刷新后重试。")
            found["songs"].sort(key=lambda row: body["keys"].index(row["key"]))
        elif action is not None:
            raise Refused(400, "bad_request", "歌单操作无效。")
        if action is not None:
            mine["revision"] += 1
        self.ok(playlist=detail(found), revision=mine["revision"])

    def my_favorites(self, video=None):
        state = self.server.state
        _, user = self.session()
        rows = state.favorites.setdefault((user["id"], bool(video)), [])
        field, added = "video" if video else "album", None
        if self.command == "POST":
            body = self.body()
            if body.get("action") == "add":
                value = body["video"] if video else body["body"]
                key = value["detailUrl"] if video else "%s:%s:%s" % (value["source"], value["id"] or value["mid"], value["resultType"])
                added = all(row["key"] != key for row in rows)
                if added:
                    rows.insert(0, {"key": key, field: value})
            elif body.get("action") == "remove":
                rows[:] = [row for row in rows if row["key"] != body["key"]]
            else:
                raise Refused(400, "bad_request", "收藏操作无效。")
        self.ok(favorites=rows, **({} if added is None else {"added": added}))

    def read_progress(self):
        """Reading positions per account: operations applied once per (client, seq), rows newest first."""
        state, body = self.server.state, self.body()
        _, user = self.session()
        mine = state.reading.setdefault(user["id"], {"epoch": secrets.token_hex(16), "revision": 0, "rows": {}, "acks": {}})
        client = str(body["client"])
        acked = mine["acks"].get(client, 0)
        for operation in sorted(body.get("operations", []), key=lambda o: o["seq"]):
            if operation["seq"] > acked:
                mine["revision"] += 1
                mine["rows"][operation["key"]] = {"key": operation["key"], "item": operation["item"], "revision": mine["revision"]}
                acked = operation["seq"]
        mine["acks"][client] = acked
        self.ok(epoch=mine["epoch"], revision=mine["revision"], ack=acked,
                items=sorted(mine["rows"].values(), key=lambda row: -row["revision"])[:50])

    # ---- manager ----

    def manager(self):
        _, user = self.session()
        if not user["manager"]:
            raise Refused(403, "forbidden", "当前账号没有管理权限。")
        return user

    def target(self, body):
        state = self.server.state
        user_id, phone = int(body.get("userId") or 0), str(body.get("phone", "")).strip()
        found = state.users.get(user_id) if user_id else state.find_user(phone)
        if found is None or (phone and found["phone"] != phone):
            raise Refused(404, "user_not_found", "未找到该用户。")
        return found

    def manager_users(self, action):
        state, body = self.server.state, self.body()
        manager = self.manager()
        if action == "create":
            phone = str(body.get("phone", "")).strip()
            if not re.fullmatch(r"1\d{10}", phone) or len(str(body.get("password", ""))) < 6:
                raise Refused(400, "bad_request", "请填写11位手机号和至少6位密码。")
            if state.find_user(phone):
                raise Refused(409, "user_exists", "该手机号已注册。")
            state.add_user(state.next_number(), phone, str(body.get("nickname") or phone), str(body["password"]), str(body.get("gender", "")))
            return self.ok(message="已创建用户 " + phone)
        found = self.target(body)
        if action == "lookup":
            return self.ok(user=state.manager_json(found))
        if action == "vip":
            old = found["vipExpireAt"]
            if body["action"] == "extend":
                days = int(body["days"])
                if not 1 <= days <= 3650:
                    raise Refused(400, "bad_request", "天数需为1至3650。")
                found["vipExpireAt"] = max(old, now()) + days * 86400
            elif body["action"] == "forever":
                found["vipExpireAt"] = FOREVER
            elif body["action"] == "cancel":
                found["vipExpireAt"] = 0
            else:
                raise ValueError("action")
            found.update(vipChannel="manager", vipBy=manager["nickname"])
            state.vip_history.append({"id": "h%d" % (len(state.vip_history) + 1), "userId": found["id"], "phone": found["phone"],
                                      "nickname": found["nickname"], "time": now(), "action": body["action"],
                                      "days": int(body.get("days") or 0), "oldVipExpireAt": old, "newVipExpireAt": found["vipExpireAt"]})
            state.changed(found)
            return self.ok(user=state.manager_json(found))
        if action == "reset-password":
            if len(str(body.get("password", ""))) < 6:
                raise Refused(400, "bad_request", "密码至少6位。")
            found["password"] = digest(str(body["password"]))
            return self.ok(message="已重置 %s 的密码" % found["phone"])
        if action == "delete":
            del state.users[found["id"]]
            state.changed(found)
            return self.ok(message="已删除用户 " + found["phone"])
        raise Refused(404, "not_found", "接口不存在。")

    def vip_history(self):
        state = self.server.state
        self.manager()
        offset = max(0, int(self.query.get("offset", "0")))
        rows = list(reversed(state.vip_history))
        items = [{**r, "userExists": r["userId"] in state.users} for r in rows[offset:offset + 20]]
        self.ok(items=items, nextOffset=offset + 20 if len(rows) > offset + 20 else -1)

    def manager_points(self, action):
        state, body = self.server.state, self.body()
        self.manager()

        def user_row(user):
            return {"userId": user["id"], "nickname": user["nickname"], "phoneTail": user["phone"][-4:],
                    "vipExpireAt": user["vipExpireAt"] if state.is_vip(user) else 0}
        if action in ("lookup", "preview", "ledger"):
            found = self.target(body)
        if action == "lookup":
            return self.ok(user=user_row(found), wallet=state.wallet(found))
        if action == "preview":
            yuan = int(body["amountYuan"])
            if body.get("operationType") != "topup" or not 10 <= yuan <= 100:
                raise Refused(400, "bad_request", "请输入10至100之间的整数元金额。")
            operation = "topup-%d-%s" % (found["id"], secrets.token_hex(8))
            confirmation = secrets.token_hex(16)
            state.topups[confirmation] = {"operationId": operation, "user": found["id"], "yuan": yuan,
                                          "recovery": secrets.token_hex(16), "receipt": None}
            return self.ok(summary={"action": "topup", "user": user_row(found), "amountYuan": yuan, "units": yuan * 10000,
                                    "amountText": points_text(yuan * 10000)},
                           operationId=operation, recovery=state.topups[confirmation]["recovery"], confirmation=confirmation)
        if action == "confirm":
            topup = state.topups.get(str(body.get("preview", "")))
            if topup is None or not body.get("confirm"):
                raise Refused(409, "preview_expired", "预览已失效，请重新查询。")
            if topup["receipt"] is None:
                found = state.users[topup["user"]]
                found["points"] += topup["yuan"] * 10000
                state.add_ledger(found, "topup", topup["yuan"] * 10000, deltaUnits=topup["yuan"] * 10000)
                topup["receipt"] = {"kind": "topup", "id": topup["operationId"], "amountYuan": topup["yuan"],
                                    "units": topup["yuan"] * 10000, "unitsText": points_text(topup["yuan"] * 10000)}
            return self.ok(receipt=topup["receipt"])
        if action == "recover":
            topup = next((t for t in state.topups.values() if t["recovery"] == body.get("recovery")), None)
            if topup is None:
                raise Refused(404, "not_found", "未找到该订单。")
            return self.ok(operationId=topup["operationId"], state="completed" if topup["receipt"] else "not_committed",
                           receipt=topup["receipt"])
        if action == "ledger":
            kind = body.get("operationType") or "all"
            before = int(body.get("beforeSequence") or 0)
            rows = [{**r, "id": r["id"]} for r in reversed(state.ledger.get(found["id"], []))
                    if (kind == "all" or r["kind"] == kind or (kind == "consumption" and r["kind"] in ("settle", "release")))
                    and (before == 0 or r["sequence"] < before) and r["kind"] in ("topup", "settle", "release", "reverse", "resume")]
            return self.ok(user=user_row(found), items=rows[:20], nextBeforeSequence=rows[19]["sequence"] if len(rows) > 20 else 0)
        raise Refused(404, "not_found", "接口不存在。")

    # ---- sync: 播放记录's cloud copy, 我听的/我看的, search history, source order ----

    def synced(self, user, kind, **empty):
        """The account's copy of one synced list: this run's epoch, its revision and each client's last applied seq."""
        return self.server.state.sync.setdefault((user["id"], kind), {"epoch": secrets.token_hex(16), "revision": 0, "acks": {}, **empty})

    @staticmethod
    def fresh(mine, body):
        """The request's operations not applied before for its client, in seq order, and the client's ack past them."""
        client = str(body["client"])
        acked = mine["acks"].get(client, 0)
        operations = [op for op in sorted(body["operations"], key=lambda op: int(op["seq"])) if int(op["seq"]) > acked]
        mine["acks"][client] = max([acked] + [int(op["seq"]) for op in operations])
        return operations, mine["acks"][client]

    def play_history(self, sync=None):
        """An upload merges by key (the later updatedAt wins); both routes answer the merged list, newest first."""
        _, user = self.session()
        rows = self.synced(user, "history", rows={})["rows"]
        for item in self.body()["items"] if sync else []:
            if item["key"] not in rows or int(item["updatedAt"]) >= int(rows[item["key"]]["updatedAt"]):
                rows[item["key"]] = item
        self.ok(items=sorted(rows.values(), key=lambda item: -int(item["updatedAt"])))

    def progress(self, kind):
        """我听的 (listen) and 我看的 (watch): puts and deletes by key; the reply holds the 50 newest rows."""
        _, user = self.session()
        mine = self.synced(user, kind, rows={})
        operations, ack = self.fresh(mine, self.body())
        for op in operations:
            mine["revision"] += 1
            if op["kind"] == "put":
                mine["rows"][op["key"]] = {"key": op["key"], "item": op["item"], "revision": mine["revision"]}
            else:
                mine["rows"].pop(op["key"], None)
        rows = sorted(mine["rows"].values(), key=lambda row: (-int(row["item"]["updatedAt"]), -row["revision"]))[:50]
        self.ok(epoch=mine["epoch"], revision=mine["revision"], ack=ack, items=[{"key": r["key"], "item": r["item"]} for r in rows])

    def search_history(self):
        """Per scope (video, live, music): add puts the keyword in front (one per identity: trimmed, ASCII lowered), delete drops it, clear empties the scope."""
        _, user = self.session()
        mine = self.synced(user, "search", items=[])
        operations, ack = self.fresh(mine, self.body())
        identity = lambda text: re.sub("[A-Z]", lambda m: m.group().lower(), text.strip())
        for op in operations:
            mine["revision"] += 1
            mine["items"] = [i for i in mine["items"] if i["scope"] != op["scope"] or op["kind"] != "clear" and identity(i["keyword"]) != identity(op["keyword"])]
            if op["kind"] == "add" and op["keyword"].strip():
                mine["items"].insert(0, {"scope": op["scope"], "keyword": op["keyword"].strip(), "revision": mine["revision"]})
        self.ok(epoch=mine["epoch"], revision=mine["revision"], ack=ack, items=mine["items"])

    def source_order(self):
        """站点排序 per scope (music, video): an order made on an older revision than the stored one loses, a conflict."""
        _, user = self.session()
        body = self.body()
        mine = self.synced(user, "source-order", orders={})
        operations, ack = self.fresh(mine, body)
        conflicts = []
        for op in operations:
            current = mine["orders"].get(op["scope"])
            if current and current["revision"] > int(op["base"]):
                conflicts.append(op["scope"])
                continue
            mine["revision"] += 1
            mine["orders"][op["scope"]] = {"ids": list(op["ids"]), "revision": mine["revision"], "client": str(body["client"]), "seq": int(op["seq"])}
        self.ok(epoch=mine["epoch"], revision=mine["revision"], ack=ack, orders=mine["orders"], conflicts=conflicts)

    def skip_rule_delete(self):
        """Removes the shared opening/ending rule of a show, named by its detail address."""
        state = self.server.state
        self.session()
        detail = str(self.body()["detailUrl"])
        if not any(r["detailUrl"] == detail for r in state.skip_rules):
            raise Refused(404, "rule_not_found", "这部剧没有片头片尾规则。")
        state.skip_rules[:] = [r for r in state.skip_rules if r["detailUrl"] != detail]
        self.ok(message="片头片尾已删除。")

    # ---- 斗地主 coins, diagnostics ----

    def doudizhu_coins(self):
        """The account's coin balance (data.json's doudizhuCoins to start): profile reads it; leaving or abandoning
        a table changes nothing, as the stand-in deals no paid rounds."""
        state, body = self.server.state, self.body()
        _, user = self.session()
        coins = state.coins.setdefault(user["id"], state.data["doudizhuCoins"])
        kind, request_id = str(body.get("kind", "")), str(body.get("requestId", ""))
        if kind == "profile":
            return self.ok(accepted=True, requestId=request_id, nickname=user["nickname"], coins=coins)
        if kind not in ("abandon", "online.leave"):
            raise Refused(400, "unsupported", "暂不支持该金币操作。")
        self.ok(accepted=True, requestId=request_id, coins=coins)

    def diagnostics(self):
        """Keeps an uploaded diagnostic log under a new id (a line in the stand-in's log) and answers its size in bytes."""
        state = self.server.state
        _, user = self.session()
        text = str(self.body()["text"])
        if not text.strip():
            raise Refused(400, "bad_request", "日志内容为空。")
        log_id = "D%d" % state.next_number()
        state.diagnostics[log_id] = {"user": user["id"], "text": text, "at": now()}
        sys.stderr.write("diagnostic %s %s %d\n" % (log_id, user["phone"], len(text.encode())))
        self.ok(logId=log_id, size=len(text.encode()))

    # ---- novels ----

    def novels(self, action):
        books = self.server.state.data["novels"]
        if self.query.get("source") != "fanqie":
            raise Refused(400, "source_unknown", "小说来源无效。")
        if action == "search":
            keyword = self.query.get("q", "").strip()
            if not keyword:
                raise Refused(400, "keyword_required", "请输入书名或作者。")
            found = [b for b in books if keyword in b["title"] or keyword in b["author"]]
            start = int(self.query.get("cursor") or 0)
            return self.ok(items=[{"id": b["id"], "title": b["title"], "author": b["author"]} for b in found[start:start + 20]],
                           next=str(start + 20) if len(found) > start + 20 else "")
        book = next((b for b in books if b["id"] == self.query.get("book")), None)
        if book is None:
            raise Refused(404, "book_not_found", "书籍不存在。")
        if action == "catalog":
            return self.ok(items=[{"id": c["id"], "title": c["title"], "available": True} for c in book["chapters"]])
        chapter = next((c for c in book["chapters"] if c["id"] == self.query.get("chapter")), None)
        if chapter is None:
            raise Refused(404, "chapter_not_found", "章节不存在。")
        self.ok(book=book["id"], chapter=chapter["id"], title=chapter["title"], text=chapter["text"])

    # ---- music ----

    def song_row(self, song, source):
        # 酷狗 finds a song by its hash (32 hex characters), made from the song as the singer ids are
        key, ident = ("hash", digest(song["id"])[:32]) if source == "kg" else ("mid" if source == "qq" else "id", song["id"])
        return {"id": ident, "mid": song["id"], "name": song["name"], "singer": song["singer"], "album": song["album"],
                **({"hash": ident} if source == "kg" else {}),
                "album_id": digest(song["album"])[:12], "singer_id": digest(song["singer"])[:12], "singer_mid": digest(song["singer"])[:12],
                "duration": 5, "pic": "",
                "url": "/v2/music/api/?type=%s_url&%s=%s" % (source, key, ident),
                "url_lrc": "/v2/music/api/?type=%s_lrc&id=%s" % (source, song["id"])}

    def music_reply(self, source, value):
        self.reply(200, {"success": True, "source": source, "data": json.dumps(value, ensure_ascii=False)})

    def music_rows(self, source, kind, keyword="", ids=None, album="", singer=""):
        songs = self.server.state.data["songs"]
        found = [s for s in songs if (ids is None or s["id"] in ids) and (not keyword or keyword in s["name"] or keyword in s["singer"]
                 or keyword in s["album"]) and (not album or digest(s["album"])[:12] == album) and (not singer or digest(s["singer"])[:12] == singer)]
        if kind == "album":
            return [{"album_id": digest(a)[:12], "name": a, "singer": next(s["singer"] for s in found if s["album"] == a)}
                    for a in dict.fromkeys(s["album"] for s in found)]
        if kind == "artist":
            return [{"singer_id": digest(a)[:12], "name": a} for a in dict.fromkeys(s["singer"] for s in found)]
        if kind == "mv":
            return [{"vid": s["id"], "name": s["name"], "singer": s["singer"], "singer_id": digest(s["singer"])[:12],
                     "url": "/v2/music/api/?type=%s_mv&id=%s" % (source, s["id"])} for s in found if s.get("mv")]
        return [self.song_row(s, source) for s in found] if kind == "song" else []

    @staticmethod
    def paged(rows, page, limit):
        limit = limit or 30
        pages = max(1, (len(rows) + limit - 1) // limit)
        return {"page": page, "pages": pages, "total": len(rows), "data": rows[(page - 1) * limit:page * limit]}

    def music_search(self):
        q = self.query
        keyword = q.get("keyword", "").strip()
        if not keyword:
            raise Refused(400, "keyword_required", "请输入搜索关键词。")
        self.music_reply(q.get("source", ""), self.paged(self.music_rows(q.get("source", ""), q.get("type", "song"), keyword),
                                                         max(1, int(q.get("page") or 1)), int(q.get("limit") or 30)))

    def music_ids(self):
        source = self.query.get("source", "")
        self.music_reply(source, {"data": self.music_rows(source, "song", ids=self.query.get("ids", "").split(","))})

    def music_detail(self):
        q = self.query
        source, kind, section, item = q.get("source", ""), q.get("kind", ""), q.get("section") or "songs", q.get("id", "")
        page, limit = max(1, int(q.get("page") or 1)), int(q.get("limit") or 30)
        rows = self.music_rows(source, {"songs": "song", "mvs": "mv"}.get(section, ""), album=item if kind == "album" else "",
                               singer=item if kind == "artist" else "") if kind in ("album", "artist") else []
        if section == "songs" and (kind, source) in {("artist", "wyy"), ("artist", "qq"), ("artist", "kg"), ("user", "xmla"), ("user", "qmkg")}:
            return self.music_reply(source, {"latestWorks": True, "order": "latest", "source": source, "kind": kind, "id": item,
                                             "section": "songs", "page": page, "pagesize": limit, "total": len(rows),
                                             "data": rows[(page - 1) * limit:page * limit]})
        self.music_reply(source, {"data": rows[:min(100, page * limit)]})

    def music_catalog(self):
        self.music_reply(self.query.get("source", ""), {"page": 1, "pages": 1, "data": []})

    def upstream_query(self):
        query = {k: v[-1] for k, v in urllib.parse.parse_qs(str(self.body().get("query", "")).split("?")[-1]).items()}
        source, _, kind = query.get("type", "").partition("_")
        song = next((s for s in self.server.state.data["songs"] if s["id"] in (query.get("id"), query.get("mid"))
                     or digest(s["id"])[:32] == query.get("hash", "").lower()), None)
        return query, source, kind, song

    def music_upstream(self):
        query, source, kind, song = self.upstream_query()
        if kind == "lrc" and song:
            return self.music_reply(source, {"lyric": "[00:00.00]%s - %s\n[00:02.00]%s" % (song["name"], song["singer"], song["album"])})
        if kind in ("song_qn", "song_info") and song:
            return self.music_reply(source, {"data": [{**self.song_row(song, source), "qn": ["4M"]}] if kind == "song_info" else ["4M"]})
        if kind in ("album_list", "album_info"):
            return self.music_reply(source, {**self.paged(self.music_rows(source, "song", album=query.get("id") or query.get("mid", "")),
                                                          max(1, int(query.get("page") or 1)), int(query.get("limit") or 30))})
        if kind == "playlist":
            found = next((p for p in self.server.state.data["playlists"] if p["id"] == query.get("id")), None)
            if found is None:
                raise Refused(404, "playlist_not_found", "歌单不存在。")
            rows = self.music_rows(source, "song", ids=found["songs"])
            return self.music_reply(source, {"name": found["name"], "total": len(rows), "data": rows})
        if kind.endswith("search"):
            found = self.music_rows(source, {"search": "song", "album_search": "album", "singer_search": "artist"}.get(kind, ""),
                                    query.get("name", "").strip() or "-")
            return self.music_reply(source, self.paged(found, max(1, int(query.get("page") or 1)), int(query.get("limit") or 30)))
        raise Refused(404, "unsupported", "暂不支持该音乐查询。")

    def music_resolve(self):
        self.require_media()
        _, source, kind, song = self.upstream_query()
        if kind not in ("url", "mv") or song is None or kind == "mv" and not song.get("mv"):
            raise Refused(404, "song_not_found", "歌曲不存在或暂时无法播放。")
        self.reply(200, {"success": True, "url": self.origin() + "/media/" + song["mv" if kind == "mv" else "media"]})

    def music_recognize(self):
        """The recognition engine's stand-in: matches the clip's pitch (zero crossings of 8 kHz
        mono 16-bit PCM) against each song's."""
        body = self.body()
        if body.get("format") != "pcm_s16le" or body.get("sampleRate") != 8000 or body.get("channels") != 1:
            raise Refused(400, "bad_request", "识别音频格式无效。")
        pitch = crossings(base64.b64decode(body["audio"]))
        self.server.media_ready.wait()
        items = [{"id": s["id"], "source": "wyy", "name": s["name"], "singer": s["singer"], "album": s["album"]}
                 for s in self.server.state.data["songs"] if abs(self.server.song_pitch(s["media"]) - pitch) < 0.05 * pitch]
        self.ok(matched=bool(items), items=items)

    # ---- music: AI analysis, its speech, share links ----

    def music_analysis(self):
        """The AI's stand-in for a song's analysis: plain sentences, one a line, made from the song and lyrics sent."""
        self.session()
        body = self.body()
        name, singer, album = (str(body.get(k) or "").strip() for k in ("name", "singer", "album"))
        if not name:
            raise Refused(400, "bad_request", "歌曲信息不完整。")
        lines = [l.strip() for l in str(body.get("lyrics") or "").splitlines() if l.strip() and l.strip() != "没有歌词。"]
        others = ["《%s》" % s["name"] for s in self.server.state.data["songs"] if s["singer"] == singer and s["name"] != name]
        text = ["《%s》由%s演唱%s。" % (name, singer or "佚名歌手", "，收录在专辑《%s》中" % album if album else ""),
                "歌词共%d行、%d个字，第一句是“%s”。" % (len(lines), sum(map(len, lines)), lines[0]) if lines else "这首歌没有歌词，适合专心听旋律。"]
        text += ["最后一句“%s”收住了全曲。" % lines[-1]] if len(lines) > 1 else []
        text += ["%s的其他作品还有%s。" % (singer, "、".join(others))] if others else []
        self.ok(title="AI分析：%s - %s" % (name, singer) if singer else "AI分析：" + name, analysis="\n".join(text),
                cached=False, audioUrl="", provider="本地替身")

    def music_tts(self):
        """Reads the text aloud: espeak-ng's speech as mp3, in base64."""
        self.session()
        text = str(self.body().get("text") or "").strip()
        if not 1 <= len(text) <= 5000:
            raise Refused(400, "bad_request", "朗读内容无效。")
        speech = subprocess.run(["espeak-ng", "-v", "cmn", "--stdout", text], capture_output=True, check=True).stdout
        audio = subprocess.run(["ffmpeg", "-v", "error", "-i", "-", "-c:a", "libmp3lame", "-b:a", "48k", "-f", "mp3", "-"],
                               input=speech, capture_output=True, check=True).stdout
        self.ok(audio=base64.b64encode(audio).decode(), format="mp3", cached=False)

    def music_share(self):
        """A 汽水 short link (https://qishui.douyin.com/s/<code>) to the full playlist link its code names in data.json."""
        match = re.fullmatch(r"https://qishui\.douyin\.com/s/([A-Za-z0-9]+)/?", self.query.get("url", ""))
        found = next((p for p in self.server.state.data["playlists"] if match and p.get("share") == match.group(1)), None)
        if found is None:
            raise Refused(404, "share_not_found", "分享链接已失效或不存在。")
        self.ok(url="https://music.douyin.com/share/playlist?playlist_id=" + found["id"])

    # ---- clock sync (好追时钟's settings, projects and records across devices) ----

    def clock_sync(self):
        """Applies a device's pending edits (one made on an older revision than the server's loses, a conflict) and
        answers the entries changed after its cursor, 100 a page."""
        state = self.server.state
        _, user = self.session()
        body = self.body()
        clock = state.clock.setdefault(user["id"], {"revision": 0, "entries": {}})
        conflicts, ack = [], 0
        for op in body["operations"]:
            ack = max(ack, int(op["seq"]))
            current = clock["entries"].get(op["key"])
            if current and current["revision"] > int(op["base"]):
                conflicts.append(op["key"])
                continue
            clock["revision"] += 1
            clock["entries"][op["key"]] = {"revision": clock["revision"], "value": op.get("value")}
        after = int(body["after"]) if body.get("epoch") == state.clock_epoch else 0
        changed = sorted((entry["revision"], key) for key, entry in clock["entries"].items() if entry["revision"] > after)
        page = changed[:100]
        more = len(changed) > len(page)
        self.ok(epoch=state.clock_epoch, cursor=page[-1][0] if more else clock["revision"], revision=clock["revision"], ack=ack,
                entries={key: clock["entries"][key] for _, key in page}, conflicts=conflicts, more=more)

    def clock_sound(self, action):
        """A custom timer sound under its SHA-256: kept on upload, given back on download."""
        self.session()
        body = self.body()
        sounds = self.server.state.clock_sounds
        if action == "upload":
            if hashlib.sha256(base64.b64decode(body["data"])).hexdigest() != body["hash"]:
                raise Refused(400, "hash_mismatch", "音效校验失败。")
            sounds[body["hash"]] = body["data"]
            return self.ok()
        if body["hash"] not in sounds:
            raise Refused(404, "sound_not_found", "音效不存在。")
        self.ok(data=sounds[body["hash"]])

    # ---- clock sounds (downloads host) ----

    def clock_file(self, path):
        self.server.clock_ready.wait()
        folder = os.path.join(self.server.cache, "clock")
        if path == "manifest.json":
            return self.file(os.path.join(folder, "manifest.json"), "application/json; charset=utf-8")
        path = urllib.parse.unquote(path)
        if path not in CLOCK_TEXTS:
            raise Refused(404, "not_found", "文件不存在。")
        self.file(os.path.join(folder, path), "audio/mpeg")

    # ---- test administration ----

    def test_admin(self, action):
        state = self.server.state
        expected = self.server.admin_token
        if not expected or not hmac.compare_digest(self.headers.get("X-Test-Admin-Token", ""), expected):
            raise Refused(404, "not_found", "接口不存在。")
        body = self.body()
        if action == "code":
            return self.ok(code=state.codes[(body["purpose"], body["phone"])]["code"])
        if action == "user":
            if state.find_user(body["username"]):
                raise Refused(409, "user_exists", "该账号已存在。")
            user = state.add_user(state.next_number(), body["username"], body.get("nickname", body["username"]), body["password"])
            return self.ok(user=state.manager_json(user))
        user = state.find_user(body["username"])
        if user is None:
            raise Refused(404, "user_not_found", "未找到该用户。")
        if action == "vip":
            user["vipExpireAt"] = int(body["vipExpireAt"])
        elif action == "points":
            user["points"] += int(body["units"])
            state.add_ledger(user, "topup", int(body["units"]), deltaUnits=int(body["units"]))
        elif action == "paid-chat":
            user["paidChat"] = bool(body["enabled"])
        elif action == "manager":
            user["manager"] = bool(body["enabled"])
        elif action == "ban":
            user["ban"] = {"until": int(body["until"]), "message": str(body["message"])} if body.get("until") else None
        elif action == "chat":
            state.chat.setdefault(user["id"], []).append({"id": state.next_number(), "userId": user["id"], "direction": "admin",
                                                          "content": str(body["content"]), "createdAt": now(), "senderLabel": "管理员", "displayText": ""})
        else:
            raise Refused(404, "not_found", "接口不存在。")
        state.changed(user)
        self.ok(user=state.manager_json(user))

    # ---- vbus.cc ----

    def vbus_reply(self, data, status=200, code=1):
        self.reply(status, {"code": code, "data": data})

    def vbus_user(self, token):
        uid = self.server.state.vbus_tokens.get(token)
        if uid is None:
            raise VBusRefused(401, "请先登录声音巴士。")
        return uid

    def vbus_program_json(self, program):
        state = self.server.state
        owner = next((u for u in state.vbus["users"] if u["uid"] == program["uid"]), {"username": ""})
        album = next((a for a in state.vbus["albums"] if a["album_id"] == program.get("album_id")), None)
        return {"program_id": program["program_id"], "uid": program["uid"], "program_name": program["program_name"],
                "content": program["content"], "username": owner["nickname"], "third_party_url": program.get("third_party_url", ""),
                "file_path": "https://vbus.cc/program/get-source/" + program["program_id"],
                "tags": [{"tag_name": t} for t in program.get("tags", [])],
                "albums": [{"album_id": album["album_id"], "album_name": album["album_name"]}] if album else []}

    def vbus_album_json(self, album):
        count = sum(1 for p in self.server.state.vbus["programs"] if p.get("album_id") == album["album_id"])
        return {**album, "program_count": count}

    def vbus_get(self, path):
        state, q = self.server.state, self.query
        page = max(1, int(q.get("page") or 1))
        programs, albums = state.vbus["programs"], state.vbus["albums"]

        def listed(rows, key, shape):
            return self.vbus_reply({key: [shape(r) for r in rows[(page - 1) * 20:page * 20]]})
        if path == "search":
            keyword = q.get("q", "").strip()
            if q.get("type") == "album":
                return listed([a for a in albums if keyword in a["album_name"]], "albums", self.vbus_album_json)
            return listed([p for p in programs if keyword in p["program_name"] or keyword in p["content"]], "programs", self.vbus_program_json)
        if path == "album/program":
            return listed([p for p in programs if p.get("album_id") == q.get("album_id")], "programs", self.vbus_program_json)
        if path == "user/program":
            return listed([p for p in programs if p["uid"] == q.get("uid")], "programs", self.vbus_program_json)
        if path == "user/album":
            return listed([a for a in albums if a["uid"] == q.get("uid")], "albums", self.vbus_album_json)
        if path in ("user/attitude", "user/collection"):
            return listed([], "programs", self.vbus_program_json)
        if path == "program/list":
            order = sorted(programs, key=lambda p: -int(p["program_id"])) if q.get("type") == "new" else programs
            return listed(order, "programs", self.vbus_program_json)
        if path == "user/profile":
            user = next((u for u in state.vbus["users"] if u["uid"] == q.get("uid")), None)
            if user is None:
                raise VBusRefused(404, "用户不存在")
            return self.vbus_reply({"user": {"uid": user["uid"], "username": user["nickname"], "group_name": user["group_name"],
                                             "program_count": sum(1 for p in programs if p["uid"] == user["uid"]),
                                             "album_count": sum(1 for a in albums if a["uid"] == user["uid"]), "created": user["created"]}})
        if path == "program/item":
            program = next((p for p in programs if p["program_id"] == q.get("program_id")), None)
            if program is None:
                raise VBusRefused(404, "节目不存在")
            return self.vbus_reply({"program": self.vbus_program_json(program)})
        if path == "album/item":
            album = next((a for a in albums if a["album_id"] == q.get("album_id")), None)
            if album is None:
                raise VBusRefused(404, "专辑不存在")
            return self.vbus_reply({"album": self.vbus_album_json(album)})
        raise VBusRefused(404, "接口不存在")

    def vbus_post(self, path):
        state = self.server.state
        fields, files = self.form()
        if path == "user/login":
            user = next((u for u in state.vbus["users"] if u["username"] == fields.get("username")), None)
            if user is None or not hmac.compare_digest(user["password"], fields.get("password", "")):
                return self.vbus_reply("账号或密码错误。", code=0)
            token = secrets.token_hex(20)
            state.vbus_tokens[token] = user["uid"]
            return self.vbus_reply({"token": token, "uid": user["uid"], "username": user["nickname"]})
        uid = self.vbus_user(fields.get("token", ""))
        if not re.fullmatch(r"(program|album)/(create|update|delete)", path):
            raise VBusRefused(404, "接口不存在")
        kind, verb = path.split("/")
        rows = state.vbus[kind + "s"]
        key = kind + "_id"
        if verb == "create":
            state.vbus_next += 1
            row = {key: str(state.vbus_next), "uid": uid}
            rows.append(row)
        else:
            row = next((r for r in rows if r[key] == fields.get(key)), None)
            if row is None or row["uid"] != uid:
                raise VBusRefused(404, "不存在或无权操作")
        if verb == "delete":
            if fields.get("confirm") != "1":
                raise VBusRefused(400, "请确认删除")
            rows.remove(row)
            return self.vbus_reply({"message": "已删除", key: row[key]})
        if kind == "album":
            row.update(album_name=fields.get("album_name", "").strip(), album_description=fields.get("album_description", ""))
        else:
            upload = files.get("upload_file")
            if upload and hashlib.sha1(upload[1]).hexdigest() != fields.get("file_hash"):
                raise VBusRefused(400, "文件校验失败")
            row.update(program_name=fields.get("program_name", "").strip(), content=fields.get("content", ""),
                       album_id=fields.get("album_id", ""), tags=[t for t in fields.get("tag", "").split(",") if t],
                       third_party_url=fields.get("third_party_url", ""))
            if upload:
                name = "vbus-%s%s" % (row[key], os.path.splitext(upload[0])[1])
                with open(os.path.join(self.server.media, name), "wb") as out:
                    out.write(upload[1])
                row["media"] = name
        if not row.get(kind + "_name"):
            rows.remove(row)
            raise VBusRefused(400, "名称不能为空")
        self.vbus_reply({"message": "已保存", key: row[key]})

    def vbus_api(self, path):
        try:
            self.vbus_get(path) if self.command == "GET" else self.vbus_post(path)
        except VBusRefused as refusal:
            self.reply(refusal.status, {"code": 0, "data": {"message": str(refusal)}})

    def vbus_source(self, program_id):
        program = next((p for p in self.server.state.vbus["programs"] if p["program_id"] == program_id), None)
        if program is None:
            raise Refused(404, "not_found", "节目不存在")
        # The media is served here, on loopback, which the client refuses (its own check, kept): a
        # program resolves to 未获取到声音巴士播放地址 rather than to an address on the real host.
        location = program.get("third_party_url") or self.origin() + "/media/" + program.get("media", "")
        self.send(302, b"", "text/plain", [("Location", location)])


class VBusRefused(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


# Routes that touch no state run outside the lock (they may wait for media or model files).
for action in (Handler.clock_file, Handler.music_recognize, Handler.hls, Handler.live_media, Handler.cctv_guide, Handler.cctv_live, Handler.media, Handler.update_info, Handler.subtitle_model, Handler.component, Handler.live_config, Handler.live_playlist):
    action.unlocked = True

ROUTES = [
    ("POST", r"/api/auth/login", Handler.login),
    ("POST", r"/api/auth/refresh", Handler.refresh_token),
    ("GET", r"/api/me", Handler.me),
    ("GET", r"/api/account/watch", Handler.watch),
    ("*", r"/api/account/profile", Handler.profile),
    ("POST", r"/api/auth/(register)-code", Handler.send_code),
    ("POST", r"/api/auth/password-(reset)-code", Handler.send_code),
    ("POST", r"/api/auth/register", Handler.register),
    ("POST", r"/api/auth/password-reset", Handler.password_reset),
    ("POST", r"/api/heartbeat", Handler.heartbeat),
    ("GET", r"/api/account/secondary-devices", Handler.secondary_devices),
    ("GET", r"/api/manager/users", Handler.manager_list),
    ("POST", r"/api/manager/secondary-devices(?:/(extend|update|cancel))?", Handler.manager_secondary_devices),
    ("POST", r"/api/manager/vip-transfer/(preview|confirm)", Handler.vip_transfer),
    ("POST", r"/api/media-usage/begin", Handler.media_usage),
    ("GET", r"/api/search", Handler.search),
    ("GET", r"/api/search/stream", Handler.search_stream),
    ("POST", r"/api/clock/sync", Handler.clock_sync),
    ("POST", r"/api/clock/sound/(upload|download)", Handler.clock_sound),
    ("GET", r"/api/video/search", Handler.video_search),
    ("GET", r"/api/video/detail|/video/detail", Handler.video_detail),
    ("GET", r"/play/resource\.html", Handler.play_page),
    ("GET", r"/api/video/categories", Handler.video_categories),
    ("GET", r"/api/video/catalog", Handler.video_catalog),
    ("POST", r"/api/video/transcode", Handler.video_transcode),
    ("GET", r"/api/video/transcode/([a-f0-9]{32})\.mp4", Handler.transcoded),
    ("GET", r"/api/live/catalog", Handler.live_catalog),
    ("GET", r"/api/live/catalog/([A-Za-z0-9_-]{1,64})", Handler.live_catalog),
    ("POST", r"/api/live/line/([A-Za-z0-9_-]{1,64})/([a-f0-9]{64})\.m3u8", Handler.live_line),
    ("GET", r"/pririria_live/play/([A-Za-z0-9_-]{1,64})/([a-f0-9]{64})\.m3u8", Handler.live_media),
    ("GET", r"/haozhui_live/([A-Za-z0-9_-]{1,64})\.m3u", Handler.live_playlist),
    ("GET", r"/haozhui_live/([A-Za-z0-9_-]{1,64})/([A-Za-z0-9_-]{1,64})\.m3u8|/cctv/live/([a-z0-9]+)\.m3u8", Handler.hls),
    ("GET", r"/epg/getEpgInfoByChannelNew", Handler.cctv_guide),
    ("GET", r"/api2/live\.do", Handler.cctv_live),
    ("GET", r"/media/([A-Za-z0-9_-]+\.(?:mp4|m3u8|ts|mp3|m4a))", Handler.media),
    ("GET", r"/haozhui_update/desktop_latest\.json", Handler.update_info),
    ("GET", r"/api/update/beta", Handler.beta_update),
    ("GET", r"/api/update/beta/package", Handler.beta_package),
    ("GET", r"/haozhui_update/live_config\.json", Handler.live_config),
    ("GET", r"/haozhui_update/(ocr-[A-Za-z0-9_.-]+\.gz)", Handler.subtitle_model),
    ("GET", r"/update/(component-[a-z]+-[a-f0-9]{64}\.(?:gz|zip))", Handler.component),
    ("GET", r"/pririria_update/(doudizhu-audio-windows-[a-f0-9]{64}\.bundle)", Handler.component),
    ("POST", r"/api/ai/chat", Handler.ai_chat),
    ("*", r"/api/ai/conversations", Handler.conversations),
    ("*", r"/api/ai/conversations/(\d+)", Handler.conversation_page),
    ("POST", r"/api/ai/conversations/(\d+)/(messages|settings|clear)", Handler.conversation_action),
    ("POST", r"/api/ai/paid/([a-z]+)", Handler.paid_chat),
    ("POST", r"/api/lucky/([a-z]+)", Handler.lucky),
    ("POST", r"/api/manager/users/(lookup|vip|reset-password|delete|create)", Handler.manager_users),
    ("GET", r"/api/manager/vip-history", Handler.vip_history),
    ("POST", r"/api/manager/ai-points/([a-z]+)", Handler.manager_points),
    ("GET", r"/api/novels/(search|catalog|chapter)", Handler.novels),
    ("GET", r"/api/customer-support", Handler.customer_support),
    ("GET", r"/api/announcements(?:/(board))?", Handler.announcements),
    ("POST", r"/api/announcements/read", Handler.announcements_read),
    ("*", r"/api/chat/messages(?:/(wait|delivered|read))?", Handler.chat),
    ("POST", r"/api/activity/current", Handler.activity),
    ("POST", r"/api/playback/status", Handler.playback_status),
    ("*", r"/api/playback-skip-rules", Handler.skip_rules),
    ("POST", r"/api/playback-skip-rules/delete", Handler.skip_rule_delete),
    ("GET", r"/api/history", Handler.play_history),
    ("POST", r"/api/history/(sync)", Handler.play_history),
    ("POST", r"/api/progress/(listen|watch)", Handler.progress),
    ("POST", r"/api/search-history/sync", Handler.search_history),
    ("POST", r"/api/source-order/sync", Handler.source_order),
    ("POST", r"/api/doudizhu/coins", Handler.doudizhu_coins),
    ("POST", r"/api/diagnostics", Handler.diagnostics),
    ("POST", r"/api/ai/audio/([a-z]+)", Handler.audio),
    ("POST", r"/api/direct-files/token", Handler.direct_token),
    ("GET", r"/haozhui_files/api/(list)", Handler.direct_files),
    ("POST", r"/haozhui_files/api/(upload)", Handler.direct_files),
    ("POST", r"/haozhui_files/api/(delete)/([a-f0-9]{32})", Handler.direct_files),
    ("GET", r"/haozhui_files/d/([a-f0-9]{64})", Handler.direct_download),
    ("*", r"/api/my-playlists(?:/([A-Za-z0-9_-]{1,64}))?", Handler.my_playlists),
    ("*", r"/api/my-(video-)?favorites", Handler.my_favorites),
    ("POST", r"/api/read-progress/sync", Handler.read_progress),
    ("GET", r"/api/music/search", Handler.music_search),
    ("GET", r"/api/music/id", Handler.music_ids),
    ("GET", r"/api/music/detail", Handler.music_detail),
    ("GET", r"/api/music/official-catalog", Handler.music_catalog),
    ("POST", r"/api/music/upstream", Handler.music_upstream),
    ("POST", r"/api/music/resolve", Handler.music_resolve),
    ("POST", r"/api/music/recognize", Handler.music_recognize),
    ("POST", r"/api/music/analysis", Handler.music_analysis),
    ("POST", r"/api/music/tts", Handler.music_tts),
    ("GET", r"/api/music/share", Handler.music_share),
    ("GET", r"/haozhui_clock/([^?#]+)", Handler.clock_file),
    ("POST", r"/test-admin/([a-z-]+)", Handler.test_admin),
    ("*", r"/api/v1/([a-z]+/?[a-z]*)", Handler.vbus_api),
    ("GET", r"/program/get-source/([A-Za-z0-9_-]{1,200})", Handler.vbus_source),
]


# What each clock sound file says (the clock composes 现在 + time of day + hour + minute).
CLOCK_TEXTS = {**{"整点/%d.mp3" % h: "%d点整" % h for h in range(24)}, **{"时/%d.mp3" % h: "%d点" % h for h in range(24)},
               **{"分/%02d.mp3" % m: "%d分" % m for m in range(1, 60)}, "音效/信息提示音3.mp3": "",
               **{"音效/%s.mp3" % w: w for w in ("现在", "凌晨", "清晨", "早上", "上午", "中午", "下午", "晚上")}}


def crossings(pcm):
    """Zero crossings per sample of 16-bit little-endian PCM: a pitch measure."""
    samples = array.array("h", pcm[:len(pcm) // 2 * 2])
    if sys.byteorder == "big":
        samples.byteswap()
    return sum(1 for a, b in zip(samples, samples[1:]) if (a < 0) != (b < 0)) / max(1, len(samples))


def make_clock(folder, ready):
    """The clock's 116 announcement files, spoken by espeak-ng and encoded to mp3, and their manifest."""
    files = []
    for path, text in CLOCK_TEXTS.items():
        target = os.path.join(folder, path)
        if not os.path.isfile(target):
            os.makedirs(os.path.dirname(target), exist_ok=True)
            source = ["-f", "lavfi", "-i", "sine=frequency=880:duration=0.3"] if not text else ["-i", "-"]
            speech = subprocess.run(["espeak-ng", "-v", "cmn", "--stdout", text], capture_output=True, check=True).stdout if text else b""
            subprocess.run(["ffmpeg", "-v", "error", "-y"] + source + ["-c:a", "libmp3lame", "-b:a", "32k", "-f", "mp3", target + ".partial"],
                           input=speech, check=True)
            os.replace(target + ".partial", target)
        with open(target, "rb") as sound:
            payload = sound.read()
        files.append({"path": path, "size": len(payload), "sha256": hashlib.sha256(payload).hexdigest()})
    with open(os.path.join(folder, "manifest.json"), "w", encoding="utf-8") as manifest:
        json.dump({"version": "1", "files": files}, manifest, ensure_ascii=False)
    ready.set()


def make_media(folder, ready):
    """Small media made once with ffmpeg: an mp4, an HLS playlist with segments, an mp3, an m4a and an 11-minute mp4."""
    os.makedirs(folder, exist_ok=True)
    video = ["-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=6", "-f", "lavfi", "-i", "sine=frequency=440:duration=6"]
    tone = ["-f", "lavfi", "-i", "sine=frequency=523:duration=5"]
    jobs = {"video.mp4": video + ["-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-movflags", "+faststart"],
            "video.m3u8": video + ["-c:v", "libx264", "-pix_fmt", "yuv420p", "-g", "50", "-c:a", "aac", "-f", "hls", "-hls_time", "2",
                                   "-hls_list_size", "0", "-hls_segment_filename", os.path.join(folder, "video%d.ts")],
            "song.mp3": tone + ["-c:a", "libmp3lame", "-b:a", "128k"],
            "song.m4a": ["-f", "lavfi", "-i", "sine=frequency=659:duration=5", "-c:a", "aac", "-b:a", "128k"],
            # an 11-minute episode (each second a keyframe), long enough for opening/ending skip rules
            "long.mp4": ["-f", "lavfi", "-i", "testsrc=size=160x120:rate=1:duration=660", "-f", "lavfi", "-i",
                         "sine=frequency=440:sample_rate=8000:duration=660", "-c:v", "libx264", "-g", "1", "-pix_fmt", "yuv420p",
                         "-c:a", "aac", "-b:a", "16k", "-movflags", "+faststart"]}
    for name, arguments in jobs.items():
        target = os.path.join(folder, name)
        if not os.path.isfile(target):
            partial = os.path.join(folder, "partial-" + name)
            subprocess.run(["ffmpeg", "-v", "error", "-y"] + arguments + [partial], check=True)
            if name.endswith(".m3u8"):
                with open(partial, encoding="utf-8") as written, open(target, "w", encoding="utf-8") as out:
                    out.write(written.read())
                os.remove(partial)
            else:
                os.replace(partial, target)
    ready.set()


def main():
    parser = argparse.ArgumentParser(description="Local stand-in for the RenlaBex business server.")
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--data", default=os.path.join(HERE, "data.json"))
    parser.add_argument("--cache", default=os.environ.get("RENLABEX_STUB_CACHE") or
                        os.path.join(os.environ.get("XDG_CACHE_HOME") or os.path.expanduser("~/.cache"), "renlabex-stubs"))
    parser.add_argument("--test-admin-token", default="")
    parser.add_argument("--beta-package", default="", help="a file /api/update/beta offers as a beta installer")
    parser.add_argument("--verbose", action="store_true")
    options = parser.parse_args()
    with open(options.data, encoding="utf-8") as source:
        data = json.load(source)
    server = ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    server.daemon_threads = True
    server.state, server.admin_token, server.verbose = State(data), options.test_admin_token, options.verbose
    server.beta_package = options.beta_package
    server.secret = secrets.token_bytes(32)
    # media-128k: the songs at the 128 kbps their quality (标准) is checked against; a folder made at 64 kbps is left alone.
    server.cache, server.media, server.ocr_lock = options.cache, os.path.join(options.cache, "media-128k"), threading.Lock()
    server.media_ready, server.clock_ready, pitches = threading.Event(), threading.Event(), {}
    threading.Thread(target=make_media, args=(server.media, server.media_ready), daemon=True).start()
    threading.Thread(target=make_clock, args=(os.path.join(options.cache, "clock"), server.clock_ready), daemon=True).start()

    def song_pitch(name):
        if name not in pitches:
            pcm = subprocess.run(["ffmpeg", "-v", "error", "-i", os.path.join(server.media, name), "-f", "s16le", "-ac", "1",
                                  "-ar", "8000", "-"], capture_output=True, check=True).stdout
            pitches[name] = crossings(pcm)
        return pitches[name]
    server.song_pitch = song_pitch
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(options.cache, "server-chain.crt"), os.path.join(options.cache, "server.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    print("listening https://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
