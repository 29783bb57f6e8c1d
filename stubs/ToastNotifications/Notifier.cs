// Stand-in for the ToastNotifications package (not served here), with only the members gardaNix
// calls. It shows each message in a small window placed by the parent window, closes it when its
// lifetime ends, and keeps no more than the maximum count open.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ToastNotifications.Core;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

namespace ToastNotifications
{
    /// <summary>
    /// Each toast here is its own borderless, topmost window owned by the parent window and closed
    /// by a DispatcherTimer, and the oldest is closed while more than the maximum are open; the
    /// package instead shows its toasts together in one notification window. The Corner argument is
    /// ignored and every toast is put at the same point, centred on the parent near its top edge,
    /// so toasts shown at once overlap rather than stack. Only error toasts exist here, drawn in
    /// IndianRed.
    /// </summary>
    public class NotifierConfiguration
    {
        public WindowPositionProvider PositionProvider { get; set; }
        public TimeAndCountBasedLifetimeSupervisor LifetimeSupervisor { get; set; }
        public Dispatcher Dispatcher { get; set; }
    }

    public class Notifier
    {
        private readonly NotifierConfiguration configuration = new NotifierConfiguration();
        private readonly List<Window> shown = new List<Window>();

        public Notifier(Action<NotifierConfiguration> configure)
        {
            configure(configuration);
        }

        internal void show(string message, Brush background, MessageOptions options)
        {
            configuration.Dispatcher.Invoke(() =>
            {
                StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
                content.Children.Add(new TextBlock { Text = message, FontSize = options.FontSize, Foreground = Brushes.White, Margin = new Thickness(10), MaxWidth = 300, TextWrapping = TextWrapping.Wrap });
                Window toast = new Window
                {
                    Content = new Border { Background = background, Child = content },
                    Tag = options.Tag,
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ShowInTaskbar = false,
                    Topmost = true,
                    ShowActivated = false,
                    Owner = configuration.PositionProvider.ParentWindow
                };
                if (options.ShowCloseButton)
                {
                    Button close = new Button { Content = "x", Margin = new Thickness(4) };
                    close.Click += (sender, e) => toast.Close();
                    content.Children.Add(close);
                }
                DispatcherTimer lifetime = new DispatcherTimer(DispatcherPriority.Normal, configuration.Dispatcher) { Interval = configuration.LifetimeSupervisor.NotificationLifetime };
                lifetime.Tick += (sender, e) => toast.Close();
                if (options.FreezeOnMouseEnter)
                {
                    toast.MouseEnter += (sender, e) => lifetime.Stop();
                }
                if (options.UnfreezeOnMouseLeave)
                {
                    toast.MouseLeave += (sender, e) => lifetime.Start();
                }
                toast.Closed += (sender, e) =>
                {
                    lifetime.Stop();
                    shown.Remove(toast);
                };
                toast.Loaded += (sender, e) =>
                {
                    Point place = configuration.PositionProvider.GetPosition(toast.ActualWidth);
                    toast.Left = place.X;
                    toast.Top = place.Y;
                };
                shown.Add(toast);
                toast.Show();
                lifetime.Start();
                while (shown.Count > configuration.LifetimeSupervisor.MaximumNotificationCount.Count)
                {
                    shown[0].Close();
                }
            });
        }
    }
}

namespace ToastNotifications.Core
{
    public class MessageOptions
    {
        public double FontSize { get; set; } = 12;
        public bool ShowCloseButton { get; set; }
        public object Tag { get; set; }
        public bool FreezeOnMouseEnter { get; set; }
        public bool UnfreezeOnMouseLeave { get; set; }
    }
}

namespace ToastNotifications.Messages
{
    public static class ErrorExtensions
    {
        public static void ShowError(this Notifier notifier, string message, Core.MessageOptions options)
        {
            notifier.show(message, Brushes.IndianRed, options);
        }
    }
}

namespace ToastNotifications.Position
{
    public enum Corner { TopCenter }

    public class WindowPositionProvider
    {
        private readonly double offsetX;
        private readonly double offsetY;

        public WindowPositionProvider(Window parentWindow, Corner corner, double offsetX, double offsetY)
        {
            ParentWindow = parentWindow;
            this.offsetX = offsetX;
            this.offsetY = offsetY;
        }

        public Window ParentWindow { get; }

        /// <summary>
        /// TopCenter: centred across the parent window, offsetY below its top edge.
        /// </summary>
        internal Point GetPosition(double width)
        {
            return new Point(ParentWindow.Left + (ParentWindow.ActualWidth - width) / 2 + offsetX, ParentWindow.Top + offsetY);
        }
    }
}

namespace ToastNotifications.Lifetime
{
    public class MaximumNotificationCount
    {
        public int Count { get; private set; }

        public static MaximumNotificationCount FromCount(int count)
        {
            return new MaximumNotificationCount { Count = count };
        }
    }

    public class TimeAndCountBasedLifetimeSupervisor
    {
        public TimeAndCountBasedLifetimeSupervisor(TimeSpan notificationLifetime, MaximumNotificationCount maximumNotificationCount)
        {
            NotificationLifetime = notificationLifetime;
            MaximumNotificationCount = maximumNotificationCount;
        }

        public TimeSpan NotificationLifetime { get; }
        public MaximumNotificationCount MaximumNotificationCount { get; }
    }
}
