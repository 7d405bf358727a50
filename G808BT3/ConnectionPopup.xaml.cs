/*
 * Shows a modal connection popup that opens a serial port, identifies the attached device from its
 * version reply and builds a matching gauge UI. The constructor ties the popup to an owner page
 * and sizes it. TryConnect then shows the popup, configures and opens the port, sends
 * "AT+VERSTR?", maps the product name to a UI type through Gauges.Known, opens a G800Gauge and
 * creates the UI around it, reporting the outcome through ConnectionCompleted. Port logs, gauge
 * logs and local status lines all go through writeLog, which posts the appends to the captured
 * synchronization context so background callbacks can update the log label.
 */
namespace G808BT3;

using System.Threading;
using ISerialMP;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;

#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues ...

public partial class ConnectionPopup : ContentView
{
    /// <summary>
    /// Maps a product key to a display name. The key is the device prefix plus "W" when the wide UI
    /// is active, so "G812W" only matches on wide screens.
    /// </summary>
    static Dictionary<string,string> productStrings = new Dictionary<string, string>()
    {
        {"G812","G812 Octane"},
        {"G812W","G812 Octane"},
        {"G808","G808BT3 TBA"},
    };

    private Page owner;
    private ISerial portRef;
    public OperationResult ConnectionResult { get; protected set; } = new OperationResult(false, "Default Result");
    public event EventHandler<Tuple<bool,IGauge>>? ConnectionCompleted;
    /// <summary>
    /// The tuple carries whether the gauge opened, and the created gauge UI, which is null on any
    /// failure path.
    /// </summary>
    protected void onConnectionCompleted(Tuple<bool,IGauge> ans)
    {
        ConnectionCompleted?.Invoke(this, ans);
    }

    // A 'synchronization context' is a UI concept to allow multiple thread to modify UI object safely.
    System.Threading.SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();

    public ConnectionPopup(Page page_, ISerial port_)
    {
        this.InitializeComponent();

        // A null page throws here, so owner is always set once construction succeeds.
        if (page_ != null)
        {
            closeButton.Clicked += CloseButton_Clicked;
            owner = page_;
        } else {
            throw new System.NullReferenceException("Owner Page cannot be null");
        }

        if (CurrentDevice.WideUI)
        {
            mainBorder.WidthRequest = 450;
        }
        else
        {
            // Sizes are taken from the owner's size at construction time and are not updated if
            // the page is resized later.
            mainBorder.HeightRequest = owner.Height * 0.8;
            if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
            {
                mainBorder.WidthRequest = owner.Width * 0.8;
            }
        }
    }

    /// <summary>
    /// Shows the popup, opens the port, queries the version and builds the gauge UI.
    /// ConnectionCompleted fires once: from the lookup branch when the port opened, else from the
    /// final else.
    /// </summary>
    public async System.Threading.Tasks.Task TryConnect(ISerial port)
    {
        PopupOptions options = new() {
            CanBeDismissedByTappingOutsideOfPopup = false,
            Shape = null,
        };

        // This call is not awaited, so the popup shows while the port is opened and queried below.
        owner.ShowPopupAsync(this, options);

        // Save pointer to the port because we want to unwire the callback
        // after the method returns.
        portRef = port;
        port.LogEvent += Port_LogEvent;

        OperationResult openResult = this.ConnectionResult;
        string? portProduct = null;
        string versionString = "";

        // Timeout, terminator and mode are set before Open so that the version query reads one
        // carriage-return-terminated reply.
        port.Timeout = 1000;
        port.LineTerminator = '\r';
        port.Mode = RxMode.Character;
        openResult = await port.Open();

        caption.Text = port.ToString();
        await System.Threading.Tasks.Task.Delay(100);

        writeLogLine(openResult.String);

        if (openResult.Result)
        {
            writeLogLine("Looking for supported device...");
            OperationResult opResult = await port.ReadLine("AT+VERSTR?\r", 500);
            if (opResult.Result)
            {
                // For example, a reply of "X,G812_1.2" splits on the comma into "G812_1.2", which
                // is kept as versionString. Splitting that on the underscore gives "G812", which
                // becomes "G812W" on a wide UI.
                string[] split = new ByteBuffer(opResult.String).ToString().Split(',');

                if(split.Length > 1)
                {
                    versionString = split[1];
                    split = split[1].Split('_');
                    string product = "";
                    portProduct = split[0];
                    portProduct = portProduct + (CurrentDevice.WideUI ? "W" : "");
                    // An unsupported product is only logged. portProduct stays set, so the
                    // Gauges.Known lookup below still runs with that key.
                    if(productStrings.TryGetValue(portProduct, out product))
                    {
                        if (portProduct != null)
                        {
                            writeLogLine(portProduct + " Found");
                        } else {
                            writeLogLine($"Bad response");
                        }
                    } else {
                        writeLogLine( $"{portProduct} Not Supported");
                    }
                } else {
                    writeLogLine($"Bad response");
                }
            } else {
                writeLogLine("No response");
            }
        }

        // The pause gives posted log lines time to show before the port's log handler is removed.
        await System.Threading.Tasks.Task.Delay(500);
        port.LogEvent -= Port_LogEvent;

        bool complete = false;
        if (openResult.Result)
        {
            if (portProduct == null)
            {
                // When no product could be read, the "sepa" key is used for the lookup below.
                portProduct = "sepa";
            }

            if(Gauges.Known.ContainsKey(portProduct))
            {
                Type? uiType = Gauges.Known[portProduct];
                if (uiType != null)
                {
                    G808BT3Sys.G800Gauge g800 = new G808BT3Sys.G800Gauge(port, versionString);
                    g800.LogMessage += Port_LogEvent;

                    complete = await g800.Open();

                    g800.LogMessage -= Port_LogEvent;
                    // CreateInstance needs the UI type to have a constructor that takes the gauge.
                    // Without one, it throws instead of returning null.
                    object? o = Activator.CreateInstance(uiType, g800);
                    IGauge? gaugeUi = o as IGauge;
                    if (gaugeUi != null)
                    {
                        this.onConnectionCompleted(new(complete, gaugeUi));
                    } else {
                        writeLogLine("Error instantiating UI object");
                        // Send anyway, but without a gauge.
                        this.onConnectionCompleted(new(false, null));
                    }
                } else {
                    writeLogLine("Error getting UI type");
                    this.onConnectionCompleted(new(false, null));
                }
            } else {
                writeLogLine("UI Key not present in dictionary");
                this.onConnectionCompleted(new(false, null));
            }
        }

        if(complete)
        {
            // The popup closes itself only when the gauge opened. On every other path it stays
            // open so the log can be read.
            await owner.ClosePopupAsync<ConnectionPopup>(this);
        } else {
            indicator.IsVisible = false;
            closeButton.IsVisible = true; // Present the button now.
            // The lookup branch has already raised the event when the port opened, so this call is
            // limited to a failed open.
            if (!openResult.Result) onConnectionCompleted(new(false, null));
            // The port is closed on every failure path, including after a successful open whose
            // gauge setup failed.
            port.Close();
        }
    }

    // Open the popup in response to the open request
    protected async void Open(ISerial port)
    {
        PopupOptions options = new() {
            CanBeDismissedByTappingOutsideOfPopup = false,
            Shape = null
        };

        await owner.ShowPopupAsync(this, options);
    }

    protected void closeDelayed()
    {
        if(portRef != null)
        {
            // This blocks the calling thread for 100 ms before the port's log handler is removed.
            Thread.Sleep(100);
            portRef.LogEvent -= Port_LogEvent;
        }
    }

    private async void CloseButton_Clicked(object? sender, EventArgs e)
    {
        // Unsubscribing first means a second click cannot start another close.
        closeButton.Clicked -= CloseButton_Clicked;
        await owner.ClosePopupAsync<ConnectionPopup>(this);
    }

    private void Port_LogEvent(object? sender, string text)
    {
        writeLog(text);
    }

    protected void writeLog(string text) {
        // Appends are posted rather than done directly, because port and gauge log events may
        // arrive off the UI thread.
        context.Post(s => {
            log.Text += text;
        }, null);
    }

    protected void writeLogLine(string text) {
        writeLog(text + System.Environment.NewLine);
    }
}
