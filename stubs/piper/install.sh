#!/bin/bash
# Puts the Piper stand-in where RuntimeVoice looks for Piper: installs Debian's espeak-ng if it is
# missing, copies stubs/piper/piper to GameData/Veldalix/PluginData/Runtime/linux/piper and
# creates a blank model and model config (Runtime/voices/NAME.onnx and NAME.onnx.json, which
# RuntimeVoice.Missing requires) for every voice in RuntimeDelivery.All. Safe to run again.
set -euo pipefail
cd "$(dirname "$0")/../.."

if ! command -v espeak-ng >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y espeak-ng
fi

runtime=GameData/Veldalix/PluginData/Runtime
install -D -m 755 stubs/piper/piper "$runtime/linux/piper"
mkdir -p "$runtime/voices"
for voice in es_ES-davefx-medium es_MX-claude-high es_MX-ald-medium; do
    touch "$runtime/voices/$voice.onnx" "$runtime/voices/$voice.onnx.json"
done
