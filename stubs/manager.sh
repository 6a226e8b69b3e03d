#!/bin/sh
# Stand-in for manager.exe, the management service that upd.exe starts once it has stopped the
# player: copied as manager.exe beside upd.exe, it only records in manager.started that it ran.
echo started > "$(dirname "$0")/manager.started"
