#!/usr/bin/env python3
"""Stand-in for the companion app, which creates the accounts that ClearPost Native edits.

It adds one account row to the program's SQLite store, creating the schema (src/schema.sql) first
if the program has never run. It stores no password: type it in Settings > Accounts... and Save.

    python3 stubs/add_account.py --email alice@example.test --name "Alice Example" \
        --imap-host localhost --imap-port 993 --smtp-host localhost --smtp-port 465
"""
import argparse
import os
import sqlite3
import uuid

here = os.path.dirname(os.path.abspath(__file__))
data_home = os.environ.get("XDG_DATA_HOME") or os.path.join(os.path.expanduser("~"), ".local", "share")

parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
parser.add_argument("--email", required=True)
parser.add_argument("--name", required=True)
parser.add_argument("--username", help="login name; the email address when left out")
parser.add_argument("--imap-host", required=True)
parser.add_argument("--imap-port", type=int, default=993)
parser.add_argument("--smtp-host", required=True)
parser.add_argument("--smtp-port", type=int, default=465)
parser.add_argument("--db", default=os.path.join(data_home, "ClearpostNative", "clearpost-native.db"))
args = parser.parse_args()

os.makedirs(os.path.dirname(os.path.abspath(args.db)), exist_ok=True)
with open(os.path.join(here, "..", "src", "schema.sql"), encoding="utf-8") as schema:
    script = schema.read()
db = sqlite3.connect(args.db)
db.executescript(script)
account_id = uuid.uuid4().hex
db.execute(
    "INSERT INTO accounts (id, email, name, username, imap_host, imap_port, smtp_host, smtp_port) VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
    (account_id, args.email, args.name, args.username or args.email, args.imap_host, args.imap_port, args.smtp_host, args.smtp_port),
)
db.commit()
db.close()
print(f"Added account {args.name} <{args.email}> ({account_id}) to {args.db}")
