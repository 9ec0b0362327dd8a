#!/usr/bin/env python3
"""ATLAS AI SERVER stand-in (http://127.0.0.1:8095/ai): a plain replacement for the local AI server
that ATLAS DECOMPILER asks. It has NO language model: it answers from the question itself and from
the small data file beside it, ai_devices.json.

POST JSON with the question in "q" (MainForm, ANALISA FILE) or "question" (SpecFetcher); the reply is
{"answer": "..."}, or {"error": "..."} when no question came.
  - "Perangkat: NAME ..." + "Class/Item" lines  -> one "Class/Item: value" line per item ("-" if unknown)
  - "Kode model smartphone: CODE ..."          -> the market name, or TIDAK TAHU
  - "Dump firmware HP dengan tanda: "HINT" ..." -> "MERK TIPE | WxH", or TIDAK TAHU
  - anything else: read as ANALYZE/INFO output of the INSPECT tab and explained from what it names.
Start: python3 stubs/ai_server.py  (PORT in the environment changes 8095)
"""
import json, os, re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "ai_devices.json")


def devices():
    with open(DATA, encoding="utf-8") as f:
        return json.load(f)


def find(text):
    """The data file's device whose market name or one of whose model codes the text names; a code
    also stands at the start of a longer model code (sm-a155 in SM-A155F)."""
    t = text.lower()
    for d in devices():
        if d["name"].lower() in t or any(re.search(r"(?<![a-z0-9])" + re.escape(c), t) for c in d["codes"]):
            return d
    return None


def spec_lines(q):
    first = q.split("\n", 1)[0][len("Perangkat:"):]
    name = re.split(r"\s{2,}|\(", first)[0].strip()
    d = find(name) or find(first)
    items = re.findall(r"^([^:/\n]+/[^:/\n]+)$", q, re.M)
    specs = {k.lower(): v for k, v in (d["specs"].items() if d else [])}
    return "\n".join(f"{it}: {specs.get(it.lower(), '-')}" for it in items)


REGION = re.compile(r"[├└]─ (.+?)\s+@0x([0-9A-F]+)\s+([\d,]+) B\s+(\S+)\s+(\S+)\s+magic (.*)")
KIND_TEXT = {
    "bootimg": "Android boot image: kernel + ramdisk (+ dtb) — isi tahap KERNEL di rantai boot",
    "preloader": "bootloader tahap awal (preloader/SBL) yang dijalankan boot ROM",
    "elf": "executable ELF dengan header — target decompile paling mudah",
    "dhtb": "payload berbungkus DHTB (khas Spreadtrum/Unisoc)",
    "filesystem": "filesystem berisi file sistem/aplikasi",
    "raw": "data mentah tanpa header yang dikenali",
}


def analysis(q):
    regs = [dict(zip(("name", "off", "size", "kind", "fs", "magic"), m.groups())) for m in REGION.finditer(q)]
    table = re.search(r"partition table: (.+)", q)
    ent = re.search(r"entropy ([\d.]+)", q)
    vendor = re.search(r"\[vendor\] (.+?) \((\d+)%.*?chip: (\S+)", q)
    arch = re.search(r"\b(arm64|aarch64|armv7|arm|mips64|mips|x86_64|x86)\b", q)
    out = ["1. ISI DUMP"]
    out.append(f"   • tabel partisi: {table.group(1) if table else 'tidak terlihat di data'}")
    if ent:
        e = float(ent.group(1))
        out.append(f"   • entropy {e:.2f} bit/byte — " + ("tinggi: kemungkinan terenkripsi/terkompresi" if e > 7.5 else "rendah/sedang: data terbaca, tidak terenkripsi menyeluruh"))
    out.append(f"   • vendor SoC: {vendor.group(1)} ({vendor.group(2)}% keyakinan), chip {vendor.group(3)}" if vendor else "   • vendor SoC: tidak terlihat di data")
    out.append(f"   • arsitektur: {arch.group(1)}" if arch else "   • arsitektur: tidak terlihat di data")
    fss = sorted({r["fs"] for r in regs if r["fs"] != "-"})
    out.append(f"   • filesystem: {', '.join(fss)}" if fss else "   • filesystem: tidak terlihat di data")
    out.append("")
    out.append("2. REGION PENTING")
    if not regs:
        out.append("   • daftar region tidak terlihat di data — jalankan ANALYZE dulu")
    for r in regs:
        what = KIND_TEXT.get(r["kind"], r["kind"])
        out.append(f"   • {r['name']} ({r['size']} B @0x{r['off']}): {what}" + (f" [{r['fs']}]" if r["fs"] != "-" else ""))
    out.append("")
    out.append("3. SELANJUTNYA")
    nxt = []
    for r in regs:
        if r["kind"] == "bootimg": nxt.append(f"   • {r['name']}: UNPACK-BOOT lalu DECOMPILE kernel-nya (centang BOOT.IMG)")
        elif r["kind"] in ("elf", "dhtb"): nxt.append(f"   • {r['name']}: SCAN → DECOMPILE (jenis {r['kind'].upper()})")
        elif r["kind"] == "preloader": nxt.append(f"   • {r['name']}: decompile sebagai RAW — isi arch, base dan entry")
        elif r["kind"] == "filesystem" and r["fs"] in ("ext2", "ext3", "ext4"): nxt.append(f"   • {r['name']}: LS / TREE, carve build.prop dan library .so")
    out += nxt or ["   • target decompile/carve tidak terlihat di data"]
    return "\n".join(out)


def answer(q):
    if q.startswith("Perangkat:"):
        return spec_lines(q)
    if q.startswith("Kode model smartphone:"):
        d = find(q[len("Kode model smartphone:"):].split(". Apa", 1)[0])
        return d["name"] if d else "TIDAK TAHU"
    m = re.match(r'Dump firmware HP dengan tanda: "([^"]*)"', q)
    if m:
        d = find(m.group(1))
        return f"{d['name']} | {d['resolution']}" if d else "TIDAK TAHU"
    return analysis(q)


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
            q = (body.get("q") or body.get("question") or "").strip()
            reply = {"answer": answer(q)} if q else {"error": "pertanyaan kosong (q / question)"}
            code = 200
        except (ValueError, AttributeError) as e:
            reply, code = {"error": f"permintaan tidak terbaca: {e}"}, 400
        data = json.dumps(reply, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *a):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("PORT", "8095"))), Handler).serve_forever()
