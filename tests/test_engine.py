"""Issues: transcribe a recitation and align it (engine `transcribe`); export Arabic SRT,
translation SRT and MP4, and import translation files (engine `subtitles`, `render`, `import`).
Each goes through the engine command line that StudioWindow.Work uses, on an install made by the
installer; an import after a transcription goes through the Studio's window."""
import json
import os
import subprocess
import time

import pytest

from conftest import VERSION, click, engine, recitation, result, wait_window

# Al-Fatiha as plain text, as a recogniser writes it: no harakat, hamza and alef forms as typed.
FATIHA = ["بسم الله الرحمن الرحيم", "الحمد لله رب العالمين", "الرحمن الرحيم", "مالك يوم الدين",
          "إياك نعبد وإياك نستعين", "اهدنا الصراط المستقيم",
          "صراط الذين أنعمت عليهم غير المغضوب عليهم ولا الضالين"]


def quran(root, surah):
    with open(os.path.join(root, "data", "arabic.json"), encoding="utf-8") as stream:
        return json.load(stream)["surahs"][surah - 1]["verses"]


@pytest.fixture(scope="module")
def fatiha(install, tmp_path_factory):
    """(audio path, transcribe result) for a complete recitation of Al-Fatiha."""
    audio = recitation(tmp_path_factory.mktemp("audio") / "fatiha.m4a", FATIHA)
    return audio, result(install[0], "transcribe", {"audioPath": audio, "surah": 1})


def request(audio, rows, destination, edition="arabic", background=None, aspect="9:16"):
    return {"edition": edition, "rows": rows, "audioPath": audio, "backgroundPath": background,
            "aspect": aspect, "destination": str(destination)}


def test_transcribe_aligns_every_verse_of_a_plain_text_recitation(install, fatiha):
    data = fatiha[1]
    assert data["summary"] == {"expected": 7, "matched": 7, "needsReview": False}
    assert [row["ayah"] for row in data["rows"]] == list(range(1, 8))
    assert [row["text"] for row in data["rows"]] == quran(install[0], 1)
    # Bursts of 1.2 s after 0.6 s of silence each: verse n is heard from 0.6 + 1.8 (n - 1). A
    # verse spans its matched words, so an unmatched first or last word narrows it.
    for row in data["rows"]:
        burst = 0.6 + 1.8 * (row["ayah"] - 1)
        assert row["surah"] == 1 and burst - 0.05 < row["start"] < row["end"] < burst + 1.25
    assert data["rows"][0]["start"] == pytest.approx(0.6, abs=0.05)
    assert data["rows"][0]["end"] == pytest.approx(1.8, abs=0.05)
    assert abs(data["duration"] - 12.6) < 0.1


def test_missing_verses_need_review_and_take_the_time_between_their_neighbours(install, tmp_path):
    heard = FATIHA[:2] + FATIHA[3:4] + FATIHA[5:]
    audio = recitation(tmp_path / "gaps.ogg", heard)
    data = result(install[0], "transcribe", {"audioPath": audio, "surah": 1})
    assert data["summary"] == {"expected": 7, "matched": 5, "needsReview": True}
    rows = data["rows"]
    assert [row["ayah"] for row in rows] == list(range(1, 8))
    assert all(a["start"] <= a["end"] <= b["start"] for a, b in zip(rows, rows[1:]))
    # Verse 3 was not recited: it fills the gap between verse 2's end and verse 4's start.
    assert (rows[2]["start"], rows[2]["end"]) == (rows[1]["end"], rows[3]["start"])


def test_transcribe_errors_come_back_as_error_lines(install, tmp_path):
    root = install[0]
    unreadable = tmp_path / "broken.mp3"
    unreadable.write_bytes(b"not audio at all" * 64)
    model = os.path.join(root, "models", "turbo", "model.bin")
    cases = [{"audioPath": str(unreadable), "surah": 1}, {"audioPath": str(unreadable), "surah": 115}]
    for case in cases:
        messages, code = engine(root, "transcribe", case)
        assert code != 0 and messages[-1]["type"] == "error" and messages[-1]["message"]
    os.rename(model, model + ".away")
    try:
        messages, code = engine(root, "transcribe", cases[0])
        assert code != 0 and messages[-1]["message"] == "ملفات Turbo لسه مش جاهزة. شغّل الإعداد قبل التفريغ."
    finally:
        os.rename(model + ".away", model)


def cues(path):
    with open(path, encoding="utf-8") as stream:
        return [block.split("\n", 2) for block in stream.read().strip().split("\n\n")]


def test_arabic_srt_has_a_cue_per_verse_at_its_times_and_refuses_to_overwrite(install, fatiha, tmp_path):
    audio, data = fatiha
    target = tmp_path / "out.srt"
    assert result(install[0], "subtitles", request(audio, data["rows"], target)) == {"path": str(target)}
    written = cues(target)
    assert [cue[0] for cue in written] == [str(n) for n in range(1, 8)]
    assert written[0][1] == "00:00:00,600 --> 00:00:01,800"
    assert [cue[2] for cue in written] == quran(install[0], 1)
    with open(tmp_path / "out.source.json", encoding="utf-8") as stream:
        source = json.load(stream)
    assert (source["edition"], source["surah"], source["verses"], source["audio"]) == (
        "arabic", 1, list(range(1, 8)), "fatiha.m4a")
    messages, code = engine(install[0], "subtitles", request(audio, data["rows"], target))
    assert code != 0 and messages[-1]["type"] == "error"


def test_translation_srt_keeps_the_arabic_text_of_a_verse_it_lacks(install, fatiha, tmp_path):
    audio, data = fatiha
    book = os.path.join(install[0], "data", "translations", "lacking.json")
    with open(book, "w", encoding="utf-8") as stream:
        json.dump({"name": "t", "language": "t", "direction": "ltr", "verses": [
            {"surah": 1, "ayah": n, "text": "verse %d" % n} for n in range(1, 8) if n != 2]}, stream)
    try:
        target = tmp_path / "en.srt"
        result(install[0], "subtitles", request(audio, data["rows"], target, "lacking"))
    finally:
        os.remove(book)
    texts = [cue[2] for cue in cues(target)]
    assert texts[0] == "verse 1" and texts[2:] == ["verse %d" % n for n in range(3, 8)]
    assert texts[1] == quran(install[0], 1)[1]


def probe(path):
    out = subprocess.run(["ffprobe", "-v", "error", "-show_entries",
                          "stream=codec_type,codec_name,width,height:format=duration", "-of", "json",
                          str(path)], capture_output=True, text=True, check=True).stdout
    return json.loads(out)


def test_mp4_has_video_at_the_aspect_size_and_the_recitation_as_audio(install, fatiha, tmp_path):
    audio, data = fatiha
    image = tmp_path / "background.png"
    subprocess.run(["ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=s=1280x720",
                    "-frames:v", "1", str(image)], check=True)
    target = tmp_path / "video.mp4"
    result(install[0], "render", request(audio, data["rows"], target, background=str(image)))
    found = probe(target)
    streams = {stream["codec_type"]: stream for stream in found["streams"]}
    assert (streams["video"]["codec_name"], streams["video"]["width"], streams["video"]["height"]) == (
        "h264", 1080, 1920)
    assert streams["audio"]["codec_name"] == "aac"
    assert abs(float(found["format"]["duration"]) - float(probe(audio)["format"]["duration"])) < 0.3
    assert os.path.isfile(tmp_path / "video.source.json")


def test_a_failed_render_reports_ffmpegs_reason_and_leaves_no_file(install, fatiha, tmp_path):
    audio, data = fatiha
    image = tmp_path / "background.png"
    image.write_bytes(b"not an image")
    target = tmp_path / "video.mp4"
    messages, code = engine(install[0], "render", request(audio, data["rows"], target,
                                                          background=str(image), aspect="16:9"))
    assert code != 0 and messages[-1]["message"].startswith("تصدير الفيديو فشل: ")
    assert len(messages[-1]["message"]) > len("تصدير الفيديو فشل: ")
    assert not os.path.exists(target) and not os.path.exists(tmp_path / "video.source.json")


def test_import_adds_a_valid_file_skips_an_installed_id_and_reports_a_faulty_one(install, tmp_path):
    root = install[0]
    book = {"name": "Test", "language": "Test", "direction": "ltr",
            "verses": [{"surah": 114, "ayah": 6, "text": "last"}]}
    (tmp_path / "my-edition.json").write_text(json.dumps(book))
    (tmp_path / "again.json").write_text(json.dumps(dict(book, id="en")))
    (tmp_path / "faulty.json").write_text(json.dumps(dict(book, verses=[{"surah": 114, "ayah": 7, "text": "x"}])))
    try:
        data = result(root, "import", {"paths": [str(tmp_path / name) for name in (
            "my-edition.json", "again.json", "faulty.json")]})
        assert data["added"] == ["my-edition"]
        assert len(data["skipped"]) == 1 and data["skipped"][0].startswith("again.json")
        assert len(data["errors"]) == 1 and data["errors"][0].startswith("faulty.json")
        listed = result(root, "libraries", {})["editions"]
        assert {"id": "my-edition", "language": "Test", "name": "Test"} in listed
    finally:
        os.remove(os.path.join(root, "data", "translations", "my-edition.json"))


def test_importing_after_a_transcription_keeps_its_verses_for_export(install, fatiha, tmp_path):
    root = install[0]
    book = {"name": "Test", "language": "Test", "direction": "ltr",
            "verses": [{"surah": 1, "ayah": 1, "text": "first"}]}
    (tmp_path / "gui-edition.json").write_text(json.dumps(book))
    window = subprocess.Popen(["mono", os.path.join(root, "app-" + VERSION, "Melretro.exe")])

    def at(x, y):  # no window manager: places on the screen are fixed
        subprocess.run(["xdotool", "mousemove", str(x), str(y), "click", "1"], check=True)
        time.sleep(1)

    def answer(path, y=580):  # the file dialog's name box
        time.sleep(2)
        at(734, y)
        subprocess.run(["xdotool", "key", "ctrl+a", "type", "--delay", "20", path], check=True)
        subprocess.run(["xdotool", "key", "Return"], check=True)
    try:
        wait_window("جاهز · 10 إصدار ترجمة. اختار ملف الصوت والسورة.")
        click("١  اختار التلاوة")
        answer(fatiha[0])
        wait_window("اختار السورة وابدأ التفريغ.")
        at(959, 258)  # the surah box, then its first item
        at(908, 282)
        click("٣  فرّغ التلاوة")
        wait_window("تأكدت 7 من 7 آية")
        click("استيراد ترجمة JSON")
        answer(str(tmp_path / "gui-edition.json"))
        click("OK")
        wait_window("جاهز · 11 إصدار ترجمة. اختار ملف الصوت والسورة.")
        click("SRT عربي")
        answer(str(tmp_path / "after.srt"), 594)
        for _ in range(60):
            if os.path.exists(tmp_path / "after.srt"):
                break
            time.sleep(0.5)
        assert [cue[2] for cue in cues(tmp_path / "after.srt")] == quran(root, 1)
    finally:
        window.kill()
        imported = os.path.join(root, "data", "translations", "gui-edition.json")
        if os.path.exists(imported):
            os.remove(imported)
