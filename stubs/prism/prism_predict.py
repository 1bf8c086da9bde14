"""Stand-in for the Prism pitch model (can't be had here); the program finds it as
<ToolsDir>/prism/prism_predict.py. It runs the same plain tracker as the basic-pitch stand-in
(stubs/basic_pitch on PYTHONPATH) with Prism's own thresholds.
Usage: prism_predict.py AUDIO OUT.mid [--frame-threshold X] [--onset-threshold X] [--min-frames N]
"""
import sys

from basic_pitch import predict


def main(argv):
    pos, o = predict.options(argv, {"frame-threshold", "onset-threshold", "min-frames"})
    if len(pos) < 2:
        print("usage: prism_predict.py AUDIO OUT.mid [options]", file=sys.stderr)
        return 2
    x, sr = predict.read_wav(pos[0])
    min_ms = o.get("min-frames", 5) * predict.HOP * 1000.0 / sr
    notes = predict.track(x, sr, o.get("frame-threshold", 0.3), o.get("onset-threshold", 0.5), min_ms, 60, 2000)
    predict.write_midi(pos[1], notes)
    print("prism: %d notes -> %s" % (len(notes), pos[1]))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
