/*
 * Checks whether a disc image holds the game's boot file by reading the ISO 9660 primary volume
 * descriptor and the root directory's records. It also searches game folders near the launcher for
 * such an image. Find calls HasGame on each .iso it meets, so the first valid match, in name order
 * and starting closest to the launcher's folder, wins.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Yktk3Launcher {
    /// <summary>
    /// 디스크 이미지를 고르는 일의 바탕이다. ISO 9660을 직접 읽어 SLPM_658.53이 부트 대상인지 확인한다.
    /// </summary>
    public static class Disc {
        private const string BootElf = "SLPM_658.53";

        /// <summary>ISO 9660(Form 1, 2048바이트 섹터)을 직접 읽어 SLPM_658.53이 부트 대상인지 확인한다.</summary>
        public static bool HasGame(string path) {
            try {
                using (FileStream disc = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    byte[] buf = new byte[2048];
                    // Sector 16 holds the primary volume descriptor, with "CD001" at offset 1.
                    disc.Position = 16L * 2048;
                    if (disc.Read(buf, 0, buf.Length) != buf.Length || Encoding.ASCII.GetString(buf, 1, 5) != "CD001") return false;
                    // The root directory record starts at offset 156. Its extent LBA is at +2 and
                    // its data length at +10, read as little-endian. The read is capped at 1 MiB.
                    long root = BitConverter.ToUInt32(buf, 156 + 2);
                    byte[] dir = new byte[(int)Math.Min(BitConverter.ToUInt32(buf, 156 + 10), 1024 * 1024)];
                    disc.Position = root * 2048; int read = disc.Read(dir, 0, dir.Length);
                    for (int i = 0; i + 33 < read;) {
                        int len = dir[i];
                        // A zero length byte marks padding at the end of a sector, so i jumps to
                        // the next 2048 boundary. For example, i = 2100 becomes 4096.
                        if (len == 0) { i = (i / 2048 + 1) * 2048; continue; }
                        string name = Encoding.ASCII.GetString(dir, i + 33, Math.Min(dir[i + 32], read - i - 33));
                        // Drops the ";1" version suffix before comparing.
                        if (string.Equals(name.Split(';')[0], BootElf, StringComparison.OrdinalIgnoreCase)) return true;
                        i += len;
                    }
                }
            } catch (Exception) { }
            // Any I/O error or malformed structure ends up here as false.
            return false;
        }

        /// <summary>폴더와 그 위 세 단계의 game 폴더를 찾는다. 여러 개면 이름순으로 첫 번째.</summary>
        public static string Find(string dir) {
            // Checks the folder itself and up to three parents, and it stops early at the root,
            // where GetDirectoryName returns null.
            for (int depth = 0; depth <= 3 && dir != null; depth++, dir = Path.GetDirectoryName(dir)) {
                string gameDir = Path.Combine(dir, "game");
                if (!Directory.Exists(gameDir)) continue;
                foreach (string file in Directory.GetFiles(gameDir).OrderBy(f => f, StringComparer.OrdinalIgnoreCase)) {
                    if (string.Equals(Path.GetExtension(file), ".iso", StringComparison.OrdinalIgnoreCase) && HasGame(file)) return file;
                }
            }
            return null;
        }
    }
}
