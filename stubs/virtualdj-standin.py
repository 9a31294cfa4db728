#!/usr/bin/env python3
"""STAND-IN for VirtualDJ with the DJ Connector bridge plugin loaded (VirtualDJ can't run here).

Start it by hand and leave it running; stop it with Ctrl+C. While the bridge file is installed in
VirtualDJ's Plugins64/AutoStart, it answers each command file that VirtualDjBridgeTransport writes
with a result file, computed from the state of its own two decks. Paths are the ones AppPaths
computes on Linux.
"""
import os
import time

HOME = os.path.expanduser("~")
DATA = os.environ.get("XDG_DATA_HOME", "")
if not (DATA.startswith("/") and os.path.isdir(DATA)):  # .NET skips a folder that does not exist
    DATA = os.path.join(HOME, ".local", "share")
PRODUCT = os.path.join(DATA, "CydaRo Software", "CydaRo DJ Connector")
COMMAND = os.path.join(PRODUCT, "virtualdj-dj-connector-command.txt")
RESULT = os.path.join(PRODUCT, "virtualdj-dj-connector-result.txt")
BRIDGE = os.path.join(HOME, "Documents", "VirtualDJ", "Plugins64", "AutoStart", "DORNEVAN Bunny DJ Connector Bridge.dll")

decks = {1: {"state": "stopped", "track": 1, "volume": 100}, 2: {"state": "stopped", "track": 1, "volume": 100}}


def apply(lines):
    """Returns (request id, outcome, status line) for one command file's lines."""
    request = lines[1] if len(lines) > 1 else ""
    if len(lines) < 5 or lines[0] != "CYDARO_DJ_CONNECTOR_COMMAND_V1":
        return request, "bad-header", "The command file is not a DJ Connector command."
    if lines[2] not in ("1", "2"):
        return request, "bad-deck", f"There is no deck {lines[2]}."
    number, action = int(lines[2]), lines[3]
    deck = decks[number]
    if action == "play-pause":
        deck["state"] = "paused" if deck["state"] == "playing" else "playing"
    elif action == "advance":
        deck["track"] += 1
        deck["state"] = "paused"
    elif action == "stop":
        deck["state"] = "stopped"
    elif action == "volume":
        try:
            deck["volume"] = max(0, min(100, int(lines[4])))
        except ValueError:
            return request, "bad-value", f"The volume {lines[4]} is not a number."
    else:
        return request, "unknown-action", f"VirtualDJ does not know the action {action}."
    return request, "ok", f"Deck {number} {deck['state']}, track {deck['track']}, volume {deck['volume']}%."


def main():
    print(f"VirtualDJ stand-in watching {COMMAND}", flush=True)
    while True:
        if os.path.exists(BRIDGE) and os.path.exists(COMMAND):
            try:
                with open(COMMAND, encoding="utf-8") as file:
                    lines = file.read().split("\n")
                os.remove(COMMAND)
            except OSError:
                time.sleep(0.02)
                continue
            request, outcome, status = apply(lines)
            temporary = RESULT + ".tmp"
            with open(temporary, "w", encoding="utf-8", newline="\n") as file:
                file.write(f"CYDARO_DJ_CONNECTOR_RESULT_V1\n{request}\n{outcome}\n{status}\n")
            os.replace(temporary, RESULT)
            print(f"{lines[3] if len(lines) > 3 else '?'} -> {outcome}: {status}", flush=True)
        time.sleep(0.03)


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        pass
