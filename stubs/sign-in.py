#!/usr/bin/env python3
"""Stand-in for the sign-in service whose tokens this program trusts. It checks no password: it
prints an HS256 token for the given user id and permissions, signed with the Authentication
settings of src/appsettings.json.

Usage: python3 stubs/sign-in.py <user id> [permission ...]
"""
import base64
import hashlib
import hmac
import json
import os
import sys
import time


def encode(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def main():
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    settings_path = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "appsettings.json")
    with open(settings_path, encoding="utf-8") as f:
        settings = json.load(f)["Authentication"]
    payload = {
        "sub": sys.argv[1],
        "permission": sys.argv[2:],
        "iss": settings["Issuer"],
        "aud": settings["Audience"],
        "exp": int(time.time()) + 3600,
    }
    header = {"alg": "HS256", "typ": "JWT"}
    signing_input = encode(json.dumps(header).encode()) + "." + encode(json.dumps(payload).encode())
    signature = hmac.new(settings["Key"].encode(), signing_input.encode(), hashlib.sha256).digest()
    print(signing_input + "." + encode(signature))


main()
