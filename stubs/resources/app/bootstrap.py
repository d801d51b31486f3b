"""Stand-in for the Urban Rotor simulator engine (the real bundle's Python server and web UI, MuJoCo, ArduPilot SITL).

It serves the app's status and stop API and a plain page on 127.0.0.1:8766, and ends when asked with its token
or when the --parent process has ended, as the window's process group would end it on Windows.
"""
import argparse
import asyncio
import os
import secrets
import time

from aiohttp import web

BUILD = "9.0.0"  # the Version of Urban Rotor.exe, to three parts
PAGE = "Urban Rotor : moteur local de remplacement.\n\nLe simulateur lui-même (interface, MuJoCo, ArduPilot SITL) n’est pas présent ici.\n"


def alive(pid):
    if pid is None:
        return True
    try:
        os.kill(pid, 0)
    except ProcessLookupError:
        return False
    except PermissionError:
        pass
    return True


def wait_for_job(parent):
    ready = os.environ.get("FENVERIO_JOB_READY_FILE")
    if not ready:
        return
    while not os.path.exists(ready):
        if not alive(parent):
            raise SystemExit(1)
        time.sleep(0.05)
    os.remove(ready)


async def serve(parent):
    token = secrets.token_hex(16)
    stopping = asyncio.Event()

    async def status(request):
        return web.json_response({"appId": "fenverio.unified", "build": BUILD, "token": token})

    async def stop(request):
        if request.headers.get("X-Simulator-Token") != token:
            raise web.HTTPForbidden()
        stopping.set()
        return web.json_response({"stopping": True})

    async def page(request):
        return web.Response(text=PAGE)

    app = web.Application()
    app.add_routes([web.get("/api/app/status", status), web.post("/api/app/stop", stop), web.get("/", page)])
    runner = web.AppRunner(app)
    await runner.setup()
    await web.TCPSite(runner, "127.0.0.1", 8766).start()
    print("Moteur local de remplacement sur http://127.0.0.1:8766", flush=True)
    while not stopping.is_set() and alive(parent):
        try:
            await asyncio.wait_for(stopping.wait(), 0.5)
        except asyncio.TimeoutError:
            pass
    await runner.cleanup()


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--bundle", required=True)
    parser.add_argument("--parent", type=int)
    args = parser.parse_args()
    wait_for_job(args.parent)
    asyncio.run(serve(args.parent))


if __name__ == "__main__":
    main()
