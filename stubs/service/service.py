#!/usr/bin/python3
"""STAND-IN for the product's Python protection service, which cannot be had here.

Serves the routes the dashboard window calls, over HTTPS with Flask's adhoc certificate:
  service.py --ssl --adhoc --host 127.0.0.1 --port 5443
Its data lives in the folder named by PELDAREX_DATA (default: data/ beside this script):
  license/          licence files; GET /api/license/folder names it
  quarantine/       quarantined files
  quarantine.json   {"<file name>": "<original path>"} for each quarantined file
  threats.jsonl     the threat event log, one JSON event a line
The licence check stays in force: activation and import are always refused.
"""
import argparse
import json
import os
import shutil
from datetime import datetime

from flask import Flask, jsonify, request

VERSION = "stand-in 1.0"
DATA = os.path.abspath(os.environ.get("PELDAREX_DATA") or os.path.join(os.path.dirname(os.path.abspath(__file__)), "data"))
LICENSE_DIR = os.path.join(DATA, "license")
QUARANTINE_DIR = os.path.join(DATA, "quarantine")
QUARANTINE_INDEX = os.path.join(DATA, "quarantine.json")
THREAT_LOG = os.path.join(DATA, "threats.jsonl")

app = Flask(__name__)

PAGE = """<!doctype html>
<html><head><title>Peldarex</title></head>
<body>
<h1>Peldarex protection</h1>
<p>Service version {version}</p>
<button id="reportsBtn">Reports</button>
<a href="#" data-info="about">About</a>
</body></html>
"""


def refused(error, status, **extra):
    return jsonify(error=error, http_status=status, **extra), status


def read_index():
    if not os.path.exists(QUARANTINE_INDEX):
        return {}
    with open(QUARANTINE_INDEX, encoding="utf-8") as f:
        return json.load(f)


def write_index(index):
    with open(QUARANTINE_INDEX, "w", encoding="utf-8") as f:
        json.dump(index, f, indent=2)


@app.get("/")
def page():
    return PAGE.format(version=VERSION)


@app.get("/api/health")
def health():
    return jsonify(status="ok", version=VERSION)


@app.get("/api/license/status")
def license_status():
    files = sorted(os.listdir(LICENSE_DIR)) if os.path.isdir(LICENSE_DIR) else []
    return jsonify(licensed=False, status="not activated", folder=LICENSE_DIR, files=files)


@app.post("/api/license/activate")
def license_activate():
    body = request.get_json(silent=True) or {}
    if not str(body.get("license_code", "")).strip():
        return refused("license_code_required", 400)
    return refused("license_activation_refused", 403)


@app.post("/api/license/update")
def license_update():
    if "file" not in request.files:
        return refused("license_file_required", 400)
    return refused("license_file_refused", 403, file=request.files["file"].filename)


@app.get("/api/license/folder")
def license_folder():
    os.makedirs(LICENSE_DIR, exist_ok=True)
    return jsonify(folder=LICENSE_DIR)


@app.get("/api/quarantine")
def quarantine():
    index = read_index()
    items = []
    for name in sorted(index):
        path = os.path.join(QUARANTINE_DIR, name)
        if os.path.isfile(path):
            stat = os.stat(path)
            mtime = datetime.fromtimestamp(stat.st_mtime).strftime("%Y-%m-%d %H:%M:%S")
            items.append(dict(name=name, size=stat.st_size, mtime=mtime, path=index[name]))
    return jsonify(items=items)


@app.post("/api/quarantine/<name>/<action>")
def quarantine_action(name, action):
    index = read_index()
    path = os.path.join(QUARANTINE_DIR, name)
    if action not in ("keep", "restore", "delete") or name not in index or not os.path.isfile(path):
        return refused("not_found", 404)
    if action == "restore":
        os.makedirs(os.path.dirname(index[name]) or ".", exist_ok=True)
        shutil.move(path, index[name])
    elif action == "delete":
        os.remove(path)
    if action != "keep":
        del index[name]
        write_index(index)
    return jsonify(ok=True, name=name, action=action)


@app.get("/api/threats")
def threats():
    limit = request.args.get("limit", 100, type=int)
    heartbeats = request.args.get("include_heartbeats", "1") not in ("0", "false")
    events = []
    if os.path.exists(THREAT_LOG):
        with open(THREAT_LOG, encoding="utf-8") as f:
            events = [json.loads(line) for line in f if line.strip()]
    if not heartbeats:
        events = [e for e in events if e.get("event_type") != "heartbeat"]
    return jsonify(events=events[-limit:] if limit > 0 else [])


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--ssl", action="store_true")
    parser.add_argument("--adhoc", action="store_true")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=5443)
    args = parser.parse_args()
    app.run(host=args.host, port=args.port, ssl_context="adhoc" if args.ssl and args.adhoc else None)
