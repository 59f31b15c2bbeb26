#!/bin/sh
# Stand-in for the CPU test programs: the build lays it out under each program's name
# (IPDT/avx.exe, processor.exe, ...). It prints its name and arguments and a few progress lines,
# then exits with Pass (0), or with the number in IPDT_EXIT_CODE when that is set. It first waits
# for its input to close, so that the runner reads its start time while it runs.
read -r _
echo "$(basename "$0" .exe) $*"
for percent in 25 50 75 100; do
    echo "<percent>$percent</percent>"
done
exit "${IPDT_EXIT_CODE:-0}"
