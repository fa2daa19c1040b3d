"""Issue: build both programs, install the Studio from its bundle, start it and pass its self-check."""
import glob
import hashlib
import json
import os
import shutil
import subprocess
import time

from conftest import OUT, VERSION, click, run_setup, wait_window, windows

READY_LINE = "MELRETRO_WINDOWS_READY 114 77 TURBO"


def studio(root, *args, **options):
    return subprocess.run(["mono", os.path.join(root, "app-" + VERSION, "Melretro.exe"), *args],
                          capture_output=True, text=True, timeout=300, **options)


def test_prepare_lays_out_the_install_and_a_second_run_takes_the_cached_downloads(install):
    root, first = install
    for part in ("app-%s/Melretro.exe" % VERSION, "app-%s/engine/desktop_engine.py" % VERSION,
                 "runtime-%s/python/python.exe" % VERSION, "runtime-%s/python/msvcp140_1.dll" % VERSION,
                 "runtime-%s/ffmpeg/ffprobe.exe" % VERSION, "runtime-%s/ready" % VERSION,
                 "data/arabic.json", "data/Hafs_20.ttf", "data/translations/en.json",
                 "models/turbo/model.bin", "models/turbo/model-source.json"):
        assert os.path.isfile(os.path.join(root, part)), part
    assert "جاري تنزيل: محرك Turbo" in first.stdout
    # Ten bundled translations are fewer than the 77 the self-check asks for.
    assert first.returncode == 1
    os.remove(os.path.join(root, "runtime-" + VERSION, "ready"))
    again = run_setup("--prepare", root)
    assert "جاري التحقق: محرك Turbo" in again.stdout and "جاري تنزيل" not in again.stdout
    assert again.returncode == 1 and os.path.isfile(os.path.join(root, "runtime-" + VERSION, "ready"))
    assert not glob.glob(os.path.join(root, ".setup-*"))


def test_self_checks_pass_with_77_editions_and_fail_on_the_ten_bundled(install):
    root = install[0]
    translations = os.path.join(root, "data", "translations")
    extra = [os.path.join(translations, "extra-%d.json" % n) for n in range(67)]
    for path in extra:
        shutil.copy(os.path.join(translations, "en.json"), path)
    try:
        for run in (studio(root, "--check"), run_setup("--check", root)):
            assert (run.returncode, run.stdout.strip()) == (0, READY_LINE)
    finally:
        for path in extra:
            os.remove(path)
    assert studio(root, "--check").returncode == 1
    assert run_setup("--check", root).returncode == 1


def test_a_relative_folder_or_a_drive_root_is_refused(tmp_path):
    (tmp_path / "relative").mkdir()
    refused = run_setup("--prepare", "relative", cwd=tmp_path)
    assert refused.returncode == 1
    assert "اختار مجلد على قرص محلي." in (tmp_path / "relative" / "setup-error.txt").read_text()
    try:
        assert run_setup("--prepare", "/").returncode == 1
        with open("/setup-error.txt", encoding="utf-8") as error:
            assert "اختار مجلد فرعي بدل القرص كله." in error.read()
    finally:
        os.remove("/setup-error.txt")


def test_a_changed_bundle_is_refused(tmp_path):
    shutil.copy(os.path.join(OUT, "MelretroSetup.exe"), tmp_path)
    shutil.copy(os.path.join(OUT, "resources.zip"), tmp_path)
    with open(tmp_path / "resources.zip", "ab") as bundle:
        bundle.write(b"\0")
    target = tmp_path / "target"
    assert run_setup("--prepare", str(target), setup_dir=str(tmp_path)).returncode == 1
    assert "ملف التثبيت ناقص أو تالف" in (target / "setup-error.txt").read_text()
    assert not glob.glob(str(target / "app-*"))


def test_a_failed_download_leaves_no_work_folder(tmp_path):
    ffmpeg = os.path.join(OUT, "downloads", "ffmpeg-stand-in.zip")
    os.rename(ffmpeg, ffmpeg + ".away")
    try:
        assert run_setup("--prepare", str(tmp_path)).returncode == 1
    finally:
        os.rename(ffmpeg + ".away", ffmpeg)
    assert "تعذّر تنزيل محرّك الفيديو" in (tmp_path / "setup-error.txt").read_text()
    assert not glob.glob(str(tmp_path / ".setup-*"))


def test_a_runtime_missing_a_file_shows_the_reinstall_message(install):
    root = install[0]
    ffprobe = os.path.join(root, "runtime-" + VERSION, "ffmpeg", "ffprobe.exe")
    os.rename(ffprobe, ffprobe + ".away")
    window = subprocess.Popen(["mono", os.path.join(root, "app-" + VERSION, "Melretro.exe")])
    try:
        assert studio(root, "--check").returncode == 1
        # The dialog's title; its text (the reinstall message) is drawn, not a window name.
        wait_window("آياتي — تعذّر التشغيل")
    finally:
        window.kill()
        os.rename(ffprobe + ".away", ffprobe)


def test_installer_window_installs_saves_the_folder_and_opens_the_studio(tmp_path):
    env = dict(os.environ, HOME=str(tmp_path))
    chosen = str(tmp_path / "Chosen Folder")
    processes = []
    try:
        processes.append(subprocess.Popen(["mono", os.path.join(OUT, "MelretroSetup.exe")], env=env))
        suggested = os.path.join(str(tmp_path), ".local", "share", "Melretro Studio")
        # A typed folder shows in the box, not in its window's name, which keeps the first text.
        click(suggested)
        subprocess.run(["xdotool", "key", "ctrl+a", "type", "--delay", "20", chosen], check=True)
        time.sleep(1)
        click("تثبيت")
        wait_window("جاهز · 10 إصدار ترجمة. اختار ملف الصوت والسورة.", 180)
        assert os.path.isfile(os.path.join(chosen, "runtime-" + VERSION, "ready"))
        subprocess.run(["pkill", "-f", os.path.join(chosen, "app-")])
        time.sleep(1)
        processes.append(subprocess.Popen(["mono", os.path.join(OUT, "MelretroSetup.exe")], env=env))
        wait_window(chosen)
        assert suggested not in windows()
    finally:
        for process in processes:
            process.kill()
        subprocess.run(["pkill", "-f", os.path.join(chosen, "app-")])


def test_downloader_resumes_a_partial_file_and_refuses_a_wrong_hash(install, tmp_path):
    python = os.path.join(install[0], "runtime-" + VERSION, "python", "python.exe")
    script = os.path.join(os.path.dirname(OUT), "002_MelretroRelease", "setup", "download_assets.py")
    payload = os.urandom(3 << 20)
    (tmp_path / "source.bin").write_bytes(payload)
    (tmp_path / "asset.bin").write_bytes(payload[:1 << 20])
    asset = {"name": "asset.bin", "url": "file://%s/source.bin" % tmp_path,
             "sha256": hashlib.sha256(payload).hexdigest(), "size": len(payload)}

    def download(pin):
        return subprocess.run(["mono", python, "-I", "-B", script, str(tmp_path), "--one"],
                              input=json.dumps(pin), capture_output=True, text=True, timeout=60)
    run = download(asset)
    assert run.returncode == 0 and run.stdout.split("\n")[0] == "%d %d" % (1 << 20, len(payload))
    assert run.stdout.split("\n")[-2] == "%d %d" % (len(payload), len(payload))
    assert (tmp_path / "asset.bin").read_bytes() == payload
    run = download(dict(asset, name="other.bin", sha256="0" * 64))
    assert run.returncode == 1 and "SHA-256" in run.stderr.strip().split("\n")[-1]
    assert not (tmp_path / "other.bin").exists()
