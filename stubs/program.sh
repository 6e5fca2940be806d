#!/bin/sh
# Stand-in for the outside Windows programs that CompleteInstall.exe starts (OPCServerReg.exe,
# StudioOleServerReg.exe, Studio Manager.exe, unins000.exe, REGINI.exe, KBDBLOCKINSTALL.EXE,
# novapk.exe, regsvr32.exe, mdm.exe): appends its own path and its arguments as one line to the
# file named by STUB_LOG, and exits 0.
echo "$0 $*" >> "$STUB_LOG"
