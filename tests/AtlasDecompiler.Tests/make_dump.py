#!/usr/bin/env python3
"""Test data: writes a small GPT eMMC dump (preloader, lk, boot, system, userdata).

boot is an Android boot image (header v0) whose kernel is a small arm64 ELF with symbols; system is
ext4 made with mkfs.ext4 -d from a folder holding build.prop with the ro.product.* lines given.
usage: make_dump.py OUT.img [--brand B] [--model M] [--platform P]
"""
import argparse, os, struct, subprocess, tempfile, uuid, zlib


def elf_arm64():
    code = struct.pack("<8I", *([0xD503201F] * 7 + [0xD65F03C0]))          # nop ×7, ret
    strtab = b"\0start_kernel\0rest_init\0"
    shstr = b"\0.text\0.symtab\0.strtab\0.shstrtab\0"
    base, text_off = 0x80000, 0x100
    sym = struct.pack("<IBBHQQ", 0, 0, 0, 0, 0, 0)
    sym += struct.pack("<IBBHQQ", 1, 0x12, 0, 1, base, 16) + struct.pack("<IBBHQQ", 14, 0x12, 0, 1, base + 16, 16)
    sym_off = text_off + len(code)
    str_off = sym_off + len(sym)
    shs_off = str_off + len(strtab)
    sh_off = (shs_off + len(shstr) + 7) // 8 * 8
    eh = b"\x7fELF\x02\x01\x01" + b"\0" * 9 + struct.pack("<HHIQQQIHHHHHH", 2, 183, 1, base, 64, sh_off, 0, 64, 56, 1, 64, 5, 4)
    ph = struct.pack("<IIQQQQQQ", 1, 5, text_off, base, base, len(code), len(code), 0x1000)
    sh = b"\0" * 64
    sh += struct.pack("<IIQQQQIIQQ", 1, 1, 6, base, text_off, len(code), 0, 0, 4, 0)
    sh += struct.pack("<IIQQQQIIQQ", 7, 2, 0, 0, sym_off, len(sym), 3, 1, 8, 24)
    sh += struct.pack("<IIQQQQIIQQ", 15, 3, 0, 0, str_off, len(strtab), 0, 0, 1, 0)
    sh += struct.pack("<IIQQQQIIQQ", 23, 3, 0, 0, shs_off, len(shstr), 0, 0, 1, 0)
    body = (eh + ph).ljust(text_off, b"\0") + code + sym + strtab + shstr
    return body.ljust(sh_off, b"\0") + sh


def boot_img():
    kernel, ramdisk, page = elf_arm64(), b"\x1f\x8b\x08\0" + b"ramdisk" * 20, 2048
    up = lambda b: b.ljust((len(b) + page - 1) // page * page, b"\0")
    hdr = b"ANDROID!" + struct.pack("<10I", len(kernel), 0x40080000, len(ramdisk), 0x45000000, 0, 0, 0x44000000, page, 0, 0)
    hdr += b"atlas".ljust(16, b"\0") + b"console=ttyS0 androidboot.hardware=mt6765".ljust(512, b"\0")
    return up(hdr) + up(kernel) + up(ramdisk)


def ext4(props):
    with tempfile.TemporaryDirectory() as d:
        os.makedirs(os.path.join(d, "root", "etc"))
        with open(os.path.join(d, "root", "build.prop"), "w") as f:
            f.write("".join(f"{k}={v}\n" for k, v in props.items()))
        with open(os.path.join(d, "root", "etc", "hosts"), "w") as f:
            f.write("127.0.0.1 localhost\n")
        img = os.path.join(d, "system.img")
        subprocess.run(["mkfs.ext4", "-q", "-F", "-L", "system", "-d", os.path.join(d, "root"), img, "4M"], check=True, stdout=subprocess.DEVNULL)
        return open(img, "rb").read()


def main():
    p = argparse.ArgumentParser()
    p.add_argument("out"); p.add_argument("--brand", default="vivo"); p.add_argument("--model", default="V2333")
    p.add_argument("--platform", default="mt6765")
    a = p.parse_args()
    props = {"ro.product.brand": a.brand, "ro.product.model": a.model, "ro.board.platform": a.platform,
             "ro.hardware": a.platform}
    parts = [("preloader", b"EMMC_BOOT\0\0\0" + b"MediaTek preloader MT6765 " * 40),
             ("lk", b"\x88\x16\x88\x58" + b"lk bootloader mtk " * 40),
             ("boot", boot_img()), ("system", ext4(props)), ("userdata", b"\0" * 65536)]
    sec, lba, entries, blobs = 512, 2048, b"", []
    for name, data in parts:
        n = (len(data) + sec - 1) // sec
        entries += (uuid.UUID("0fc63daf-8483-4772-8e79-3d69d8477de4").bytes_le + uuid.uuid4().bytes_le
                    + struct.pack("<QQQ", lba, lba + n - 1, 0) + name.encode("utf-16-le").ljust(72, b"\0"))
        blobs.append((lba, data))
        lba += n + 8
    entries = entries.ljust(128 * 128, b"\0")
    last = lba + 40
    hdr = b"EFI PART" + struct.pack("<IIII", 0x10000, 92, 0, 0) + struct.pack("<QQQQ", 1, last - 1, 34, last - 34)
    hdr += uuid.uuid4().bytes_le + struct.pack("<QIII", 2, 128, 128, zlib.crc32(entries))
    hdr = hdr[:16] + struct.pack("<I", zlib.crc32(hdr)) + hdr[20:]
    mbr = bytearray(512); mbr[446:462] = struct.pack("<BBBBBBBBII", 0, 0, 2, 0, 0xEE, 0xFF, 0xFF, 0xFF, 1, last - 1); mbr[510:] = b"\x55\xaa"
    with open(a.out, "wb") as f:
        f.write(bytes(mbr) + hdr.ljust(512, b"\0") + entries)
        for at, data in blobs:
            f.seek(at * sec); f.write(data)
        f.truncate(last * sec)


if __name__ == "__main__":
    main()
