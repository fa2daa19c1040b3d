"""Stand-in for onnxruntime (PyPI is not reachable here): import-only, as the runtime probe calls
none of its members."""
