// Stand-in for a platform head's MauiProgram: the shared app, two simulated gauges in range and an
// orientation service that prints which lock was asked.
using Common;
using ISerialMP;
using ISerialMP.Interop;
using ISerialMP.Simulation;

namespace G808BT3.Host;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseSharedMauiApp();
        builder.Services.AddSingleton<INative>(new SimulatedPlatform(
            gauge(new SimulatedGauge("G808", 2) { Serial = 808001 }),
            gauge(new SimulatedGauge("G812", 6, IType.RFHub) { Serial = 812001 })));
        builder.Services.AddSingleton<IOrientationService, ConsoleOrientationService>();
        return builder.Build();
    }

    private static SimulatedGauge gauge(SimulatedGauge g)
    {
        for (int i = 0; i < g.Channels; i++)
        {
            g.Tanks[i] = new SimulatedTank { Volume = 25f * (i + 1), Level = 100 * (i + 1), LevelMode = 2, Temperature = 2150, Units = 1, Reset = 50, Warning = 700, Overflow = 900, TemperatureAlarm = 6000, WarningAbove = true, OverflowAbove = true, TemperatureAbove = true };
        }
        return g;
    }
}

public class ConsoleOrientationService : IOrientationService
{
    public void LockLandscape() => Console.WriteLine("Orientation: landscape");
    public void LockPortrait() => Console.WriteLine("Orientation: portrait");
}
