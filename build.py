#!/usr/bin/env python3
"""Builds out/: MelretroSetup.exe with resources.zip beside it, and out/downloads, the folder that
the installer's asset lock names by file:// URLs. Needs the packages the README lists and
`npm install` run once (for quran-json). Tracked files are left as they were."""
import hashlib
import json
import os
import shutil
import subprocess
import zipfile

ROOT = os.path.dirname(os.path.abspath(__file__))
OUT = os.path.join(ROOT, "out")
WORK = os.path.join(OUT, "build")
DOWNLOADS = os.path.join(OUT, "downloads")
STUBS = os.path.join(ROOT, "stubs")
QURAN = os.path.join(ROOT, "node_modules", "quran-json", "dist")
FONT = "/usr/share/fonts/opentype/fonts-hosny-amiri/AmiriQuran.ttf"
# quran-json's ten translations: file suffix, language as the Studio lists it, text direction.
LANGUAGES = {"bn": ("البنغالية", "ltr"), "zh": ("الصينية", "ltr"), "en": ("الإنجليزية", "ltr"),
             "es": ("الإسبانية", "ltr"), "fr": ("الفرنسية", "ltr"), "id": ("الإندونيسية", "ltr"),
             "ru": ("الروسية", "ltr"), "sv": ("السويدية", "ltr"), "tr": ("التركية", "ltr"),
             "ur": ("الأردية", "rtl")}


def run(*args, **options):
    subprocess.run(args, check=True, **options)


def digest(path):
    with open(path, "rb") as stream:
        return hashlib.sha256(stream.read()).hexdigest()


def make_zip(path, entries):
    """entries: {name in the zip: source file path or bytes}. Fixed dates keep the hash stable."""
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as archive:
        for name, source in sorted(entries.items()):
            if isinstance(source, str):
                with open(source, "rb") as stream:
                    source = stream.read()
            info = zipfile.ZipInfo(name, (2026, 1, 1, 0, 0, 0))
            info.compress_type = zipfile.ZIP_DEFLATED
            info.external_attr = 0o644 << 16
            archive.writestr(info, source)
    return path


def tree(folder, prefix):
    return {prefix + os.path.relpath(os.path.join(top, name), folder).replace(os.sep, "/"):
            os.path.join(top, name)
            for top, _, names in os.walk(folder) for name in names if not name.endswith(".pyc")}


def asset(path):
    return {"name": os.path.basename(path), "url": "file://" + path,
            "sha256": digest(path), "size": os.path.getsize(path)}


def write_json(path, value):
    with open(path, "w", encoding="utf-8") as stream:
        json.dump(value, stream, ensure_ascii=False)


def make_data(folder):
    os.makedirs(os.path.join(folder, "translations"))
    with open(os.path.join(QURAN, "quran.json"), encoding="utf-8") as stream:
        quran = json.load(stream)
    write_json(os.path.join(folder, "arabic.json"), {"surahs": [
        {"id": s["id"], "name": s["name"], "verses": [v["text"] for v in s["verses"]]}
        for s in quran]})
    for code, (language, direction) in LANGUAGES.items():
        with open(os.path.join(QURAN, "quran_%s.json" % code), encoding="utf-8") as stream:
            book = json.load(stream)
        write_json(os.path.join(folder, "translations", code + ".json"), {
            "name": "quran-json 3.1.2", "language": language, "direction": direction,
            "verses": [{"surah": s["id"], "ayah": v["id"], "text": v["translation"]}
                       for s in book for v in s["verses"]]})
    shutil.copyfile(FONT, os.path.join(folder, "Hafs_20.ttf"))


def main():
    shutil.rmtree(OUT, ignore_errors=True)
    os.makedirs(WORK)
    os.makedirs(DOWNLOADS)
    studio = os.path.join(WORK, "app")
    run("dotnet", "build", "-nologo", "-v", "q", "-c", "Release", "-o", studio,
        os.path.join(ROOT, "001_MelretroRelease", "Melretro.csproj"))
    shutil.copytree(os.path.join(ROOT, "001_MelretroRelease", "engine"),
                    os.path.join(studio, "engine"))
    run("gcc", "-shared", "-fPIC", "-O2", "-o", os.path.join(studio, "libwinmm.so"),
        os.path.join(STUBS, "winmm", "winmm.c"))
    data = os.path.join(WORK, "data")
    make_data(data)

    # The runtime Python: the managed launcher, and the ._pth that puts Debian's standard
    # library and the site-packages beside it on sys.path.
    launcher = os.path.join(WORK, "python.exe")
    run("mcs", "-nologo", "-out:" + launcher, os.path.join(STUBS, "python", "Launcher.cs"))
    paths = subprocess.run(["/usr/bin/python3", "-I", "-c", "import sys; print(*filter(None, sys.path))"],
                           check=True, capture_output=True, text=True).stdout.split()
    python = make_zip(os.path.join(DOWNLOADS, "python.zip"), {
        "python.exe": launcher, "python.exe._pth": "\n".join(paths + [".", "site-packages", ""]).encode()})
    ffmpeg = make_zip(os.path.join(DOWNLOADS, "ffmpeg-stand-in.zip"), {
        "ffmpeg-stand-in/bin/" + name: os.path.join(STUBS, "ffmpeg", name)
        for name in ("ffmpeg.exe", "ffprobe.exe")})
    wheels = [make_zip(os.path.join(DOWNLOADS, package + "-0+stand.in-py3-none-any.whl"),
                       tree(os.path.join(STUBS, package), package + "/"))
              for package in ("faster_whisper", "ctranslate2", "onnxruntime")]
    models = [os.path.join(STUBS, "models", name) for name in ("model.bin", "config.json")]
    for model in models:
        shutil.copy(model, DOWNLOADS)
    lock = os.path.join(WORK, "assets.json")
    write_json(lock, {"python": asset(python), "ffmpeg": asset(ffmpeg),
                      "wheels": [asset(wheel) for wheel in wheels],
                      "models": [asset(os.path.join(DOWNLOADS, os.path.basename(model)))
                                 for model in models]})

    entries = tree(studio, "app/")
    entries.update(tree(data, "data/"))
    entries.update({"setup/python.zip": python, "setup/crt/msvcp140.dll": b"",
                    "setup/crt/msvcp140_1.dll": b"",
                    "setup/download_assets.py": os.path.join(
                        ROOT, "002_MelretroRelease", "setup", "download_assets.py")})
    bundle = make_zip(os.path.join(OUT, "resources.zip"), entries)
    run("dotnet", "build", "-nologo", "-v", "q", "-c", "Release", "-o", os.path.join(WORK, "setup"),
        "-p:AssetLock=" + lock, "-p:PayloadSha256=" + digest(bundle),
        os.path.join(ROOT, "002_MelretroRelease", "MelretroSetup.csproj"))
    shutil.copy(os.path.join(WORK, "setup", "MelretroSetup.exe"), OUT)
    print("built", os.path.join(OUT, "MelretroSetup.exe"))


if __name__ == "__main__":
    main()
