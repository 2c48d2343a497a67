using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BBCSharp
{
    /// <summary>
    /// Progress dialog moved one step by wait++ from the code that does the work. Its window runs
    /// on a thread of its own, so it paints while the caller is busy, whichever thread that is.
    /// </summary>
    public class Wait
    {
        private Window window;
        private ProgressBar bar;
        private int count;

        public int Max { get; set; }

        /// <summary>
        /// Closes the dialog by itself when the count reaches Max.
        /// </summary>
        public bool Auto { get; set; } = true;

        public bool CanBeCancelled { get; set; }

        /// <summary>
        /// Raised on the dialog's thread when Cancel is clicked.
        /// </summary>
        public event Action CancelRequest;

        public void Start()
        {
            using (var shown = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    var panel = new StackPanel { Margin = new Thickness(10) };
                    bar = new ProgressBar { Maximum = Max, Width = 300, Height = 20 };
                    panel.Children.Add(bar);
                    if (CanBeCancelled)
                    {
                        var cancel = new Button { Content = "Cancel", Width = 80, Margin = new Thickness(0, 10, 0, 0) };
                        cancel.Click += (s, e) => CancelRequest?.Invoke();
                        panel.Children.Add(cancel);
                    }
                    window = new Window
                    {
                        Title = "Please wait",
                        Content = panel,
                        SizeToContent = SizeToContent.WidthAndHeight,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        Topmost = true
                    };
                    window.Closed += (s, e) => Dispatcher.CurrentDispatcher.InvokeShutdown();
                    window.Show();
                    shown.Set();
                    Dispatcher.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                shown.Wait();
            }
        }

        public void Stop()
        {
            window.Dispatcher.BeginInvoke(new Action(window.Close));
        }

        public static Wait operator ++(Wait wait)
        {
            var count = ++wait.count;
            wait.window.Dispatcher.BeginInvoke(new Action(() => wait.bar.Value = count));
            if (wait.Auto && count >= wait.Max)
            {
                wait.Stop();
            }
            return wait;
        }
    }
}
