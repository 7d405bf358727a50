/*
 * Code-behind for a gauge view that shows a G800Gauge's settings, serial number and version. Once
 * the view loads, it builds one TankUI per channel. After that, each real-time packet refreshes
 * the tank captions, the alarm LEDs, the log count and the settings view. Choosing a tank or
 * moving a setpoint slider writes pointer values and override flags into the gauge, then calls
 * ForceUpdate. A failed connection change closes the gauge and raises ConnectionClosed.
 */
using ISerialMP;
using G808BT3Sys;
namespace G808BT3;


[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class G808Ui : ContentView, IGauge
{
   

    /// <summary>
    /// Starts as calButton; pickButton hands this button the styling of the newly chosen one, so it
    /// must never be null.
    /// </summary>
    private Button selectedButton;
    /// <summary>
    /// Null until Loaded selects the tank at Gauge.SelectedTankPointer; tank IDs are 1-based.
    /// </summary>
    private TankUI? selectedTank;

    public event EventHandler ConnectionClosed;

    public G800Gauge Gauge { get; protected set; }
    public G800CalUi CalUi { get; protected set; }
    public G800LogUi LogUi { get; protected set; }
    /// <summary>
    /// Filled in channel order by Loaded, so index i holds the tank with ID i+1, which the
    /// real-time handler relies on when writing captions by index.
    /// </summary>
    private List<TankUI> tanks = new List<TankUI>();
    protected void onConnectionClosed()
    {
        ConnectionClosed?.Invoke(this, EventArgs.Empty);
    }
    public ISerial Port { get { return Gauge.port; } }
    public Pointer<int> SaveKey
    {
        get
        {
            return Gauge.SaveKey;
        }
        set
        {
            Gauge.SaveKey = value;
        }
    }
    /// <summary>
    /// Grid column per channel index, six entries for indexes 0 to 5: even indexes go to column 0
    /// and odd ones to column 2, each spanning two columns, so tanks sit in rows of two.
    /// </summary>
    static readonly byte[] tankColumns = { 0, 2, 0, 2, 0, 2 };

    /// <summary>
    /// Uses the calibration and log views passed in; the other constructor creates its own.
    /// </summary>
    public G808Ui(G800Gauge gauge_, G800CalUi calui_, G800LogUi logui_)
    {
        this.InitializeComponent();
        Gauge = gauge_;
        LogUi = logui_;
        CalUi = calui_;

        // connect event
        Port.ConnectionChanged += Port_ConnectionChanged;
        disconnectButton.Clicked += DisconnectButton_Clicked;
        settingsView.Settings = Gauge.Settings;
        serialNumber.Text = "SN: " + Gauge.SerialNumber.ToString("D6");
        versionLabel.Text = Gauge.Version;
        selectedButton = calButton;
        Loaded += G808Ui_Loaded;

        // On wide layouts the three panel buttons are hidden and get no click handlers.
        if(!CurrentDevice.WideUI)
        {
            confButton.Clicked += Button_Clicked;
            calButton.Clicked += Button_Clicked;
            logButton.Clicked += Button_Clicked;
        }
        else
        {
            confButton.IsVisible = false;
            calButton.IsVisible = false;
            logButton.IsVisible = false;
        }
        
 
        saveButton.Clicked += SaveButton_Clicked;
        reloadButton.Clicked += ReloadButton_Clicked;
        settingsView.SetPointsChanged += sliderUpdated;
    }
    /// <summary>
    /// Same wiring as the other constructor, but it builds a CalUi for this gauge and an empty
    /// LogUi.
    /// </summary>
    public G808Ui(G800Gauge gauge_)
    {
        this.InitializeComponent();
        Gauge = gauge_;

        // connect event
        Port.ConnectionChanged += Port_ConnectionChanged;
        disconnectButton.Clicked += DisconnectButton_Clicked;
        settingsView.Settings = Gauge.Settings;
        serialNumber.Text = "SN: " + Gauge.SerialNumber.ToString("D6");
        versionLabel.Text = Gauge.Version;
        selectedButton = calButton;
        Loaded += G808Ui_Loaded;
        CalUi = new G800CalUi(Gauge);
        LogUi = new G800LogUi();
        if(!CurrentDevice.WideUI)
        {
            confButton.Clicked += Button_Clicked;
            calButton.Clicked += Button_Clicked;
            logButton.Clicked += Button_Clicked;
        }
        else
        {
            confButton.IsVisible = false;
            calButton.IsVisible = false;
            logButton.IsVisible = false;
        }

        saveButton.Clicked += SaveButton_Clicked;
        reloadButton.Clicked += ReloadButton_Clicked;
        settingsView.SetPointsChanged += sliderUpdated;
    }
    protected void sliderUpdated()
    {
        // Turns the 1-based tank ID into a 0-based index, e.g. ID 3 gives 2; no selection and tank
        // 1 both give 0.
        int selid = selectedTank?.ID ?? 0;
        selid -= (selid > 0) ? 1 : 0;
        Gauge.SelectedTankPointer = selid;
        Gauge.ResetPointer = settingsView.ResetWarning;
        Gauge.WarningPointer = settingsView.WarningPointer;
        Gauge.OverflowPointer = settingsView.ShutdownPointer;
        Gauge.TemperaturePointer = 0;
        // Each override flag is copied to the gauge and then cleared in the view, so one slider
        // change sends it once; Overrides[2] is left untouched.
        Gauge.Overrides[0] = settingsView.RiseOverride;
        settingsView.RiseOverride = false;
        Gauge.Overrides[1] = settingsView.WarningOverride;
        settingsView.WarningOverride = false;
        Gauge.Overrides[3] = settingsView.TemperatureOverride;
        settingsView.TemperatureOverride = false;

        Gauge.ForceUpdate();
    }
    private void Gauge_RTUpdateReceived(object? sender, G808BT3Sys.RTPacketV1 e)
    {

        // Assumes tanks already holds Gauge.Channels entries, which holds because Loaded
        // subscribes this handler only after building them.
        for(int i = 0; i < Gauge.Channels; i++)
        {
            tanks[i].Caption = e.GetVolumeString(e.Volume[i], i);
        }
        permitLed.IsActive = e.RiseAlarm_SS;
        hornLed.IsActive = e.WarningAlarm_Horn;
        ssLed.IsActive = e.OverflowAlarm_SS;
        battLed.IsActive = e.TemperatureAlarm_SS;
        int selid = selectedTank?.ID ?? 0;
        selid -= (selid > 0) ? 1 : 0;
        Gauge.SelectedTankPointer = selid;
        LogUi.AvailableLogs = e.AvailableLogs;
        settingsView.RTUpdate(e);
    }
    private void Button_Clicked(object? sender, EventArgs e)
    {
        Button? b = (sender as Button);
        if(b != null)
        {
            // Highlights the button first, so the highlight moves even when its panel is already
            // showing.
            pickButton(b);
            if(b == confButton)
            {
                if(multiPanel.Content != settingsView)
                {
                    multiPanel.Content = settingsView;
                    // Save and reload controls are shown only with the settings panel.
                    controlButtons.IsVisible = true;
                }
            }
            else if(b == calButton)
            {
                if(multiPanel.Content != CalUi)
                {
                    multiPanel.Content = CalUi;
                    controlButtons.IsVisible = false;
                }

            }
            else
            {
                if(multiPanel.Content != LogUi)
                {
                    multiPanel.Content = LogUi;
                    controlButtons.IsVisible = false;
                }
            }
        }
    }
    protected void pickButton(Button button)
    {
        if(button != selectedButton)
        {
            // The selected look is a black background with white text in dark theme, and the
            // reverse otherwise.
            Color primary = (Application.Current.PlatformAppTheme == AppTheme.Dark) ? Colors.Black : Colors.White;
            Color secondary = (Application.Current.PlatformAppTheme == AppTheme.Dark) ? Colors.White : Colors.Black;
            Brush background = button.Background;
            Color textColor = button.TextColor;

            // The old selection takes the new button's current, unselected colors before the new
            // one is restyled.
            selectedButton.Background = background;
            selectedButton.TextColor = textColor;

            selectedButton = button;

            selectedButton.Background = primary;
            selectedButton.TextColor = secondary;
        }
    }
    private void G808Ui_Loaded(object? sender, EventArgs e)
    {
        // make tanks
        int row = 1;	
        for (int i = 0; i < Gauge.Channels; i++)
        {
            byte column = tankColumns[i];
            TankUI tank = new TankUI(i + 1);
            tanks.Add(tank);
            stateLayout.Add(tank, column, row);
            stateLayout.SetColumnSpan(tank, 2);
            tank.Tapped += Tank_Tapped;
            if(column > 0)
            {
                row++;
            }
        }
        // SelectedTankPointer is used as a 0-based index into tanks.
        setSelectedTank(tanks[Gauge.SelectedTankPointer]);
        pickButton(confButton);
        // Subscribed only after the tanks exist, so packets never index an empty list.
        Gauge.RTUpdateReceived += Gauge_RTUpdateReceived;
    }
    protected void setSelectedTank(TankUI t)
    {
        // Tank changes are ignored while calibration is busy.
        if(!CalUi.IsBusy)
        {
            if(selectedTank != null)
            {
                selectedTank.IsSelected = false;
            }
            t.IsSelected = true;
            selectedTank = t;
            int selid = selectedTank.ID - 1;
            // Any index below 0 or at or beyond Channels falls back to 0; CalUi.SetTank still gets
            // the unclamped ID-1.
            selid = (selid > -1 ) ? selid : 0;
            selid = (selid < Gauge.Channels) ? selid : 0;
            Gauge.SelectedTankPointer = selid;
            Gauge.ForceUpdate();
            settingsView.UpdateSetpoints(selid);
            CalUi.SetTank(t.ID - 1);
        }
    }
    private void Tank_Tapped(object? sender, EventArgs e)
    {
        TankUI? t = sender as TankUI;
        // Tapping the already selected tank does nothing.
        if(t != null && t != selectedTank)
        {
            setSelectedTank(t);
        }
    }
    async private void DisconnectButton_Clicked(object? sender, EventArgs e)
    {
        
        // Unsubscribes before closing, so no packet updates the controls during or after the
        // close.
        Gauge.RTUpdateReceived -= Gauge_RTUpdateReceived;

        await Gauge.Close();
        
    }
    async private void SaveButton_Clicked(object? sender, EventArgs e)
    {
        string s = await Gauge.SaveSettings();
        // Shows whatever text SaveSettings returns; the alert is not awaited.
        MainPage.Page?.DisplayAlertAsync("Save Dialog", s, "OK");


    }
    /// <summary>
    /// Reads the gauge's configuration again, dropping the edits shown.
    /// </summary>
    async private void ReloadButton_Clicked(object? sender, EventArgs e)
    {
        // On success it rebinds the settings and refreshes setpoints for the selected tank, or for
        // index 0 when none is selected.
        if (await Gauge.Open())
        {
            settingsView.Settings = Gauge.Settings;
            settingsView.UpdateSetpoints((selectedTank?.ID ?? 1) - 1);
        }
        else
        {
            MainPage.Page?.DisplayAlertAsync("Reload Dialog", "No response", "OK");
        }
    }
    async private void Port_ConnectionChanged(object? sender, OperationResult r)
    {

        // The event may arrive off the UI thread, so the work is marshalled to it; a successful
        // result does nothing.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            
            if (!r.Result)
            {
                // Closes the gauge before telling listeners the connection is gone.
                await Gauge.Close();
                onConnectionClosed();
            }
        });


    }
}
