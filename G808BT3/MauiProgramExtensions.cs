using CommunityToolkit.Maui;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;

namespace G808BT3
{
    public static class MauiProgramExtensions
    {
        /// <summary>
        /// Registers the App type, the two OpenSans font aliases, the CommunityToolkit and the
        /// platform's file picker, then returns the same builder so calls can be chained.
        /// </summary>
        public static MauiAppBuilder UseSharedMauiApp(this MauiAppBuilder builder)
        {
            builder.UseMauiApp<App>().ConfigureFonts(fonts =>
                {
                  fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                  fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                }).UseMauiCommunityToolkit();
          builder.Services.AddSingleton(FilePicker.Default);

          return builder;
        }
    }
}
