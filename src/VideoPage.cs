using System.Collections.Generic;
using System.Windows;

namespace Yktk3Launcher {
    /// <summary>
    /// 화면 페이지. config.ini의 [Video] 값을 고르는 대로 바로 저장한다. 게임은 다음에 시작할 때 읽는다.
    /// </summary>
    public class VideoPage : PageBase {
        public VideoPage(MainWindow window) : base(window) { }

        protected override FrameworkElement Build() {
            // 1 to 8, the same range PcInfo.RecommendedScale keeps to, each labelled with the size
            // it renders, 640×448 times the scale.
            List<string> scales = new List<string>();
            for (int scale = 1; scale <= 8; scale++) {
                scales.Add(scale.ToString());
                scales.Add(scale + "배 (" + (640 * scale) + "×" + (448 * scale) + ")");
            }
            return Ui.Page("화면", "config.ini의 [Video]에 저장됩니다. 게임을 다음에 시작할 때 적용됩니다.",
                Ui.Card("그래픽",
                    Ui.Setting("내부 해상도", "PS2 화면(640×448)을 몇 배로 그릴지 정합니다. 높을수록 선명하고 그래픽카드를 많이 씁니다.",
                        Ui.Choices(Launcher.Config("Video", "InternalResolution", "1"), delegate(string v) { Save("InternalResolution", v); }, scales.ToArray())),
                    Ui.Setting("이방성 필터", "비스듬히 보이는 바닥과 벽의 텍스처를 선명하게 합니다.",
                        Ui.Choices(Launcher.Config("Video", "AnisotropicFiltering", "0"), delegate(string v) { Save("AnisotropicFiltering", v); },
                            "0", "끔", "2", "2x", "4", "4x", "8", "8x", "16", "16x")),
                    Ui.Setting("FXAA", "가장자리의 계단 현상을 부드럽게 합니다.",
                        Ui.Switch(Launcher.Config("Video", "FXAA", "0") == "1", delegate(bool on) { Save("FXAA", on ? "1" : "0"); }))));
        }

        private void Save(string key, string value) {
            Launcher.SetConfig("Video", key, value);
            Window.Toast("저장했습니다");
        }
    }
}
