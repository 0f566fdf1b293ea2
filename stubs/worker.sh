#!/bin/sh
# Stand-in for a worker process (such as a PDF signing worker), which is the caller's own program
# and is not part of this library. It speaks the same line protocol on stdin/stdout, and its
# replies are computed from what it is sent:
#   worker.sh [STARTUP LINE...]  prints its arguments as its first line, when there are any
#   worker.sh --fail TEXT        prints TEXT to stderr and exits with 1 at once
# For each line read (a trailing CR is dropped):
#   Exit              ends the worker
#   Sleep|N           waits N seconds, then answers like any other line
#   Stderr|TEXT       writes TEXT to stderr, then answers like any other line
#   Echo              reads a length line and that many raw bytes, and sends both back
#   Last              answers "Last response|0|" and the line read before it, lower-cased
#   NAME|REST         answers "NAME response|REST" with REST lower-cased
#   NAME              answers "NAME response|0|"
if [ "$1" = "--fail" ]; then
    shift
    echo "$*" >&2
    exit 1
fi
[ $# -gt 0 ] && echo "$*"

last=""
while IFS= read -r line; do
    line=$(printf '%s' "$line" | tr -d '\r')
    case "$line" in
        Exit) exit 0 ;;
        Sleep\|*) sleep "${line#Sleep|}" ;;
        Stderr\|*) echo "${line#Stderr|}" >&2 ;;
        Echo)
            IFS= read -r length
            length=$(printf '%s' "$length" | tr -d '\r')
            echo "$length"
            head -c "$length"
            continue ;;
    esac
    case "$line" in
        Last) name=Last; rest="0|$last" ;;
        *\|*) name=${line%%|*}; rest=${line#*|} ;;
        *) name=$line; rest="0|" ;;
    esac
    printf '%s response|%s\n' "$name" "$(printf '%s' "$rest" | tr 'A-Z' 'a-z')"
    last=$line
done
