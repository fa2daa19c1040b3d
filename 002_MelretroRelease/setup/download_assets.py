"""Downloads one pinned asset for the installer: python.exe -I -B download_assets.py FOLDER --one

Standard input holds the asset as UTF-8 JSON ({"name", "url", "sha256", "size"}). The file is
written to FOLDER/name, resuming a partial file where the source allows it; "done total" byte pairs
go to standard output, one per line. Exits 0 once the file matches its SHA-256, else 1 with the
reason as the last line of standard error."""
import hashlib
import json
import os
import sys
import urllib.parse
import urllib.request

BLOCK = 1 << 20


def digest(path):
    sha = hashlib.sha256()
    with open(path, "rb") as stream:
        for block in iter(lambda: stream.read(BLOCK), b""):
            sha.update(block)
    return sha.hexdigest()


def open_source(url, offset):
    """Returns the stream, the offset it starts at (0 where the source can't resume) and the total
    size (0 when unknown)."""
    parts = urllib.parse.urlsplit(url)
    if parts.scheme == "file":
        stream = open(urllib.request.url2pathname(parts.path), "rb")
        total = os.fstat(stream.fileno()).st_size
        offset = min(offset, total)
        stream.seek(offset)
        return stream, offset, total
    headers = {"Range": "bytes=%d-" % offset} if offset else {}
    response = urllib.request.urlopen(urllib.request.Request(url, headers=headers), timeout=60)
    if response.status == 206:
        return response, offset, int(response.headers["Content-Range"].rsplit("/", 1)[1])
    return response, 0, int(response.headers.get("Content-Length") or 0)


def fetch(folder, asset):
    name = asset["name"]
    if not name or os.path.basename(name) != name:
        raise ValueError("invalid asset name: %r" % name)
    path = os.path.join(folder, name)
    have = os.path.getsize(path) if os.path.isfile(path) else 0
    # A file as long as the pin, or longer, is complete or wrong: it is checked, not resumed.
    if have and asset["size"] > 0 and have >= asset["size"]:
        if digest(path) == asset["sha256"]:
            print(have, have, flush=True)
            return
        have = 0
    source, start, total = open_source(asset["url"], have)
    with source, open(path, "r+b" if start else "wb") as target:
        target.seek(start)
        target.truncate()
        done, total = start, total or asset["size"]
        print(done, total, flush=True)
        for block in iter(lambda: source.read(BLOCK), b""):
            target.write(block)
            done += len(block)
            print(done, total, flush=True)
    if digest(path) != asset["sha256"]:
        os.remove(path)
        raise ValueError("%s does not match its pinned SHA-256" % name)


def main(argv):
    if len(argv) != 3 or argv[2] != "--one":
        raise ValueError("usage: download_assets.py FOLDER --one")
    fetch(argv[1], json.loads(sys.stdin.buffer.read().decode("utf-8")))


if __name__ == "__main__":
    try:
        main(sys.argv)
    except (OSError, ValueError, KeyError) as error:
        print("download_assets: %s" % error, file=sys.stderr)
        sys.exit(1)
