#!/bin/sh
# Maakt de voorbeeldmap voor `Zip.exe --proef map log.txt`: map/bron/"Vakantie é" en
# map/archieven, met Debians eigen gereedschap (7z, tar, bsdtar, gzip, python3). De gewone zip komt
# uit 7z, dat de UTF-8-vlag zet; Info-ZIP's zip zet die niet, en dan zijn de namen codepagina 437.
# RAR-voorbeelden kunnen hier niet gemaakt worden; zie de README.
set -e
map=${1:-proefmap}
rm -rf "$map"
b="$map/bron/Vakantie é"
mkdir -p "$b/leeg" "$b/sub/diep" "$map/archieven"
printf 'Een klein bestand, met é.\n' > "$b/klein é.txt"
printf 'Diep weggestopt.\n' > "$b/sub/diep/notitie.txt"
seq 1 30000 > "$b/sub/getallen.txt"
head -c 100000 /dev/urandom > "$b/willekeurig.bin"
a=$(cd "$map/archieven" && pwd)
cd "$map/bron"
7z a -bd -y -tzip "$a/zip.zip" "Vakantie é" > /dev/null
7z a -bd -y "$a/7z.7z" "Vakantie é" > /dev/null
tar -cf "$a/tar.tar" "Vakantie é"
tar -czf "$a/tar.tar.gz" "Vakantie é"
tar -cjf "$a/tar.tar.bz2" "Vakantie é"
tar -cJf "$a/tar.tar.xz" "Vakantie é"
tar --zstd -cf "$a/tar.tar.zst" "Vakantie é"
gzip -c "Vakantie é/klein é.txt" > "$a/los.txt.gz"
7z a -bd -y -tzip -mem=ZipCrypto -pgeheim "$a/versleuteld-zipcrypto.zip" "Vakantie é" > /dev/null
7z a -bd -y -tzip -mem=AES128 -pgeheim "$a/versleuteld-aes.zip" "Vakantie é" > /dev/null
7z a -bd -y -tzip -mem=AES256 -pgeheim "$a/versleuteld-7z-aes.zip" "Vakantie é" > /dev/null
7z a -bd -y -pgeheim -mhe=on "$a/versleuteld.7z" "Vakantie é" > /dev/null
python3 - "$a/gevaarlijk.zip" <<'PY'
import sys, zipfile
with zipfile.ZipFile(sys.argv[1], "w") as z:
    z.writestr("netjes.txt", "netjes\n")
    z.writestr("../ontsnapt.txt", "mag er niet uit\n")
PY
