"""Shared helpers: the built programs in out/ (build.py), an install made by the installer, the
engine run as StudioWindow.Work runs it, recitations made with ffmpeg, and X windows found by the
names Mono gives them (a control's text). Run under an X display (xvfb-run)."""
import json
import os
import subprocess
import time

import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
OUT = os.path.join(ROOT, "out")
VERSION = "1.1.0-preview.2"
SNIPPET = ("import os,runpy,sys; p=sys.argv.pop(1); sys.path.insert(0,os.path.dirname(p)); "
           "sys.argv[0]=p; runpy.run_path(p,run_name='__main__')")


def run_setup(*args, cwd=None, env=None, setup_dir=OUT):
    return subprocess.run(["mono", os.path.join(setup_dir, "MelretroSetup.exe"), *args], cwd=cwd,
                          env=env, capture_output=True, text=True, timeout=600)


@pytest.fixture(scope="session")
def install(tmp_path_factory):
    """(install folder, result of the first --prepare)."""
    root = str(tmp_path_factory.mktemp("install") / "Melretro Studio")
    return root, run_setup("--prepare", root)


def engine(root, action, request):
    """The engine's JSON lines and exit code, started as StudioWindow.Work starts it."""
    runtime = os.path.join(root, "runtime-" + VERSION)
    command = ["mono", os.path.join(runtime, "python", "python.exe"), "-I", "-B", "-c", SNIPPET,
               os.path.join(root, "app-" + VERSION, "engine", "desktop_engine.py"), action,
               "--data", os.path.join(root, "data"), "--model", os.path.join(root, "models", "turbo"),
               "--scratch", os.path.join(root, "scratch"),
               "--ffmpeg", os.path.join(runtime, "ffmpeg", "ffmpeg.exe"),
               "--ffprobe", os.path.join(runtime, "ffmpeg", "ffprobe.exe")]
    done = subprocess.run(command, input=json.dumps(request).encode(), capture_output=True,
                          timeout=600)
    return [json.loads(line) for line in done.stdout.decode().splitlines()], done.returncode


def result(root, action, request):
    messages, code = engine(root, action, request)
    assert code == 0 and messages[-1]["type"] == "result", messages
    return messages[-1]["data"]


def recitation(path, lines, bursts=None):
    """An audio file of tone bursts (1.2 s) parted by 0.6 s of silence, with lines as its lyrics
    tag, one burst a line unless bursts says how many."""
    parts, labels = [], ""
    for index in range(len(lines) if bursts is None else bursts):
        parts += ["anullsrc=r=44100:cl=mono:d=0.6[z%d]" % index,
                  "sine=frequency=330:sample_rate=44100:duration=1.2[s%d]" % index]
        labels += "[z%d][s%d]" % (index, index)
    graph = ";".join(parts) + ";%sconcat=n=%d:v=0:a=1[out]" % (labels, labels.count("["))
    subprocess.run(["ffmpeg", "-v", "error", "-y", "-filter_complex", graph, "-map", "[out]",
                    "-metadata", "lyrics=" + "\n".join(lines), str(path)], check=True)
    return str(path)


def windows():
    """{window name: window id} of the X display's windows."""
    ids = subprocess.run(["xdotool", "search", "--name", "."], capture_output=True,
                         text=True).stdout.split()
    names = {}
    for window in ids:
        name = subprocess.run(["xdotool", "getwindowname", window], capture_output=True,
                              text=True).stdout.rstrip("\n")
        names.setdefault(name, window)
    return names


def wait_window(name, seconds=60):
    deadline = time.time() + seconds
    while time.time() < deadline:
        found = windows().get(name)
        if found:
            return found
        time.sleep(0.5)
    raise AssertionError("no window named %r; windows: %s" % (name, sorted(windows())))


def click(name):
    subprocess.run(["xdotool", "mousemove", "--window", wait_window(name), "8", "8", "click", "1"],
                   check=True)
