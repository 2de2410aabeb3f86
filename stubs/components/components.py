#!/usr/bin/env python3
"""Stands in for the optional components on the components host (components.example/update/) and the
斗地主 audio bundle on the downloads host (downloads.example/pririria_update/), with the manifests 005
embeds for them. Run by 005's build after the game and engine stand-ins are built:

    components.py <folder> <HaozhuiDoudizhu.exe> <pikafish.exe>

writes into <folder>, the same bytes for the same inputs (fixed times and orders):
- component-game-<sha256>.zip: HaozhuiDoudizhu.exe (stubs/HaozhuiDoudizhu);
- component-xiangqi-<sha256>.zip: pikafish.exe (stubs/pikafish), pikafish.nnue (empty: fairy-stockfish
  plays without it), xiangqi-engine.sha256;
- component-radio-<sha256>.gz: the radio catalog, 32 categories of 64 stations, each a JSON block;
  radio_stations.json, its block index (beside RenlaBex.exe); RadioSearch.gz, the search index;
- doudizhu-audio-windows-<sha256>.bundle: 164 short tones in a zip;
- OptionalAssets.json and DoudizhuAudio.json, the manifests.
The business-server stand-in serves the component and bundle files from <folder>.
"""
import gzip
import hashlib
import io
import json
import math
import os
import struct
import sys
import zipfile

CATEGORIES = ["北京", "天津", "河北", "山西", "内蒙古", "辽宁", "吉林", "黑龙江", "上海", "江苏", "浙江", "安徽", "福建", "江西",
              "山东", "河南", "湖北", "湖南", "广东", "广西", "海南", "重庆", "四川", "贵州", "云南", "西藏", "陕西", "甘肃", "青海",
              "宁夏", "新疆", "国际广播"]
KINDS = ["新闻广播", "音乐广播", "交通广播", "经济广播", "文艺广播", "故事广播", "农村广播", "体育广播"]
# Every station plays the stand-in's song at the origin start.sh uses by default.
STREAM = "https://127.0.0.1:8443/media/song.mp3"


def sha(data):
    return hashlib.sha256(data).hexdigest()


def packed_zip(files):
    out = io.BytesIO()
    with zipfile.ZipFile(out, "w", zipfile.ZIP_DEFLATED) as archive:
        for name, data in files:
            entry = zipfile.ZipInfo(name, (1980, 1, 1, 0, 0, 0))
            entry.external_attr = 0o100644 << 16
            archive.writestr(entry, data, zipfile.ZIP_DEFLATED)
    return out.getvalue()


def packed_gz(data):
    return gzip.compress(data, 9, mtime=0)


def tone(index):
    """0.08 s of a sine tone, 8 kHz 8-bit mono WAV; the pitch rises with the clip number."""
    frequency, rate = 300 + 10 * index, 8000
    samples = bytes(128 + int(60 * math.sin(2 * math.pi * frequency * n / rate)) for n in range(rate * 8 // 100))
    return (b"RIFF" + struct.pack("<I", 36 + len(samples)) + b"WAVEfmt " + struct.pack("<IHHIIHH", 16, 1, 1, rate, rate, 1, 8)
            + b"data" + struct.pack("<I", len(samples)) + samples)


def write(folder, name, data):
    path = os.path.join(folder, name)
    if not os.path.isfile(path) or open(path, "rb").read() != data:
        with open(path + ".partial", "wb") as out:
            out.write(data)
        os.replace(path + ".partial", path)


def archive(folder, kind, files):
    data = packed_zip(files)
    name = "component-%s-%s.zip" % (kind, sha(data))
    write(folder, name, data)
    return {"download": name, "downloadSize": len(data), "downloadSha256": sha(data),
            "files": [{"name": n, "size": len(d), "sha256": sha(d)} for n, d in files]}


def main():
    folder, game, engine = sys.argv[1:4]
    os.makedirs(folder, exist_ok=True)
    written = set()
    manifest = {"schema": 1}

    catalog, blocks, entries = b"", [], []
    for number, category in enumerate(CATEGORIES):
        names = ["%s%s FM%.1f" % (category, KINDS[i % len(KINDS)], 87.6 + 0.3 * i) for i in range(64)]
        block = json.dumps([{"name": n, "urls": [STREAM]} for n in names], ensure_ascii=False, separators=(",", ":")).encode()
        blocks.append({"category": category, "offset": len(catalog), "length": len(block), "count": len(names), "sha256": sha(block)})
        entries += [[number, ordinal, n] for ordinal, n in enumerate(names)]
        catalog += block
    radio = packed_gz(catalog)
    name = "component-radio-%s.gz" % sha(radio)
    write(folder, name, radio)
    written.add(name)
    manifest["files"] = [{"id": "radio", "name": "radio_catalog.radiocat", "size": len(catalog), "sha256": sha(catalog),
                          "download": name, "downloadSize": len(radio), "downloadSha256": sha(radio)}]
    write(folder, "radio_stations.json", json.dumps({"count": len(entries), "blocks": blocks}, ensure_ascii=False).encode())
    search = json.dumps({"schema": 1, "catalogSha256": sha(catalog), "entries": entries}, ensure_ascii=False, separators=(",", ":")).encode()
    write(folder, "RadioSearch.gz", packed_gz(search))
    manifest["radioIndexSha256"], manifest["radioIndexSize"] = sha(search), len(search)

    with open(game, "rb") as source:
        manifest["game"] = archive(folder, "game", [("HaozhuiDoudizhu.exe", source.read())])
    with open(engine, "rb") as source:
        files = [("pikafish.exe", source.read()), ("pikafish.nnue", b"")]
    files.append(("xiangqi-engine.sha256", "".join("%s  %s\n" % (sha(d), n) for n, d in files).encode()))
    manifest["xiangqi"] = archive(folder, "xiangqi", files)
    written |= {manifest["game"]["download"], manifest["xiangqi"]["download"]}
    write(folder, "OptionalAssets.json", json.dumps(manifest, indent=1).encode())

    bundle = packed_zip([("clip%03d.wav" % i, tone(i)) for i in range(164)])
    name = "doudizhu-audio-windows-%s.bundle" % sha(bundle)
    write(folder, name, bundle)
    written.add(name)
    write(folder, "DoudizhuAudio.json", json.dumps({"schema": 1, "platform": "windows", "clips": 164, "sha256": sha(bundle),
                                                    "size": len(bundle), "file": name}, indent=1).encode())
    # Downloads of earlier builds are dropped, so the folder holds what the manifests list.
    for old in os.listdir(folder):
        if old.startswith(("component-", "doudizhu-audio-")) and old not in written:
            os.remove(os.path.join(folder, old))


if __name__ == "__main__":
    main()
