using System;
using Xunit;

namespace Yktk3Launcher.Tests {
    public class HomeTests {
        [Fact]
        public void DiscImageTakesTheConfiguredIsoBeforeTheGameFolder() {
            using (var folder = new LauncherFolder()) {
                var launcher = new Launcher(folder.Dir);
                // With no Iso setting and no game folder there is no image.
                Assert.Null(launcher.DiscImage);
                LauncherFolder.Iso(folder.PathOf("game", "mine.iso"), "SLPM_658.53");
                Assert.Equal(folder.PathOf("game", "mine.iso"), launcher.DiscImage);
                // The configured path wins even though no file is there.
                launcher.SetConfig("Game", "Iso", @"D:\images\picked.iso");
                Assert.Equal(@"D:\images\picked.iso", launcher.DiscImage);
            }
        }

        [Fact]
        public void PlayTimeAddsUpWholeSeconds() {
            using (var folder = new LauncherFolder()) {
                var launcher = new Launcher(folder.Dir);
                // Each span is cut to whole seconds: 90.7 adds 90, and the next 30 makes 120.
                launcher.AddPlayTime(TimeSpan.FromSeconds(90.7));
                launcher.AddPlayTime(TimeSpan.FromSeconds(30));
                Assert.Equal("120", launcher.State("PlayTimeSeconds"));
                Assert.NotEqual("", launcher.State("LastPlayed"));
                // A value that can't be read starts the count again.
                launcher.SetState("PlayTimeSeconds", "x");
                launcher.AddPlayTime(TimeSpan.FromSeconds(5));
                Assert.Equal("5", launcher.State("PlayTimeSeconds"));
            }
        }

        [Fact]
        public void RecommendationFitsTheScreenWithinWhatTheGraphicsCardHolds() {
            using (var folder = new LauncherFolder()) {
                var launcher = new Launcher(folder.Dir);
                // 8L << 30 is 8 GiB of video memory, and a 1080p screen gets scale 2.
                Recommendation.Apply(launcher, new PcInfo { Gpu = "Intel(R) UHD Graphics 770", Vram = 8L << 30, ScreenWidth = 1920, ScreenHeight = 1080 });
                Assert.Equal("2", launcher.Config("Video", "InternalResolution"));
                Assert.Equal("4", launcher.Config("Video", "AnisotropicFiltering"));
                Assert.Equal("1", launcher.Config("Video", "FXAA"));
                // The 4 GiB card holds a 4K screen to 3, where the 12 GiB card below gets 5.
                Recommendation.Apply(launcher, new PcInfo { Gpu = "AMD Radeon RX 6500 XT", Vram = 4L << 30, ScreenWidth = 3840, ScreenHeight = 2160 });
                Assert.Equal("3", launcher.Config("Video", "InternalResolution"));
                Assert.Equal("16", launcher.Config("Video", "AnisotropicFiltering"));
                Recommendation.Apply(launcher, new PcInfo { Gpu = "NVIDIA GeForce RTX 4070", Vram = 12L << 30, ScreenWidth = 3840, ScreenHeight = 2160 });
                Assert.Equal("5", launcher.Config("Video", "InternalResolution"));
            }
        }
    }
}
