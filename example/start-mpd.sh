#!/usr/bin/env bash
# Starts a real mpd for the example host and the tests: its own config in DIR, a null audio output,
# 127.0.0.1:PORT, and three short tagged tracks of silence playing on repeat.
# Usage: start-mpd.sh DIR PORT    (stop it with: mpd --kill DIR/mpd.conf)
set -euo pipefail
dir=$(realpath -m "$1")
port=$2
mkdir -p "$dir/music"

track() { # file title artist album
  [ -f "$dir/music/$1" ] || head -c 529200 /dev/zero |
    oggenc -Q -r -t "$2" -a "$3" -l "$4" -o "$dir/music/$1" -
}
track 1.ogg "Quiet Morning" "Silence Band" "Empty Rooms"
track 2.ogg "Pause Between" "Null Output" "Zero Samples"
track 3.ogg "Rest" "Tacet Ensamble" "Four Minutes"

cat > "$dir/mpd.conf" <<CONF
music_directory "$dir/music"
db_file "$dir/database"
pid_file "$dir/pid"
log_file "$dir/log"
bind_to_address "127.0.0.1"
port "$port"
zeroconf_enabled "no"
audio_output {
  type "null"
  name "silence"
}
CONF
mpd "$dir/mpd.conf"

send() { # sends commands on a fresh connection and prints the answers
  exec 3<>"/dev/tcp/127.0.0.1/$port"
  read -r _ <&3
  printf '%s\n' "$@" close >&3
  cat <&3
  exec 3<&-
}
for _ in $(seq 50); do
  (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
  sleep 0.1
done
send update >/dev/null
while send status | grep -q '^updating_db'; do sleep 0.1; done
send clear 'add 1.ogg' 'add 2.ogg' 'add 3.ogg' 'repeat 1' play >/dev/null
echo "mpd playing on 127.0.0.1:$port"
