# Stand-in for the PaddleOCR engine's worker script, which can't be had here. It speaks the same
# line protocol on stdin/stdout as the add-in's ExternalProcessOcr (READY, EXTRACT, DONE, ERROR,
# QUIT), writes the OcrDocument XML, and does the OCR by handing on to Debian's tesseract program.
# Arguments: engine name ("paddle", "vl" or "gpu") and text orientation; both are accepted as given.
import base64
import os
import shutil
import subprocess
import sys
import tempfile
from xml.sax.saxutils import escape


def recognize(image_path, result_path, vertical):
    out_base = os.path.join(tempfile.mkdtemp(prefix="paddle-stand-in-"), "page")
    try:
        run = subprocess.run(["tesseract", image_path, out_base, "-l", "eng", "--oem", "1",
                              "--psm", "6" if vertical else "3", "tsv"],
                             stdout=subprocess.PIPE, stderr=subprocess.PIPE, text=True)
        if run.returncode != 0:
            raise RuntimeError("tesseract failed: " + run.stderr.strip().replace("\n", " "))
        with open(out_base + ".tsv", encoding="utf-8") as tsv:
            rows = [line.rstrip("\n").split("\t") for line in tsv][1:]
    finally:
        shutil.rmtree(os.path.dirname(out_base), ignore_errors=True)
    page = next(r for r in rows if r[0] == "1")
    width, height = float(page[8]), float(page[9])
    words, lines, texts, last_key = [], 0, [], None
    for r in rows:
        if len(r) < 12 or r[0] != "5" or not r[11].strip():
            continue
        key = tuple(r[2:5])
        if key != last_key:
            lines += 1
            texts.append([])
            last_key = key
        texts[-1].append(r[11])
        left, top, w, h, conf = (float(v) for v in r[6:11])
        words.append("<Word><Text>%s</Text><Line>%d</Line><X>%r</X><Y>%r</Y><Width>%r</Width><Height>%r</Height>"
                     "<Confidence>%r</Confidence></Word>"
                     % (escape(r[11]), lines, left / width, top / height, w / width, h / height, max(0.0, conf) / 100))
    confidences = [max(0.0, float(r[10])) for r in rows if len(r) >= 12 and r[0] == "5" and r[11].strip()]
    mean = sum(confidences) / len(confidences) / 100 if confidences else 0.0
    with open(result_path, "w", encoding="utf-8") as result:
        result.write('<?xml version="1.0" encoding="utf-8"?><OcrDocument><Text>%s</Text><Confidence>%r</Confidence><Words>%s</Words></OcrDocument>'
                     % (escape("\n".join(" ".join(t) for t in texts)), mean, "".join(words)))


def main():
    if shutil.which("tesseract") is None:
        print("ERROR\tThe tesseract program is not installed.", flush=True)
        return 1
    print("READY", flush=True)
    for line in sys.stdin:
        fields = line.rstrip("\r\n").split("\t")
        if fields[0] == "QUIT":
            return 0
        if fields[0] != "EXTRACT" or len(fields) != 4:
            print("ERROR\tUnknown request.", flush=True)
            continue
        try:
            recognize(base64.b64decode(fields[1]).decode("utf-8"), base64.b64decode(fields[2]).decode("utf-8"),
                      fields[3] == "true")
            print("DONE", flush=True)
        except Exception as error:
            print("ERROR\t" + str(error).replace("\t", " ").replace("\n", " "), flush=True)
    return 0


if __name__ == "__main__":
    sys.exit(main())
