using System.Reflection;
using G808BT3.Host;
using G808BT3Sys;
using ISerialMP;
using ISerialMP.Interop;
using ISerialMP.Simulation;

// The app's state is static (MAUI's current application, the UI context, MainPage.Page).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace G808BT3.Tests;

/// <summary>
/// The app on the host's platform parts, against the test's gauges; the user's presses and taps.
/// </summary>
public class AppHarness(Window window, MainPage page)
{
    public Window Window { get; } = window;
    public MainPage Page { get; } = page;
    public DevicePicker Picker => Page.FindByName<DevicePicker>("devicePicker");
    public ListView List => Picker.FindByName<ListView>("devicesView");
    public IEnumerable<UIRecord> Devices => (List.ItemsSource as IEnumerable<UIRecord>) ?? [];
    public Grid ContentHolder => Page.FindByName<Grid>("contentHolder");

    public static void Run(SimulatedGauge[] gauges, Func<AppHarness, Task> body, IFilePicker? filePicker = null)
    {
        HostPlatform.Run(async () =>
        {
            var builder = MauiApp.CreateBuilder();
            builder.UseSharedMauiApp();
            builder.Services.AddSingleton<INative>(new SimulatedPlatform(gauges));
            if (filePicker != null) builder.Services.AddSingleton(filePicker);
            var (window, page) = HostPlatform.OpenWindow(HostPlatform.Start(builder.Build()));
            var app = new AppHarness(window, page);
            try
            {
                await body(app);
            }
            finally
            {
                await app.Picker.Stop();
                foreach (G808Ui ui in All(app.ContentHolder).OfType<G808Ui>().ToList()) await ui.Gauge.Close();
                CurrentDevice.WideUI = false;
            }
        });
    }

    public static IEnumerable<Element> All(Element root) =>
        new[] { root }.Concat(((IVisualTreeElement)root).GetVisualChildren().OfType<Element>().SelectMany(All));

    public static Button ButtonIn(Element root, string text) => All(root).OfType<Button>().First(b => b.Text == text);

    public static void Press(Button button) => ((IButton)button).Clicked();

    public static void Tap(View view)
    {
        var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(tap, [view, null]);
    }

    /// <summary>
    /// The list entry of a gauge once the scan has found it.
    /// </summary>
    public async Task<UIRecord> Entry(SimulatedGauge gauge)
    {
        await Wait.Until(() => Devices.Any(d => d.DeviceRecord.Device == gauge));
        return Devices.First(d => d.DeviceRecord.Device == gauge);
    }

    /// <summary>
    /// The cell the list shows for an entry.
    /// </summary>
    public ViewCell Cell(UIRecord entry)
    {
        var cell = (ViewCell)List.ItemTemplate.CreateContent();
        cell.BindingContext = entry;
        cell.Parent = List;
        return cell;
    }

    /// <summary>
    /// Scans, selects the gauge's entry, presses its Connect and waits for the gauge view.
    /// </summary>
    public async Task<T> Connect<T>(SimulatedGauge gauge) where T : View
    {
        Picker.StartScanning(Page.Native);
        ViewCell cell = Cell(await Entry(gauge));
        Tap((View)cell.View);
        Press(ButtonIn(cell.View, "Connect"));
        await Wait.Until(() => ContentHolder.Children.OfType<T>().Any());
        return ContentHolder.Children.OfType<T>().Single();
    }

    /// <summary>
    /// Puts the view in a window of its own, so it gets its Loaded.
    /// </summary>
    public static async Task Load(View view)
    {
        _ = new Window(new ContentPage { Content = view });
        await Wait.Until(() => view.IsLoaded);
    }

    /// <summary>
    /// The view shown as the newest popup.
    /// </summary>
    public T Popup<T>() where T : View => All(Page.Navigation.ModalStack.Last()).OfType<T>().Single();
}
