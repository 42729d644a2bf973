#!/usr/bin/env bash
# Builds everything, starts MariaDB and the server stand-in, and runs the tests or one program.
#   ./run.sh test              build, start the stand-ins, run all tests
#   ./run.sh build             build only
#   ./run.sh ctc               start Chistach (ctc.exe) in the install folder bin/
#   ./run.sh promotester       start PromoTester.exe in bin/ (needs a display)
#   ./run.sh sync ARGS...      start SyncUploader.exe in bin/ with its 5 arguments
#   ./run.sh task ARGS...      start TaskUploader.exe in bin/ with its 7 arguments
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
# the native stand-ins are in bin/, mapped by bin/mono.config (stubs/native/Makefile); libwinpaths.so
# turns the code's `\` paths into `/` (see README)
export LD_LIBRARY_PATH="$PWD/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_CONFIG="$PWD/bin/mono.config"

build() {
  if [ -f stubs/native/Makefile ]; then make -s -C stubs/native; fi
  dotnet build Clients.slnx -v q -nologo
  # TaskUploader's emotion service (settings emovUrl, screenUrl) -> the server stand-in's endpoints
  sed -i 's#https://api.emo-service.example/#http://127.0.0.1:8765/#' bin/TaskUploader.exe.config
}

servers() {
  if [ -x stubs/server/start.sh ]; then stubs/server/start.sh; fi
}

cmd="${1:-test}"; shift || true
case "$cmd" in
  build) build ;;
  # -m:1: one test project at a time; under Mono a process that ends while Chistach or
  # SyncUploader reads the process list stops their wait with an error
  test) build; servers; LD_PRELOAD="$PWD/bin/libwinpaths.so" xvfb-run -a dotnet test Clients.slnx --no-build -m:1 "$@" ;;
  ctc) build; cd bin; LD_PRELOAD="$PWD/libwinpaths.so" exec mono ctc.exe "$@" ;;
  promotester) build; servers; cd bin; LD_PRELOAD="$PWD/libwinpaths.so" exec mono PromoTester.exe "$@" ;;
  sync) build; servers; cd bin; LD_PRELOAD="$PWD/libwinpaths.so" exec mono SyncUploader.exe "$@" ;;
  task) build; servers; cd bin; LD_PRELOAD="$PWD/libwinpaths.so" exec mono TaskUploader.exe "$@" ;;
  *) echo "unknown command: $cmd" >&2; exit 2 ;;
esac
