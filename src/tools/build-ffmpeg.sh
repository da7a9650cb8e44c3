#!/usr/bin/env bash
# Headend: compileaza ffmpeg cu NVENC si filtrele CUDA (scale_cuda, yadif_cuda, overlay_cuda, hwupload_cuda)
# in /usr/local/lib/headend/ffmpeg/<versiune> si muta legatura "current" pe el. Ruleaza ca root.
set -euo pipefail

FFMPEG_VERSION=7.1.1
NV_HEADERS=12.1.14.0
ROOT=/usr/local/lib/headend/ffmpeg
PREFIX="$ROOT/$FFMPEG_VERSION"

[ "$(id -u)" -eq 0 ] || { echo "Ruleaza ca root." >&2; exit 1; }

if [ ! -x "$PREFIX/bin/ffmpeg" ]; then
  if command -v apt-get >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends \
      build-essential clang nasm pkg-config curl ca-certificates xz-utils
  fi
  for tool in cc clang make nasm pkg-config curl tar; do
    command -v "$tool" >/dev/null || { echo "Lipseste: $tool" >&2; exit 1; }
  done

  work=$(mktemp -d)
  trap 'rm -rf "$work"' EXIT
  cd "$work"
  curl -fsSL "https://github.com/FFmpeg/nv-codec-headers/archive/refs/tags/n$NV_HEADERS.tar.gz" | tar xz
  make -C "nv-codec-headers-n$NV_HEADERS" install PREFIX="$work/nv" >/dev/null
  curl -fsSL "https://ffmpeg.org/releases/ffmpeg-$FFMPEG_VERSION.tar.xz" | tar xJ
  cd "ffmpeg-$FFMPEG_VERSION"
  PKG_CONFIG_PATH="$work/nv/lib/pkgconfig" ./configure --prefix="$PREFIX" \
    --disable-debug --disable-doc --enable-gpl \
    --enable-ffnvcodec --enable-cuda-llvm --enable-nvenc --enable-nvdec --enable-cuvid
  make -j"$(nproc)"
  make install
fi

# Ce cere Upscaler: fara ele build-ul nu se foloseste.
have=$("$PREFIX/bin/ffmpeg" -hide_banner -filters; "$PREFIX/bin/ffmpeg" -hide_banner -encoders)
for f in scale_cuda yadif_cuda overlay_cuda hwupload_cuda h264_nvenc; do
  grep -qw "$f" <<<"$have" || { echo "Lipseste din build: $f" >&2; exit 1; }
done

ln -sfn "$PREFIX" "$ROOT/current.new"
mv -T "$ROOT/current.new" "$ROOT/current"
echo "ffmpeg Headend: $ROOT/current/bin/ffmpeg ($FFMPEG_VERSION)"
