// Stand-in for the part of a MAUI platform that the app needs: a UI thread with its
// synchronization context, the dispatcher, MainThread, named font sizes and IPlatformApplication.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Maui.Dispatching;

namespace G808BT3.Host;

/// <summary>
/// The UI thread: work posted to it runs in order on the thread that runs Run.
/// </summary>
public sealed class UiContext : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback work, object? state)> queue = new();
    public Thread? Thread { get; private set; }

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (Thread == Thread.CurrentThread)
        {
            d(state);
            return;
        }
        using var done = new ManualResetEventSlim();
        Post(s => { try { d(s); } finally { done.Set(); } }, state);
        done.Wait();
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>
    /// Runs body on this thread and handles posted work until body's task ends; an exception in
    /// posted work ends the run, as an unhandled one ends an app.
    /// </summary>
    public void Run(Func<Task> body)
    {
        Thread = Thread.CurrentThread;
        SynchronizationContext? previous = Current;
        SetSynchronizationContext(this);
        try
        {
            Task? task = null;
            Post(_ => task = body(), null);
            while (task == null || !task.IsCompleted)
            {
                if (queue.TryTake(out var item, 20)) item.work(item.state);
            }
            task.GetAwaiter().GetResult();
        }
        finally
        {
            SetSynchronizationContext(previous);
        }
    }
}

public class HostApplication(IServiceProvider services, IApplication application) : IPlatformApplication
{
    public IServiceProvider Services { get; } = services;
    public IApplication Application { get; } = application;
}

public static class HostPlatform
{
    public static UiContext Ui { get; private set; } = new();

    static HostPlatform()
    {
        DispatcherProvider.SetCurrent(new UiDispatcherProvider());
#pragma warning disable CS0612, CS0618 // Named font sizes ("Medium") are still looked up through this service.
        DependencyService.RegisterSingleton<Microsoft.Maui.Controls.Internals.IFontNamedSizeService>(new FontNamedSizes());
#pragma warning restore CS0612, CS0618
        // MainThread has no implementation on plain net10.0; the platform sets its own.
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [() => Ui.Thread == Thread.CurrentThread, (Action<Action>)(a => Ui.Post(_ => a(), null))]);
    }

    /// <summary>
    /// Runs body on a new UI thread context until it ends.
    /// </summary>
    public static void Run(Func<Task> body)
    {
        Ui = new UiContext();
        Ui.Run(body);
    }

    /// <summary>
    /// Makes the built app the platform's application and returns its App.
    /// </summary>
    public static Application Start(MauiApp mauiApp)
    {
        var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        IPlatformApplication.Current = new HostApplication(mauiApp.Services, app);
        return app;
    }

    /// <summary>
    /// The window the app creates, and MainPage made from its shell's first content.
    /// </summary>
    public static (Window window, MainPage page) OpenWindow(Application app)
    {
        var window = (Window)((IApplication)app).CreateWindow(null);
        var shell = (Shell)window.Page!;
        var page = (MainPage)shell.Items[0].Items[0].Items[0].ContentTemplate.CreateContent();
        return (window, page);
    }

    /// <summary>
    /// The texts of the visible labels and buttons under an element, in tree order.
    /// </summary>
    public static IEnumerable<string> VisibleTexts(Element element)
    {
        if (element is VisualElement { IsVisible: false }) return [];
        string? own = element switch { Label l => l.Text, Button b => b.Text, _ => null };
        return (string.IsNullOrEmpty(own) ? [] : new[] { own })
            .Concat(((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(VisibleTexts));
    }

#pragma warning disable CS0612, CS0618
    private class FontNamedSizes : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small or NamedSize.Caption => 12,
            NamedSize.Medium or NamedSize.Body or NamedSize.Subtitle => 16,
            NamedSize.Large or NamedSize.Title => 22,
            _ => 14,
        };
    }
#pragma warning restore CS0612, CS0618

    private class UiDispatcherProvider : IDispatcherProvider
    {
        private readonly UiDispatcher dispatcher = new();
        public IDispatcher GetForCurrentThread() => dispatcher;
    }

    private class UiDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => Ui.Thread != Thread.CurrentThread;

        public bool Dispatch(Action action)
        {
            Ui.Post(_ => action(), null);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            UiContext ui = Ui;
            Task.Delay(delay).ContinueWith(_ => ui.Post(_ => action(), null));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new UiTimer();
    }

    private class UiTimer : IDispatcherTimer
    {
        private Timer? timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            UiContext ui = Ui;
            timer = new Timer(_ => ui.Post(_ =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }, null), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
