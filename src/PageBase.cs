/*
 * Base for pages whose content is rebuilt into a fixed host control each time the page is shown.
 */
using System.Windows;
using System.Windows.Controls;

namespace Yktk3Launcher {
    public abstract class PageBase : IPage {
        protected readonly MainWindow Window;
        protected Launcher Launcher { get { return Window.Launcher; } }
        private readonly ContentControl view = new ContentControl();
        protected PageBase(MainWindow window) { Window = window; }
        public FrameworkElement View { get { return view; } }
        /// <summary>
        /// Calls Build on every show, discarding the previous content.
        /// </summary>
        public virtual void Shown() { view.Content = Build(); }
        public virtual void Hidden() {}
        protected abstract FrameworkElement Build();
    }
}
