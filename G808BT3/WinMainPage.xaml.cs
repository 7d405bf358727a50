/*
 * Page that fetches the native serial interface from the app's service container when constructed,
 * refusing to build when none is registered.
 */
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.Graphics.Platform;
using G808BT3Sys;
using ISerialMP.Interop;
using Microsoft.Maui.Controls; 
using Microsoft.Extensions.DependencyInjection;


namespace G808BT3;

public partial class WinMainPage : ContentPage
{
    ISerialMP.Interop.INative native;
    public WinMainPage()
    {
        var service = Microsoft.Maui.IPlatformApplication.Current.Services.GetService<ISerialMP.Interop.INative>();
        if (service == null)
        {
            // Thrown before InitializeComponent, so no controls are created without the interface.
            throw new ArgumentNullException("No native interface available");
        }

        native = service;

        InitializeComponent();
    }   
}
