using ES_Common;
using ISerialM.Device.Gauge;
using ISerialMAUI;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.Graphics.Platform;
using ISerialM;
using G808BT3Sys;
using Microsoft.UI.Xaml;
using ISerialMP.Interop;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls; 
using Microsoft.Extensions.DependencyInjection;
using SharedC;


namespace G808BT3;

public partial class WinMainPage : ContentPage
{
    ISerialMP.Interop.INative native;
    public WinMainPage()
    {
        // The page cannot work without the native serial service, so a missing registration fails
        // construction instead of surfacing later.
        var temp = Microsoft.Maui.IPlatformApplication.Current.Services.GetService<ISerialMP.Interop.INative>();
        if (temp == null)
        {
            throw new ArgumentNullException("No native interface available");
        }

        native = temp;

        // Runs after the service check, so no controls are built when construction throws.
        InitializeComponent();
    }   
}
