using System;
using System.IO;
using System.Text;
using Xunit;

// The tests share the registry, and a game started by one test would count as running in another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Yktk3Launcher.Tests {
    /// <summary>A launcher's folder made for one test, with the game's stand-in copied in when asked.</summary>
    public sealed class LauncherFolder : IDisposable {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "yktk3-test-" + Guid.NewGuid().ToString("N"));

        public LauncherFolder(bool game = false) {
            Directory.CreateDirectory(Dir);
            if (game) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Game.Exe), Path.Combine(Dir, Game.Exe));
        }

        public string PathOf(params string[] parts) { return Path.Combine(Dir, Path.Combine(parts)); }

        /// <summary>
        /// Writes a small ISO 9660 image: the primary volume descriptor at sector 16, and a root
        /// directory at sector 18 with a record for each name, carrying its ";1" version.
        /// </summary>
        public static void Iso(string path, params string[] names) {
            byte[] image = new byte[20 * 2048];
            int pvd = 16 * 2048;
            image[pvd] = 1;
            Encoding.ASCII.GetBytes("CD001").CopyTo(image, pvd + 1);
            BitConverter.GetBytes(18).CopyTo(image, pvd + 156 + 2);
            BitConverter.GetBytes(2048).CopyTo(image, pvd + 156 + 10);
            int at = 18 * 2048;
            foreach (string name in names) {
                byte[] bytes = Encoding.ASCII.GetBytes(name + ";1");
                int length = 33 + bytes.Length + (bytes.Length % 2 == 0 ? 1 : 0);
                image[at] = (byte)length;
                image[at + 32] = (byte)bytes.Length;
                bytes.CopyTo(image, at + 33);
                at += length;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, image);
        }

        public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
    }
}
