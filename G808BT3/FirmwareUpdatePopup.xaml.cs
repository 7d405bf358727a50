using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using G808BT3Sys;

namespace G808BT3;

/// <summary>
/// Asks for a firmware image and flashes it to one listed device, showing the update's messages
/// and progress.
/// </summary>
public partial class FirmwareUpdatePopup : ContentView
{
    private readonly Page owner;
    private readonly UIRecord record;
    private readonly SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();

    public FirmwareUpdatePopup(Page owner, UIRecord record)
    {
        InitializeComponent();
        this.owner = owner;
        this.record = record;
        caption.Text = "Firmware update: " + record.Description;
        closeButton.Clicked += async (_, _) => await owner.ClosePopupAsync(this);
    }

    /// <summary>
    /// Shows the popup, flashes the file chosen with the app's file picker, and ends when Close is
    /// pressed; Close is enabled once the update has ended.
    /// </summary>
    public async Task Open()
    {
        Task shown = owner.ShowPopupAsync(this, new PopupOptions { CanBeDismissedByTappingOutsideOfPopup = false });
        var picker = IPlatformApplication.Current!.Services.GetRequiredService<IFilePicker>();
        FileResult? file = await picker.PickAsync(new PickOptions { PickerTitle = "Firmware image" });
        if (file == null)
        {
            log.Text += "No file chosen, nothing was flashed" + Environment.NewLine;
        }
        else
        {
            log.Text += file.FileName + Environment.NewLine;
            G800Firmware firmware = await G800Firmware.Make(File.OpenRead(file.FullPath));
            firmware.UpdateEvent += Firmware_UpdateEvent;
            await firmware.Flash(record.DeviceRecord.MakePort);
            firmware.UpdateEvent -= Firmware_UpdateEvent;
        }
        closeButton.IsEnabled = true;
        await shown;
    }

    private void Firmware_UpdateEvent(object? sender, G800Firmware.UpdateMessage e)
    {
        // Raised on the flashing task; the view is updated on the UI thread.
        context.Post(_ =>
        {
            log.Text += e.Message;
            progress.Progress = e.Progress;
        }, null);
    }
}
