"""Stand-in for ctranslate2 (PyPI is not reachable here): import-only, as the runtime probe and the
faster_whisper stand-in call none of its members."""
