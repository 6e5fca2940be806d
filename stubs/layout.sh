#!/bin/sh
# Lays out a stand-in install folder at $1, with stubs/program.sh under the name of each outside
# program that CompleteInstall.exe starts. Start the program from $1/Setup.
set -e
dir=$1
program=$(dirname "$0")/program.sh
mkdir -p "$dir/Setup" "$dir/Bin/PROTEQ" "$dir/PDF" "$dir/Windows/SysWOW64" \
    "$dir/Redist/KBDBlock/kbdblockinstallx64" "$dir/Redist/KBDBlock/kbdblockinstallx86"
ln -sfn Bin "$dir/bin"
for name in Bin/OPCServerReg.exe Bin/StudioOleServerReg.exe "Bin/Studio Manager.exe" \
    Bin/unins000.exe Bin/mdm.exe Bin/PROTEQ/REGINI.exe PDF/novapk.exe Windows/SysWOW64/regsvr32.exe \
    Redist/KBDBlock/kbdblockinstallx64/KBDBLOCKINSTALL.EXE Redist/KBDBlock/kbdblockinstallx86/KBDBLOCKINSTALL.EXE
do
    cp "$program" "$dir/$name"
    chmod +x "$dir/$name"
done
touch "$dir/Bin/pdm.dll" "$dir/Bin/msdbg2.dll"
