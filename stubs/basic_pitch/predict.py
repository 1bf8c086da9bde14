"""Stand-in for basic-pitch's predict command (and, through stubs/prism, the Prism model).

Not a neural model: a plain autocorrelation pitch tracker over a 16-bit PCM WAV (numpy).
Frames louder than frame_threshold x the loudest frame are voiced; each run of one steady
pitch becomes a note; a same-pitch note restarts when the level jumps by onset_threshold.
Usage: python -m basic_pitch.predict OUTDIR AUDIO [--onset-threshold X] [--frame-threshold X]
       [--minimum-note-length MS] [--minimum-frequency HZ] [--maximum-frequency HZ]
Writes OUTDIR/<stem>_basic_pitch.mid; other options are accepted and ignored.
"""
import os
import struct
import sys
import wave

import numpy as np

HOP = 256
WIN = 2048


def read_wav(path):
    with wave.open(path, "rb") as w:
        sr, ch, width, n = w.getframerate(), w.getnchannels(), w.getsampwidth(), w.getnframes()
        raw = w.readframes(n)
    if width != 2:
        raise SystemExit("only 16-bit PCM WAV is supported: " + path)
    x = np.frombuffer(raw, dtype="<i2").astype(np.float64) / 32768.0
    if ch > 1:
        x = x.reshape(-1, ch).mean(axis=1)
    return x, sr


def frame_pitch(frame, sr, fmin, fmax):
    """Frequency of one frame by normalised autocorrelation, or 0 when it has no clear period."""
    f = frame - frame.mean()
    ac = np.fft.irfft(np.abs(np.fft.rfft(f, 2 * len(f))) ** 2)[: len(f)]
    if ac[0] <= 0:
        return 0.0
    lo, hi = int(sr / fmax), min(int(sr / fmin), len(f) - 2)
    if hi <= lo:
        return 0.0
    seg = ac[lo:hi] / ac[0]
    k = int(np.argmax(seg))
    if seg[k] < 0.5:
        return 0.0
    # the first lag close to the best one avoids octave-low picks
    for j in range(len(seg)):
        if seg[j] >= 0.9 * seg[k] and (j == 0 or seg[j] >= seg[j - 1]) and (j + 1 >= len(seg) or seg[j] >= seg[j + 1]):
            k = j
            break
    lag = lo + k
    if 0 < k < len(seg) - 1:  # parabolic refinement
        a, b, c = seg[k - 1], seg[k], seg[k + 1]
        d = a - 2 * b + c
        if d != 0:
            lag += 0.5 * (a - c) / d
    return sr / lag


def track(x, sr, frame_thr, onset_thr, min_ms, fmin, fmax):
    """Returns notes as (start_s, end_s, midi_pitch, velocity)."""
    n = max(0, (len(x) - WIN) // HOP + 1)
    rms = np.array([np.sqrt(np.mean(x[i * HOP: i * HOP + WIN] ** 2)) for i in range(n)])
    if n == 0 or rms.max() <= 0:
        return []
    gate = frame_thr * rms.max()
    pitches = []
    for i in range(n):
        p = 0
        if rms[i] >= gate:
            hz = frame_pitch(x[i * HOP: i * HOP + WIN], sr, fmin, fmax)
            if hz > 0:
                p = int(round(69 + 12 * np.log2(hz / 440.0)))
        pitches.append(p)
    notes, start = [], None
    for i in range(n + 1):
        p = pitches[i] if i < n else 0
        cur = pitches[start] if start is not None else 0
        restart = start is not None and p == cur and i > 0 and rms[i] > rms[i - 1] * (1 + onset_thr) * 2
        if start is not None and (p != cur or restart):
            t0, t1 = start * HOP / sr, (i * HOP + WIN / 2) / sr
            if (t1 - t0) * 1000 >= min_ms:
                level = float(rms[start:i].mean() / rms.max())
                notes.append((t0, t1, cur, max(1, min(127, int(60 + 67 * np.sqrt(level))))))
            start = None
        if start is None and p > 0:
            start = i
    return notes


def write_midi(path, notes):
    div, usq = 480, 500000  # 120 BPM: one second = 960 ticks

    def var(v):
        out = [v & 0x7F]
        v >>= 7
        while v:
            out.insert(0, (v & 0x7F) | 0x80)
            v >>= 7
        return bytes(out)

    ev = []
    for s, e, p, v in notes:
        ev.append((int(round(s * 960)), 1, p, v))
        ev.append((max(int(round(e * 960)), int(round(s * 960)) + 1), 0, p, 0))
    ev.sort(key=lambda t: (t[0], t[1]))
    trk = bytearray(b"\x00\xff\x51\x03" + usq.to_bytes(3, "big"))
    last = 0
    for t, on, p, v in ev:
        trk += var(t - last) + bytes([0x90 if on else 0x80, p, v if on else 64])
        last = t
    trk += b"\x00\xff\x2f\x00"
    with open(path, "wb") as f:
        f.write(b"MThd" + struct.pack(">IHHH", 6, 0, 1, div) + b"MTrk" + struct.pack(">I", len(trk)) + trk)


def options(argv, names):
    pos, opt, i = [], {}, 0
    while i < len(argv):
        a = argv[i]
        if a.startswith("--"):
            if a[2:] in names and i + 1 < len(argv):
                opt[a[2:]] = float(argv[i + 1])
                i += 1
            elif i + 1 < len(argv) and not argv[i + 1].startswith("--") and len(pos) >= 2:
                i += 1  # an option we ignore, with its value
        else:
            pos.append(a)
        i += 1
    return pos, opt


def main(argv):
    pos, o = options(argv, {"onset-threshold", "frame-threshold", "minimum-note-length", "minimum-frequency", "maximum-frequency"})
    if len(pos) < 2:
        print("usage: python -m basic_pitch.predict OUTDIR AUDIO [options]", file=sys.stderr)
        return 2
    outdir, audio = pos[0], pos[1]
    x, sr = read_wav(audio)
    notes = track(x, sr, o.get("frame-threshold", 0.3), o.get("onset-threshold", 0.5), o.get("minimum-note-length", 58),
                  o.get("minimum-frequency", 60), o.get("maximum-frequency", 2000))
    out = os.path.join(outdir, os.path.splitext(os.path.basename(audio))[0] + "_basic_pitch.mid")
    write_midi(out, notes)
    print("Predicting MIDI for %s ... %d notes -> %s" % (audio, len(notes), out))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
