"""Melretro Studio's local engine, run by StudioWindow.Work:

    python.exe -I -B -c "<runpy snippet>" desktop_engine.py ACTION --data D --model M --scratch S
        --ffmpeg F --ffprobe P

Standard input holds one JSON request. Standard output gets JSON lines: {"type": "progress"},
{"type": "error"} (then a non-zero exit) and, last, exactly one {"type": "result", "data": ...}.
"""
import argparse
import difflib
import json
import os
import re
import shutil
import subprocess
import sys
import tempfile

ID = re.compile(r"[a-z0-9][a-z0-9_-]{0,79}\Z")
MARKS = re.compile("[\u0610-\u061a\u064b-\u065f\u0670\u06d6-\u06ed\u0640]")
LETTERS = str.maketrans("أإآٱىة", "اااايه")
SIZES = {"9:16": (1080, 1920), "16:9": (1920, 1080)}
LIMIT = 8 * 1024 * 1024


class Failure(Exception):
    """A failure whose message (Arabic) the Studio shows as it is."""


def emit(kind, **fields):
    sys.stdout.write(json.dumps(dict(type=kind, **fields)) + "\n")
    sys.stdout.flush()


def progress(percent, message):
    emit("progress", progress=int(percent), message=message)


def read_json(path):
    with open(path, encoding="utf-8") as stream:
        return json.load(stream)


def load_surahs(options):
    try:
        return read_json(os.path.join(options.data, "arabic.json"))["surahs"]
    except (OSError, ValueError, KeyError, TypeError):
        raise Failure("مكتبة المصحف مش كاملة. أعد فتح الإعداد للتحقق منها.")


def recitation(request):
    audio = request.get("audioPath")
    if not isinstance(audio, str) or not os.path.isfile(audio):
        raise Failure("ملف التلاوة مش موجود. اختاره تاني.")
    return audio


def find_surah(options, number):
    for surah in load_surahs(options):
        if surah["id"] == number:
            return surah
    raise Failure("السورة دي مش موجودة في المصحف.")


def engine_ready(options):
    """True when the model folder holds every file that model-source.json lists and
    faster_whisper imports."""
    try:
        files = read_json(os.path.join(options.model, "model-source.json"))["files"]
        if not files or not all(os.path.isfile(os.path.join(options.model, os.path.basename(name)))
                                for name in files):
            return False
        import faster_whisper  # noqa: F401
        return True
    except (OSError, ValueError, KeyError, TypeError, ImportError):
        return False


def libraries(request, options):
    editions = []
    folder = os.path.join(options.data, "translations")
    for file in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
        edition, extension = os.path.splitext(file)
        if extension != ".json" or not ID.match(edition):
            continue
        try:
            book = read_json(os.path.join(folder, file))
        except (OSError, ValueError):
            continue
        if isinstance(book, dict):
            editions.append({"id": edition, "language": str(book.get("language", "")),
                             "name": str(book.get("name", edition))})
    return {"surahs": [{"id": s["id"], "name": s["name"]} for s in load_surahs(options)],
            "editions": editions, "engine": {"ready": engine_ready(options)}}


def words_of(text):
    """Arabic words without harakat, Quranic marks or tatweel, with alef, yeh and teh marbuta
    forms folded, so diacritised Quran text and plain recognised text compare equal."""
    return MARKS.sub("", text).translate(LETTERS).split()


def align(verses, heard, duration):
    """verses: the surah's texts; heard: (word, start, end) in order. Returns (start, end, matched)
    per verse. A verse is matched when at least half of its words are found in order; the others
    share the time between their matched neighbours."""
    expected = [(index, word) for index, text in enumerate(verses) for word in words_of(text)]
    matcher = difflib.SequenceMatcher(None, [word for _, word in expected],
                                      [word for word, _, _ in heard], autojunk=False)
    found = [[] for _ in verses]
    for block in matcher.get_matching_blocks():
        for offset in range(block.size):
            found[expected[block.a + offset][0]].append(heard[block.b + offset][1:])
    times = [(spans[0][0], spans[-1][1]) if spans and 2 * len(spans) >= len(words_of(text))
             else None for text, spans in zip(verses, found)]
    result, index = [], 0
    while index < len(verses):
        if times[index]:
            result.append(times[index] + (True,))
            index += 1
            continue
        last = index
        while last < len(verses) and not times[last]:
            last += 1
        begin = result[-1][1] if result else 0.0
        end = max(begin, times[last][0] if last < len(verses) else duration)
        step = (end - begin) / (last - index)
        for position in range(last - index):
            result.append((begin + position * step, begin + (position + 1) * step, False))
        index = last
    return result


def transcribe(request, options):
    surah = find_surah(options, request.get("surah"))
    if not engine_ready(options):
        raise Failure("ملفات Turbo لسه مش جاهزة. شغّل الإعداد قبل التفريغ.")
    audio = recitation(request)
    progress(5, "جاري قراءة التلاوة…")
    from faster_whisper import WhisperModel
    model = WhisperModel(options.model, device="cpu", compute_type="int8")
    heard = []
    try:
        segments, info = model.transcribe(audio, language="ar", word_timestamps=True)
        progress(20, "جاري التعرّف على الآيات…")
        for segment in segments:
            for word in segment.words or []:
                heard += [(part, word.start, word.end) for part in words_of(word.word)]
            if info.duration > 0:
                progress(20 + 60 * min(1, segment.end / info.duration), "جاري التعرّف على الآيات…")
    except (OSError, ValueError):
        raise Failure("ما قدرناش نقرا ملف التلاوة. جرّب ملف صوت تاني.")
    progress(85, "جاري مطابقة الآيات…")
    aligned = align(surah["verses"], heard, info.duration)
    matched = sum(1 for _, _, found in aligned if found)
    return {"rows": [{"surah": surah["id"], "ayah": number, "start": round(start, 3),
                      "end": round(end, 3), "text": text}
                     for number, (text, (start, end, _)) in enumerate(
                         zip(surah["verses"], aligned), 1)],
            "duration": info.duration,
            "summary": {"expected": len(surah["verses"]), "matched": matched,
                        "needsReview": matched < len(surah["verses"])}}


def captions(request, options):
    """(start, end, text) per row in the chosen edition; a verse the translation lacks keeps its
    Arabic text."""
    edition = request.get("edition")
    translated = {}
    if edition != "arabic":
        if not isinstance(edition, str) or not ID.match(edition):
            raise Failure("الترجمة المختارة مش موجودة.")
        try:
            book = read_json(os.path.join(options.data, "translations", edition + ".json"))
            translated = {(v["surah"], v["ayah"]): v["text"] for v in book["verses"]}
        except (OSError, ValueError, KeyError, TypeError):
            raise Failure("الترجمة المختارة مش موجودة.")
    rows = request.get("rows") or []
    if not rows:
        raise Failure("مفيش آيات للتصدير. فرّغ التلاوة الأول.")
    return [(float(row["start"]), float(row["end"]),
             translated.get((row["surah"], row["ayah"])) or row["text"]) for row in rows]


def stamp(seconds, fraction=1000, pattern="%02d:%02d:%02d,%03d"):
    """SRT's HH:MM:SS,mmm by default; ASS passes 100 and H:MM:SS.cc."""
    units = int(round(seconds * fraction))
    return pattern % (units // (3600 * fraction), units // (60 * fraction) % 60,
                      units // fraction % 60, units % fraction)


def srt(cues):
    return "".join("%d\n%s --> %s\n%s\n\n" % (number, stamp(start), stamp(end), text)
                   for number, (start, end, text) in enumerate(cues, 1))


def source_path(path):
    return os.path.splitext(path)[0] + ".source.json"


def sibling(request):
    """Writes <name>.source.json beside the destination, refusing to replace an existing one."""
    rows = request.get("rows") or []
    source = {"edition": request.get("edition"), "surah": rows[0].get("surah") if rows else None,
              "verses": [row.get("ayah") for row in rows],
              "audio": os.path.basename(request.get("audioPath") or ""),
              "background": os.path.basename(request["backgroundPath"])
              if request.get("backgroundPath") else None, "aspect": request.get("aspect")}
    with open(source_path(request["destination"]), "x", encoding="utf-8") as stream:
        json.dump(source, stream, ensure_ascii=False)


def destination(request):
    path = request.get("destination")
    if not isinstance(path, str) or not os.path.isabs(path):
        raise Failure("اختار مكان حفظ على جهازك.")
    if os.path.exists(path) or os.path.exists(source_path(path)):
        raise Failure("الملف أو بيانات مصدره موجودين. اختار اسم جديد للحفظ.")
    return path


def subtitles(request, options):
    path = destination(request)
    text = srt(captions(request, options))
    with open(path, "x", encoding="utf-8") as stream:
        stream.write(text)
    sibling(request)
    return {"path": path}


def filter_value(value):
    """Escapes a filter option value, then the filtergraph level, as ffmpeg's filters read them."""
    for level in ("\\':", "\\'[],;"):
        for character in level:
            value = value.replace(character, "\\" + character)
    return value


def ass(cues, width, height, arabic):
    """The cues as ASS subtitles for libass, centred: the Quran text in the bundled Hafs_20.ttf
    (Amiri Quran, whose tall line height asks for a larger size), translations in DejaVu Sans."""
    clock = "%d:%02d:%02d.%02d"
    font, size = ("Amiri Quran", min(width, height) // 4) if arabic else (
        "DejaVu Sans", min(width, height) // 16)
    return ("[Script Info]\nScriptType: v4.00+\nPlayResX: %d\nPlayResY: %d\nWrapStyle: 0\n\n"
            "[V4+ Styles]\nFormat: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, "
            "OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, "
            "Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n"
            "Style: Default,%s,%d,&H00FFFFFF,&H00FFFFFF,&H00000000,&H80000000,0,0,0,0,"
            "100,100,0,0,1,%d,0,5,%d,%d,0,1\n\n[Events]\n"
            "Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n" % (
                width, height, font, size, max(2, size // 24), width // 14, width // 14) +
            "".join("Dialogue: 0,%s,%s,Default,,0,0,0,,%s\n" % (
                stamp(start, 100, clock), stamp(end, 100, clock), " ".join(text.split()).replace("{", "\\{"))
                for start, end, text in cues))


def render(request, options):
    path = destination(request)
    cues = captions(request, options)
    width, height = SIZES.get(request.get("aspect"), SIZES["9:16"])
    audio, background = recitation(request), request.get("backgroundPath")
    probe = subprocess.run([options.ffprobe, "-v", "error", "-show_entries", "format=duration",
                            "-of", "csv=p=0", audio], capture_output=True, text=True)
    try:
        duration = float(probe.stdout.strip())
    except ValueError:
        raise Failure("ما قدرناش نقرا ملف التلاوة. جرّب ملف صوت تاني.")
    if not background:
        inputs = ["-f", "lavfi", "-i", "color=c=0x060c17:s=%dx%d:r=30" % (width, height)]
    elif os.path.splitext(background)[1].lower() in (".mp4", ".mov", ".webm", ".mkv"):
        inputs = ["-stream_loop", "-1", "-i", background]
    else:
        inputs = ["-loop", "1", "-framerate", "30", "-i", background]
    os.makedirs(options.scratch, exist_ok=True)
    work = tempfile.mkdtemp(prefix="render-", dir=options.scratch)
    captions_file = os.path.join(work, "captions.ass")
    video = os.path.join(work, "video.mp4")
    with open(captions_file, "w", encoding="utf-8") as stream:
        stream.write(ass(cues, width, height, request.get("edition") == "arabic"))
    graph = ("[0:v]scale=%d:%d:force_original_aspect_ratio=increase,crop=%d:%d,setsar=1,"
             "ass=filename=%s:fontsdir=%s:shaping=complex,format=yuv420p[v]" % (
                 width, height, width, height, filter_value(captions_file),
                 filter_value(options.data)))
    command = [options.ffmpeg, "-nostdin", "-v", "error", "-xerror", "-progress", "pipe:1", "-nostats",
               *inputs, "-i", audio, "-filter_complex", graph, "-map", "[v]", "-map", "1:a:0",
               "-r", "30", "-c:v", "libx264", "-preset", "veryfast", "-c:a", "aac", "-b:a", "160k",
               "-shortest", "-t", "%.3f" % duration, "-movflags", "+faststart", video]
    try:
        with open(os.path.join(work, "ffmpeg.log"), "w+", encoding="utf-8") as log:
            process = subprocess.Popen(command, stdout=subprocess.PIPE, stderr=log, text=True)
            for line in process.stdout:
                key, _, value = line.strip().partition("=")
                if key == "out_time_us" and value.isdigit() and duration > 0:
                    progress(min(99, int(value) / 1e6 / duration * 100), "جاري تصدير الفيديو…")
            process.wait()
            log.seek(0)
            lines = [line.strip() for line in log if line.strip()]
        if process.returncode != 0:
            raise Failure("تصدير الفيديو فشل: " + (lines[-1] if lines else "ffmpeg %d" % process.returncode))
        shutil.move(video, path)
        sibling(request)
    finally:
        shutil.rmtree(work)
    return {"path": path}


def check_book(book, counts):
    """Raises Failure with the reason when a translation file's content is not valid."""
    if not isinstance(book, dict):
        raise Failure("الملف لازم يكون كائن JSON.")
    for field in ("name", "language"):
        if not isinstance(book.get(field), str) or not book[field].strip():
            raise Failure("الحقل %s ناقص." % field)
    if book.get("direction") not in ("rtl", "ltr"):
        raise Failure("الحقل direction لازم يكون rtl أو ltr.")
    verses = book.get("verses")
    if not isinstance(verses, list) or not verses:
        raise Failure("الحقل verses لازم يكون قائمة آيات.")
    for verse in verses:
        if not isinstance(verse, dict) or type(verse.get("surah")) is not int or \
                type(verse.get("ayah")) is not int or not isinstance(verse.get("text"), str) or \
                not 1 <= verse["surah"] <= 114 or not 1 <= verse["ayah"] <= counts[verse["surah"]]:
            raise Failure("آية غير صالحة: %s" % json.dumps(verse, ensure_ascii=False)[:80])


def import_translations(request, options):
    counts = {s["id"]: len(s["verses"]) for s in load_surahs(options)}
    folder = os.path.join(options.data, "translations")
    os.makedirs(folder, exist_ok=True)
    added, skipped, errors = [], [], []
    for path in request.get("paths") or []:
        label = os.path.basename(str(path))
        try:
            if os.path.getsize(path) > LIMIT:
                raise Failure("الملف أكبر من 8 ميجابايت.")
            try:
                book = read_json(path)
            except (UnicodeDecodeError, ValueError):
                raise Failure("الملف مش JSON سليم بترميز UTF-8.")
            check_book(book, counts)
            edition = book.get("id", os.path.splitext(label)[0])
            if not isinstance(edition, str) or not ID.match(edition):
                raise Failure("اسم الترجمة لازم يكون حروف إنجليزية صغيرة وأرقام و- و_ بس.")
            target = os.path.join(folder, edition + ".json")
            if os.path.exists(target):
                skipped.append("%s: الترجمة %s موجودة بالفعل." % (label, edition))
                continue
            with open(target, "x", encoding="utf-8") as stream:
                json.dump(book, stream, ensure_ascii=False)
            added.append(edition)
        except Failure as error:
            errors.append("%s: %s" % (label, error))
        except OSError as error:
            errors.append("%s: ما قدرناش نقرا الملف (%s)." % (label, error.strerror))
    return {"added": added, "skipped": skipped, "errors": errors}


ACTIONS = {"libraries": libraries, "transcribe": transcribe, "subtitles": subtitles,
           "render": render, "import": import_translations}


def main():
    parser = argparse.ArgumentParser(prog="desktop_engine.py")
    parser.add_argument("action", choices=sorted(ACTIONS))
    for flag in ("--data", "--model", "--scratch", "--ffmpeg", "--ffprobe"):
        parser.add_argument(flag, required=True)
    options = parser.parse_args()
    try:
        request = json.loads(sys.stdin.buffer.read().decode("utf-8") or "{}")
        if not isinstance(request, dict):
            raise ValueError("request")
    except ValueError:
        emit("error", message="الطلب المحلي مش مفهوم.")
        return 1
    try:
        emit("result", data=ACTIONS[options.action](request, options))
    except Failure as failure:
        emit("error", message=str(failure))
        return 1
    except OSError as error:
        emit("error", message="تعذّر الوصول للملف %s: %s" % (error.filename or "", error.strerror))
        return 1
    return 0


if __name__ == "__main__":
    sys.exit(main())
