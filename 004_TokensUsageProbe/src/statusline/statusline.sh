#!/bin/sh
# Claude Code status line for TokensUsage: reads the status-line JSON on stdin, posts it to the
# Probe on this computer (POST api/statusline) and prints one status line.
# Usage (as StatuslineSetup registers it): sh statusline.sh <port> <config>
port="$1"
input=$(cat)
printf '%s' "$input" | curl -s -m 2 -o /dev/null -H 'Content-Type: application/json' \
    --data-binary @- "http://127.0.0.1:${port}/api/statusline" >/dev/null 2>&1
model=$(printf '%s' "$input" | sed -n 's/.*"display_name"[[:space:]]*:[[:space:]]*"\([^"]*\)".*/\1/p' | head -n 1)
printf 'TokensUsage | %s\n' "${model:-Claude}"
