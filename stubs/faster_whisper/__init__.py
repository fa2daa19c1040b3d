"""Stand-in for the faster_whisper package: PyPI is not reachable here, and speech recognition would
outgrow all its callers. It recognises no speech. It decodes the audio with PyAV, finds the spans of
sound in the signal (spans part at 0.3 s or more of silence) and takes their words from the audio
file's "lyrics" tag: line i of the tag is spoken in span i, its words spread over the span by their
length. Without the tag, segments come without words."""
import collections
import os

import av
import numpy

Word = collections.namedtuple("Word", "start end word probability")
Segment = collections.namedtuple("Segment", "id start end text words")
TranscriptionInfo = collections.namedtuple("TranscriptionInfo", "language language_probability duration")

RATE = 16000
FRAME = RATE // 50


def _decode(audio):
    """Returns the mono samples at RATE as floats and the lyrics tag ("" when there is none)."""
    with av.open(audio) as container:
        tags = dict(container.metadata)
        stream = container.streams.audio[0]
        tags.update(stream.metadata)
        resampler = av.AudioResampler(format="s16", layout="mono", rate=RATE)
        chunks = [out.to_ndarray().reshape(-1) for frame in container.decode(stream)
                  for out in resampler.resample(frame)]
        chunks += [out.to_ndarray().reshape(-1) for out in resampler.resample(None)]
    samples = numpy.concatenate(chunks).astype(numpy.float32) / 32768 if chunks else numpy.zeros(0)
    lyrics = next((value for key, value in tags.items() if key.lower().startswith("lyrics")), "")
    return samples, lyrics


def _spans(samples):
    """(start, end) seconds of each run of sound, runs closer than 0.3 s joined."""
    frames = len(samples) // FRAME
    if not frames:
        return []
    energy = numpy.sqrt(numpy.mean(samples[:frames * FRAME].reshape(frames, FRAME) ** 2, axis=1))
    loud = energy > max(0.001, energy.max() * 0.1)
    spans = []
    for index in numpy.flatnonzero(loud):
        start, end = index * FRAME / RATE, (index + 1) * FRAME / RATE
        if spans and start - spans[-1][1] < 0.3:
            spans[-1][1] = end
        else:
            spans.append([start, end])
    return [tuple(span) for span in spans]


def _spread(text, start, end):
    words = text.split()
    total = sum(len(word) for word in words)
    result, at = [], start
    for word in words:
        step = (end - start) * len(word) / total
        result.append(Word(round(at, 3), round(at + step, 3), word, 1.0))
        at += step
    return result


class WhisperModel:
    def __init__(self, model_size_or_path, device="auto", compute_type="default", **options):
        if not os.path.isfile(os.path.join(model_size_or_path, "model.bin")):
            raise RuntimeError("Unable to open file 'model.bin' in model '%s'" % model_size_or_path)
        self.model_path = model_size_or_path

    def transcribe(self, audio, language=None, word_timestamps=False, **options):
        samples, lyrics = _decode(audio)
        lines = [line.strip() for line in lyrics.splitlines() if line.strip()]
        segments = []
        for index, (start, end) in enumerate(_spans(samples)):
            text = lines[index] if index < len(lines) else ""
            words = _spread(text, start, end) if word_timestamps and text else None
            segments.append(Segment(index, start, end, text, words))
        return iter(segments), TranscriptionInfo(language, 1.0, len(samples) / RATE)
