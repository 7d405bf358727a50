/*
 * Builds each app window: treats WinUI devices and tablets as wide, locks orientation through an
 * optional IOrientationService, and fixes the window at 1200x800 (wide) or 440x800. It hooks
 * lifecycle events, and window destruction is forwarded to CurrentDevice.OnAppDestroying.
 */
using Common;
using Microsoft.Extensions.DependencyInjection;
using G808BT3;
using Microsoft.Maui.Devices;

namespace G808BT3;
public partial class App : Application
{
	/// <summary>
	/// Incremented by both the Stopped and Deactivated handlers.
	/// </summary>
	static int count = 0;
	const bool overrideWide = false;
	public App()
	{
		InitializeComponent();
	}

	protected override Window CreateWindow(IActivationState? activationState)
	{
		// Treat all WinUI devices and tablets as wide.
		CurrentDevice.WideUI = DeviceInfo.Platform == DevicePlatform.WinUI ||
						 DeviceInfo.Idiom == DeviceIdiom.Tablet;

		var wide = CurrentDevice.WideUI;
		const int height = 800;
		// Minimum and maximum sizes are set equal, which fixes the window at this size.
		var width = wide ? 1200 : 440;

		// GetService returns null when no orientation service is registered, so both lock calls
		// are then skipped.
		var orientation = IPlatformApplication.Current!.Services.GetService<IOrientationService>();
		if (wide)
			orientation?.LockLandscape();
		else
			orientation?.LockPortrait();

		var newWindow = new Window(new AppShell())
		{
			MinimumHeight = height,
			MaximumHeight = height,
			MinimumWidth = width,
			MaximumWidth = width,
		};

		// After the window is removed from the UI, MAUI raises the Destroying event.
		newWindow.Destroying += NewWindow_Destroying;
		newWindow.Deactivated += NewWindow_Deactivated;
		newWindow.Stopped += NewWindow_Stopped;
		return newWindow;
	}

	private void NewWindow_Stopped(object? sender, EventArgs e)
	{
		count++;
	}

	private void NewWindow_Deactivated(object? sender, EventArgs e)
	{
		count++;
	}

	private void NewWindow_Destroying(object? sender, EventArgs e)
	{
		// The null-conditional call makes this a no-op when nothing is subscribed.
		CurrentDevice.OnAppDestroying?.Invoke();
	}
}
