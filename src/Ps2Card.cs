/*
 * Reads and builds raw memory-card images made of 1024-byte clusters. Loading parses the header in
 * the first page and works out the per-page stride (512 or 528 bytes) from the file size. It then
 * walks directory clusters through a two-level FAT (indirection cluster, then FAT cluster, then
 * entry) to total each save folder's files and bytes and read its icon.sys title. Build works the
 * other way: it packs folders from disk into sequential cluster chains, then writes the header,
 * indirection and FAT clusters and emits pages with ECC bytes in each page's spare area.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Yktk3Launcher
{
    public class Ps2Card
    {
        /// <summary>
        /// Fixed geometry used only by Build; a loaded card uses the values read from its own
        /// header instead.
        /// </summary>
        const int Page = 512, Pages = 16384, PagesPerCluster = 2, PagesPerBlock = 16;
        const int Clusters = 8192, Blocks = 1024, EntriesPerCluster = 256, Ifc = 8, FatClusters = 32;
        const int AllocOffset = 41, AllocEnd = 8135, ClusterSize = 1024;

        readonly byte[] raw;
        /// <summary>
        /// Geometry read from the loaded header; if validation fails early these stay zero and
        /// Valid stays false.
        /// </summary>
        readonly int stride, pagesPerCluster, clustersPerCard, allocOffset, allocEnd, rootCluster;
        readonly int[] ifc = new int[FatClusters];
        public readonly bool Valid;

        /// <summary>
        /// One 512-byte directory record; Exists and IsDirectory test single bits of Mode.
        /// </summary>
        class Entry
        {
            public ushort Mode;
            public int Length, Cluster;
            public DateTime Modified;
            public string Name;
            public bool Exists => (Mode & 0x8000) != 0;
            public bool IsDirectory => (Mode & 0x0020) != 0;
        }

        public static Ps2Card Load(string path)
        {
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var buffer = new byte[file.Length];
                int total = 0;
                while (total < buffer.Length)
                {
                    int n = file.Read(buffer, total, buffer.Length - total);
                    // A short read stops the loop, leaving the buffer's tail zeroed; the length
                    // check in the constructor then rejects the image.
                    if (n <= 0) break;
                    total += n;
                }
                return new Ps2Card(buffer);
            }
        }

        public Ps2Card(byte[] raw)
        {
            this.raw = raw;
            // Too short or missing signature returns with Valid false and every geometry field
            // zero.
            if (raw.Length < Page || !Encoding.ASCII.GetString(raw, 0, 27).StartsWith("Sony PS2 Memory Card Format")) return;
            pagesPerCluster = BitConverter.ToUInt16(raw, 42);
            clustersPerCard = BitConverter.ToInt32(raw, 48);
            allocOffset = BitConverter.ToInt32(raw, 52);
            allocEnd = BitConverter.ToInt32(raw, 56);
            rootCluster = BitConverter.ToInt32(raw, 60);
            for (int i = 0; i < FatClusters; i++) ifc[i] = BitConverter.ToInt32(raw, 80 + 4 * i);
            // Total page count. For example, 8192 clusters × 2 pages gives 16384 pages.
            long clusters = (long)clustersPerCard * pagesPerCluster;
            if (clusters <= 0 || pagesPerCluster <= 0) return;
            // The stride is bytes per page. A file of 16384 × 528 = 8650752 bytes gives 528,
            // meaning 512 data bytes plus 16 spare bytes per page.
            stride = (int)(raw.Length / clusters);
            Valid = (stride == Page || stride == 528) && raw.Length == clusters * stride;
        }

        bool InCard(long absolute) => absolute >= 0 && absolute < clustersPerCard;

        /// <summary>
        /// Gathers only the 512 data bytes of each page in the cluster and skips any spare bytes,
        /// so callers see contiguous cluster data whatever the stride.
        /// </summary>
        byte[] Cluster(int absolute)
        {
            var result = new byte[Page * pagesPerCluster];
            for (int p = 0; p < pagesPerCluster; p++)
                Buffer.BlockCopy(raw, (absolute * pagesPerCluster + p) * stride, result, p * Page, Page);
            return result;
        }

        /// <summary>
        /// Looks up a FAT entry for a cluster index relative to allocOffset. With 1024-byte
        /// clusters perFat is 256, so relative 1000 gives group 3: ifc[0] names the indirection
        /// cluster, its slot 3 names the FAT cluster, and slot 232 of that cluster holds the entry.
        /// </summary>
        uint Fat(int relative)
        {
            int perFat = Page * pagesPerCluster / 4;
            int group = relative / perFat;
            // 0xffffffff doubles as "unreadable", so any bad index or pointer ends a chain the
            // same way a real end marker does.
            if (relative < 0 || group / perFat >= ifc.Length || !InCard(ifc[group / perFat])) return 0xffffffff;
            var indirection = Cluster(ifc[group / perFat]);
            int table = BitConverter.ToInt32(indirection, group % perFat * 4);
            if (!InCard(table)) return 0xffffffff;
            var fat = Cluster(table);
            return BitConverter.ToUInt32(fat, relative % perFat * 4);
        }

        byte[] Read(int start, long length)
        {
            // The requested length is clamped to the card's total bytes, so a corrupt length field
            // cannot force a huge allocation.
            length = Math.Max(0L, Math.Min(length, (long)clustersPerCard * ClusterBytes));
            var result = new byte[length];
            long written = 0;
            int current = start, steps = 0;
            // The step cap stops a cyclic FAT chain from looping forever; the result keeps
            // whatever bytes were gathered.
            while (written < length && current >= 0 && InCard((long)allocOffset + current) && steps++ < clustersPerCard)
            {
                var cluster = Cluster(allocOffset + current);
                int count = (int)Math.Min(cluster.Length, length - written);
                Buffer.BlockCopy(cluster, 0, result, (int)written, count);
                written += count;
                uint next = Fat(current);
                // A chain continues only while the top bit of the entry is set; the low 31 bits
                // give the next relative cluster.
                if (next == 0xffffffff || (next & 0x80000000) == 0) break;
                current = (int)(next & 0x7fffffff);
            }
            return result;
        }

        /// <summary>
        /// Reads count 512-byte records starting at a relative cluster, two per 1024-byte cluster.
        /// If the chain is shorter than expected, count shrinks to the whole records actually read.
        /// </summary>
        List<Entry> Directory(int start, int count)
        {
            var result = new List<Entry>();
            if (count < 0) count = 0;
            var data = Read(start, count * (long)Page);
            count = Math.Min(count, data.Length / Page);
            for (int i = 0; i < count; i++)
            {
                int o = i * Page;
                // The name is NUL-terminated within at most 32 bytes.
                int n = 0;
                while (n < FatClusters && data[o + 64 + n] != 0) n++;
                result.Add(new Entry { Mode = BitConverter.ToUInt16(data, o), Length = BitConverter.ToInt32(data, o + 4), Cluster = BitConverter.ToInt32(data, o + 16), Modified = Time(data, o + 24), Name = Encoding.ASCII.GetString(data, o + 64, n) });
            }
            return result;
        }

        /// <summary>
        /// Timestamp layout: byte 1 seconds, 2 minutes, 3 hours, 4 day, 5 month, 6–7 year. It is
        /// shifted back nine hours to UTC and then shown as local time. Impossible values such as
        /// month 0 return DateTime.MinValue.
        /// </summary>
        static DateTime Time(byte[] d, int o)
        {
            try { return new DateTime(BitConverter.ToUInt16(d, o + 6), d[o + 5], d[o + 4], d[o + 3], d[o + 2], d[o + 1], DateTimeKind.Utc).AddHours(-9).ToLocalTime(); }
            catch { return DateTime.MinValue; }
        }

        public List<SaveInfo> Saves()
        {
            var result = new List<SaveInfo>();
            if (!Valid) return result;
            // The "." record's length field holds the root's entry count, so the first record is
            // read alone to learn how many to read.
            int rootLength = Directory(rootCluster, 1)[0].Length;
            // Skip(2) drops the "." and ".." records.
            foreach (var save in Directory(rootCluster, rootLength).Skip(2).Where(e => e.Exists && e.IsDirectory))
            {
                var info = new SaveInfo { Folder = save.Name, Modified = save.Modified };
                foreach (var file in Directory(save.Cluster, save.Length).Skip(2).Where(e => e.Exists && !e.IsDirectory))
                {
                    info.Files++;
                    info.Bytes += file.Length;
                    // 260 bytes covers the 68-byte title area starting at offset 192.
                    if (file.Name.Equals("icon.sys", StringComparison.OrdinalIgnoreCase) && file.Length >= 260)
                    {
                        var icon = Read(file.Cluster, file.Length);
                        info.Title = IconTitle(icon);
                    }
                }
                result.Add(info);
            }
            return result;
        }

        static string IconTitle(byte[] icon)
        {
            if (Encoding.ASCII.GetString(icon, 0, 4) != "PS2D") return null;
            // The title ends at the first NUL or after 68 bytes.
            int end = 0; while (end < 68 && icon[192 + end] != 0) end++;
            // The ushort at offset 6 is a byte offset that splits the title into two lines; it is
            // clamped to the title length so the second GetString stays in range.
            int lines = Math.Min(BitConverter.ToUInt16(icon, 6), end);
            var sjis = Encoding.GetEncoding(932);
            string a = sjis.GetString(icon, 192, lines).Trim();
            string b = sjis.GetString(icon, 192 + lines, end - lines).Trim();
            // NFKC folds full-width Shift-JIS characters (code page 932) into their plain forms,
            // for example full-width letters into ASCII.
            return (a + " " + b).Trim().Normalize(NormalizationForm.FormKC);
        }

        public int FreeClusters()
        {
            if (!Valid) return 0;
            int free = 0;
            int end = Math.Min(allocEnd, clustersPerCard);
            // 0x7fffffff marks a free entry, the same value Build writes for unused clusters.
            for (int i = 0; i < end; i++) if (Fat(i) == 0x7fffffff) free++;
            return free;
        }

        public int ClusterBytes => Page * pagesPerCluster;

        #region NAND build
        /// <summary>
        /// Lookup tables for Ecc128: Parity[i] is the parity of i's bits, and ColumnMasks[i] packs
        /// the parities of i masked by each column-line pattern.
        /// </summary>
        static readonly byte[] Parity = new byte[256], ColumnMasks = new byte[256];

        static Ps2Card()
        {
            for (int i = 0; i < 256; i++)
            {
                int p = i ^ i >> 4;
                p ^= p >> 2;
                p ^= p >> 1;
                Parity[i] = (byte)(p & 1);
            }
            int[] lines = { 0x55, 0x33, 0x0f, 0x00, 0xaa, 0xcc, 0xf0 };
            for (int i = 0; i < 256; i++)
            {
                int mask = 0;
                // Bit k of the mask is the parity of the byte's bits selected by lines[k]. Slot 3
                // has mask 0x00, so that bit is always 0.
                for (int bit = 0; bit < lines.Length; bit++) mask |= Parity[i & lines[bit]] << bit;
                ColumnMasks[i] = (byte)mask;
            }
        }

        /// <summary>
        /// Computes three ECC bytes for a 128-byte chunk: column parity from the mask table, plus
        /// two line codes that XOR in the byte index (and its complement) for every byte with odd
        /// parity.
        /// </summary>
        static void Ecc128(byte[] data, int offset, byte[] output, int at)
        {
            int column = 0x77, lineOdd = 0x7f, lineEven = 0x7f;
            for (int b = 0; b < 128; b++)
            {
                byte value = data[offset + b];
                column ^= ColumnMasks[value];
                if (Parity[value] != 0) { lineOdd ^= ~b; lineEven ^= b; }
            }
            output[at] = (byte)(column & 0xff);
            output[at + 1] = (byte)(lineOdd & 0x7f);
            output[at + 2] = (byte)(lineEven & 0xff);
        }

        static byte[] Stamp(DateTime local)
        {
            // This is the inverse of Time: the local time becomes UTC plus nine hours, and byte 0
            // and the seconds' fraction are left at zero.
            var jst = local.ToUniversalTime().AddHours(9);
            var result = new byte[8];
            result[1] = (byte)jst.Second;
            result[2] = (byte)jst.Minute;
            result[3] = (byte)jst.Hour;
            result[4] = (byte)jst.Day;
            result[5] = (byte)jst.Month;
            BitConverter.GetBytes((ushort)jst.Year).CopyTo(result, 6);
            return result;
        }

        /// <summary>
        /// The same stamp fills both timestamp slots at offsets 8 and 24; Directory reads only the
        /// one at 24.
        /// </summary>
        static byte[] DirEntry(ushort mode, int length, int cluster, int index, string name, byte[] stamp)
        {
            var entry = new byte[Page];
            BitConverter.GetBytes(mode).CopyTo(entry, 0);
            BitConverter.GetBytes(length).CopyTo(entry, 4);
            stamp.CopyTo(entry, 8);
            BitConverter.GetBytes(cluster).CopyTo(entry, 16);
            BitConverter.GetBytes(index).CopyTo(entry, 20);
            stamp.CopyTo(entry, 24);
            var bytes = Encoding.ASCII.GetBytes(name);
            // At most 31 name bytes are copied, leaving a NUL inside the 32-byte field that
            // Directory scans.
            Buffer.BlockCopy(bytes, 0, entry, 64, Math.Min(bytes.Length, 31));
            return entry;
        }

        public static byte[] Build(string importFolder, out int freeClusters)
        {
            var clusters = new byte[Clusters][];
            for (int i = 0; i < Clusters; i++)
            {
                clusters[i] = new byte[ClusterSize];
                for (int j = 0; j < ClusterSize; j++) clusters[i][j] = 0xff;
            }
            var fat = new uint[Clusters];
            // Entries below AllocEnd start free (0x7fffffff); the rest are 0xffffffff so nothing
            // beyond the allocatable area looks free.
            for (int i = 0; i < fat.Length; i++) fat[i] = i < AllocEnd ? 0x7fffffff : 0xffffffff;
            int nextFree = 0;

            // This is a bump allocator. Chains are always consecutive clusters starting at
            // nextFree, and each link sets the top bit that Read requires to continue.
            Func<int, List<int>> allocate = count =>
            {
                var chain = Enumerable.Range(nextFree, count).ToList();
                // A count of zero or a chain past AllocEnd throws before nextFree moves. Build
                // therefore never asks for zero clusters and skips empty files.
                if (chain.Count == 0 || chain[chain.Count - 1] >= AllocEnd) throw new InvalidOperationException("세이브가 8 MB 카드에 다 들어가지 않습니다.");
                nextFree += count;
                for (int i = 0; i + 1 < chain.Count; i++) fat[chain[i]] = 0x80000000u | (uint)chain[i + 1];
                fat[chain[chain.Count - 1]] = 0xffffffff;
                return chain;
            };

            Action<List<int>, byte[], byte> write = (chain, data, fill) =>
            {
                for (int index = 0; index < chain.Count; index++)
                {
                    var cluster = clusters[AllocOffset + chain[index]];
                    for (int b = 0; b < ClusterSize; b++)
                    {
                        int o = index * ClusterSize + b;
                        // Bytes past the data fill the last cluster: 0 for file contents, 0xff for
                        // directory records.
                        cluster[b] = o < data.Length ? data[o] : fill;
                    }
                }
            };

            var saves = new List<string>();
            if (importFolder != null) saves.AddRange(System.IO.Directory.GetDirectories(importFolder).OrderBy(d => Path.GetFileName(d), StringComparer.Ordinal));
            byte[] now = Stamp(DateTime.Now);
            int rootEntries = 2 + saves.Count;
            // Two 512-byte records fit per cluster, so 5 saves give 7 entries and (7+1)/2 = 4
            // clusters.
            var rootChain = allocate((rootEntries + 1) / 2);
            var root = new List<byte[]> { DirEntry(0x8427, rootEntries, 0, 0, ".", now), DirEntry(0xa426, 0, 0, 0, "..", now) };

            for (int saveIndex = 0; saveIndex < saves.Count; saveIndex++)
            {
                string save = saves[saveIndex];
                byte[] folderStamp = Stamp(System.IO.Directory.GetLastWriteTime(save));
                string[] files = System.IO.Directory.GetFiles(save).OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToArray();
                int saveEntries = 2 + files.Length;
                var saveChain = allocate((saveEntries + 1) / 2);
                // The "." record points back to the root's first cluster, and saveIndex + 2 is
                // this folder's position in the root after "." and "..".
                var entries = new List<byte[]> { DirEntry(0x8427, 0, rootChain[0], saveIndex + 2, ".", folderStamp), DirEntry(0x8427, 0, 0, 0, "..", folderStamp) };
                foreach (string file in files)
                {
                    var data = File.ReadAllBytes(file);
                    // A 2500-byte file needs (2500+1023)/1024 = 3 clusters. An empty file gets
                    // cluster 0 and length 0.
                    var chain = data.Length > 0 ? allocate((data.Length + ClusterSize - 1) / ClusterSize) : null;
                    if (chain != null) write(chain, data, 0);
                    entries.Add(DirEntry(0x8497, data.Length, chain != null ? chain[0] : 0, 0, Path.GetFileName(file), Stamp(File.GetLastWriteTime(file))));
                }
                // The save's directory is written only after its files are allocated, because its
                // records need their first clusters.
                write(saveChain, entries.SelectMany(e => e).ToArray(), 0xff);
                root.Add(DirEntry(0x842f, saveEntries, saveChain[0], 0, Path.GetFileName(save), folderStamp));
            }
            write(rootChain, root.SelectMany(e => e).ToArray(), 0xff);

            var superBlock = clusters[0];
            for (int i = 0; i < ClusterSize; i++) superBlock[i] = 0xff;
            var sb = new byte[338];
            Encoding.ASCII.GetBytes("Sony PS2 Memory Card Format ").CopyTo(sb, 0);
            Encoding.ASCII.GetBytes("1.2.0.0").CopyTo(sb, 28);
            BitConverter.GetBytes((ushort)Page).CopyTo(sb, 40);
            BitConverter.GetBytes((ushort)PagesPerCluster).CopyTo(sb, 42);
            BitConverter.GetBytes((ushort)PagesPerBlock).CopyTo(sb, 44);
            BitConverter.GetBytes((ushort)0xff00).CopyTo(sb, 46);
            // Values written at offsets 48 onward: cluster count, allocation offset, allocation
            // end, root cluster 0, then two further fixed values. The constructor reads the first
            // four of these back.
            var layout = new[] { Clusters, AllocOffset, AllocEnd, 0, 0x03ff, 0x03fe };
            for (int i = 0; i < layout.Length; i++) BitConverter.GetBytes(layout[i]).CopyTo(sb, 48 + 4 * i);
            // The indirection cluster number goes in the first slot at offset 80, which the
            // constructor reads as ifc[0].
            BitConverter.GetBytes(Ifc).CopyTo(sb, 80);
            for (int i = 0; i < FatClusters; i++) BitConverter.GetBytes(0xffffffff).CopyTo(sb, 208 + 4 * i);
            sb[336] = 0x02; sb[337] = 0x52;
            sb.CopyTo(superBlock, 0);

            // The layout is cluster 8 for indirection, clusters 9–40 for the 32 FAT clusters, and
            // allocatable data from cluster 41 (AllocOffset). That gives 32 × 256 = 8192 FAT
            // entries, one per cluster.
            var indirection = clusters[8];
            for (int i = 0; i < EntriesPerCluster; i++) BitConverter.GetBytes(i < FatClusters ? Ifc + 1 + i : 0).CopyTo(indirection, 4 * i);
            for (int group = 0; group < FatClusters; group++)
                for (int i = 0; i < EntriesPerCluster; i++) BitConverter.GetBytes(fat[group * EntriesPerCluster + i]).CopyTo(clusters[Ifc + 1 + group], 4 * i);

            // 1024 blocks × 16 pages × 528 bytes = 8650752 bytes. The zero-initialised array
            // leaves the last 4 spare bytes of each page at 0.
            var image = new byte[Blocks * PagesPerBlock * 528];
            for (int cluster = 0; cluster < Clusters; cluster++)
            {
                for (int page = 0; page < PagesPerCluster; page++)
                {
                    int o = (cluster * PagesPerCluster + page) * 528;
                    Buffer.BlockCopy(clusters[cluster], page * Page, image, o, Page);
                    // Each 512-byte page gets four 3-byte ECC codes, one per 128-byte quarter,
                    // filling the first 12 spare bytes.
                    for (int part = 0; part < 4; part++) Ecc128(clusters[cluster], page * Page + part * 128, image, o + Page + part * 3);
                }
            }
            // Allocation is strictly sequential, so everything from nextFree up to AllocEnd is
            // still free.
            freeClusters = AllocEnd - nextFree;
            return image;
        }
        #endregion
    }
}
