using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Yktk3Launcher
{
    // 쪽 하나. Shown은 쪽이 나올 때마다, Hidden은 빠질 때마다
    public interface IPage
    {
        /// <summary>
        /// The same view is expected each time the page is shown.
        /// </summary>
        FrameworkElement View { get; }
        /// <summary>
        /// Called again every time the page is shown, not just the first time.
        /// </summary>
        void Shown();
        void Hidden();
    }
}
