/*
 * A WPF window shown over the application's main window that draws its own caption. Standard
 * window commands are bound to SystemCommands helpers, Escape closes the window, and the close
 * command raises CloseWindowEvent before closing. The hyperlink handler starts a fixed web address
 * through the shell instead of using the address carried by the event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Diagnostics;

namespace MideNex
{
    /// <summary>
    /// Сведения о программе
    /// </summary>
    public partial class About : Window
    {
        /// <summary>
        /// Событие закрытия окна
        /// </summary>
        public event Action CloseWindowEvent;

        /// <summary>
        /// Конструктор окна
        /// </summary>
        public About()
        {
            // The default style is looked up under the MainWindow type key instead of About, so
            // this window takes that window's default style.
            this.DefaultStyleKey = typeof(MainWindow);
            // Bindings go in before the XAML loads, so caption buttons bound to these commands
            // have handlers as soon as they are created.
            SetUpCommandBindings();
            InitializeComponent();

            // The tunnelling preview event sees Escape before a focused child control can handle
            // it. This path calls Close directly, so CloseWindowEvent is not raised.
            PreviewKeyDown += (s, e) => {
                if (e.Key == Key.Escape)
                    this.Close();
            };
            // An owned window stays in front of its owner.
            Owner = Application.Current.MainWindow;
        }

        /// <summary>
        /// Привязка системных команд окна
        /// </summary>
        private void SetUpCommandBindings()
        {
            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, CloseWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, MaximizeWindow, CanResizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, MinimizeWindow, CanMinimizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, RestoreWindow, CanResizeWindow));
            CommandBindings.Add(new CommandBinding(SystemCommands.ShowSystemMenuCommand, ShowSystemMenu));
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            if (SizeToContent == SizeToContent.WidthAndHeight)
                InvalidateMeasure();
        }

        private void CanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            // Maximize and restore are enabled only for the two resizable modes, while minimize
            // below is also allowed in CanMinimize mode.
            e.CanExecute = ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip;
        }

        private void CanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ResizeMode != ResizeMode.NoResize;
        }

        private void CloseWindow(object sender, ExecutedRoutedEventArgs e)
        {
            // Subscribers run before Close, while the window is still open.
            if (CloseWindowEvent != null)
                CloseWindowEvent();
            Close();
        }

        private void MaximizeWindow(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void MinimizeWindow(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void RestoreWindow(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void ShowSystemMenu(object sender, ExecutedRoutedEventArgs e)
        {
            var element = e.OriginalSource as FrameworkElement;
            if (element == null)
                return;

            // When the window is maximized, only the element height is used. Otherwise the window
            // position and border thickness are added, and then the point is mapped from the
            // element's coordinates into the window's.
            var point = WindowState == WindowState.Maximized
                ? new Point(0, element.ActualHeight)
                : new Point(Left + BorderThickness.Left, element.ActualHeight + Top + BorderThickness.Top);
            point = element.TransformToAncestor(this).Transform(point);
            SystemCommands.ShowSystemMenu(this, point);
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {            
            using (Process p = new Process())
            {
                // Shell execution lets the system open the address with its default handler.
                // Disposing the Process releases only this object, not the started program.
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.FileName = "http://www.vendor.example";
                p.Start();
            }
        }
    }
}
