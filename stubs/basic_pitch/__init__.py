# Stand-in for the basic-pitch package (its model can't be had here): only `python -m
# basic_pitch.predict OUTDIR AUDIO [options]`, backed by the plain pitch tracker in predict.py.
