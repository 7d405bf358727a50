// Stand-in for a platform's start: opens the app's window, prints its first screen, then closes it
// as a platform does on exit.
using G808BT3.Host;

HostPlatform.Run(() =>
{
    Application app = HostPlatform.Start(MauiProgram.CreateMauiApp());
    var (window, page) = HostPlatform.OpenWindow(app);
    Console.WriteLine($"Window: {window.MaximumWidth}x{window.MaximumHeight}");
    foreach (string text in HostPlatform.VisibleTexts(page)) Console.WriteLine(text);
    ((IWindow)window).Destroying();
    return Task.CompletedTask;
});
return 0;
