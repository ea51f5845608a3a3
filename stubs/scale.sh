#!/usr/bin/env bash
# Stand-in for the weighing scale on a COM port: with-stubs.sh puts it at the far
# end of the pseudo-terminal $STUBS_OUT/ttyScale. It answers each "W" with one
# line, the text of $STUBS_OUT/weight.txt.
while IFS= read -r -n 1 c; do
    [ "$c" = W ] && printf '%s\r\n' "$(cat "$STUBS_OUT/weight.txt")"
done
