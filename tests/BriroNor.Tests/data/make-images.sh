#!/bin/sh
# Makes ntfs.img.gz and exfat.img.gz for DiskTests (they need FUSE mounts: run once as root, check in the .gz).
# Both hold docs/readme.txt, docs/deep/deeper/nested.txt, a fragmented docs/large.bin (written in pieces between
# other files) and Gone.txt, deleted; NTFS also packed/text.txt, compressed. Content: blocks of 4096 bytes,
# each "NAME NNNNN" (numbered from FIRST) and filler, so that a misplaced piece shows.
set -eu
cd "$(dirname "$0")"
export TZ=UTC
m=$(mktemp -d)
blocks() { i=${4:-0}; while [ $i -lt $((${4:-0} + $2)) ]; do printf '%-5s %05d\n' "$1" $i; head -c 4084 /dev/zero | tr '\0' "$3"; i=$((i + 1)); done; }
fill() {
  mkdir -p "$m/docs/deep/deeper" "$m/spacer"
  printf 'Hello from the test volume.\n' > "$m/docs/readme.txt"
  blocks nest 3 n > "$m/docs/deep/deeper/nested.txt"
  for k in 1 2 3 4 5 6 7 8; do blocks large 4 L $((k * 4 - 4)) >> "$m/docs/large.bin"; blocks pad 1 p > "$m/spacer/$k"; done
  blocks gone 5 g > "$m/Gone.txt"
}
stamp() { find "$m" -mindepth 1 -exec touch -d '2021-05-06 07:08:10' {} +; }

rm -f ntfs.img exfat.img
truncate -s 3M ntfs.img
mkfs.ntfs -q -F -f -c 512 -L "Test NTFS" ntfs.img 2> /dev/null
ntfs-3g -o compression ntfs.img "$m"
mkdir "$m/packed"
setfattr -h -v 0x00000800 -n system.ntfs_attrib_be "$m/packed"
fill
# Text in most compression units; one unit of hashes (SHA-256 of 1 to 256), which does not compress.
hashes() { i=1; while [ $i -le 256 ]; do printf %s $i | sha256sum | cut -c1-64 | xxd -r -p; i=$((i + 1)); done; }
{ blocks text 6 t; hashes; blocks text 6 t 6; } > "$m/packed/text.txt"
stamp; sync
rm "$m/Gone.txt"
umount "$m"
# $UpCase (128 KiB of counting numbers, which gzip cannot shrink) is blanked; the reader never uses it.
upcase=$(ntfsinfo -i 10 -v ntfs.img | awk '/Runlist/ { getline; print $2 }')
dd if=/dev/zero of=ntfs.img bs=512 seek=$((upcase)) count=256 conv=notrunc status=none

truncate -s 3M exfat.img
mkfs.exfat -L "Test exFAT" exfat.img > /dev/null
loop=$(losetup -f --show exfat.img)
mount.exfat-fuse "$loop" "$m"
fill; stamp; sync
rm "$m/Gone.txt"
umount "$m"
losetup -d "$loop"

rmdir "$m"
gzip -9 -f ntfs.img exfat.img
