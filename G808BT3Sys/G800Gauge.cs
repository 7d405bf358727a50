/*
 * Talks to a multi-channel tank gauge over an ISerial port, using text AT commands whose binary
 * payloads are Base64-encoded ByteBuffers. Open sends the current UTC time with the configuration
 * request, decodes the reply into Settings and starts a background loop that sends AT+STA about
 * every 500 ms and raises RTUpdateReceived with each parsed RTPacketV1. Every exchange goes
 * through ReadLine, which holds portLock, so settings saves and calibration reads and writes run
 * one command at a time between polls. Log messages and packets are posted to the
 * SynchronizationContext captured when the object is built.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using ISerialMP;
using System.Diagnostics;
using System.Linq;

namespace G808BT3Sys
{
    public class G800Gauge
    {
        /// <summary>
        /// Indexed by a calibration header's decPoint: 0 gives whole numbers, 3 gives three
        /// decimals. ReadCalibrationTable uses index 0 for a decPoint of 4 or more.
        /// </summary>
        public static readonly string[] FloatDisplayFormat =
        {
            "0000",
            "0.0",
            "0.00",
            "0.000"
        };

        /// <summary>
        /// Set from the first byte of the configuration reply. It sets the loop counts in
        /// SaveSettings and the packet size checks in ReadLine and getRTUpdate.
        /// </summary>
        public int Channels { get; protected set; }

        public event EventHandler<string>? LogMessage;
        /// <summary>
        /// Posting to the captured context runs subscribers there rather than on the polling
        /// thread.
        /// </summary>
        protected void onLogMessage(string message)
        {
            context?.Post(s => LogMessage?.Invoke(this, message),null);
        }   

        /// <summary>
        /// Captured when the object is constructed; with no current context the base
        /// SynchronizationContext is used, whose Post queues to the thread pool.
        /// </summary>
        protected SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();

        /// <summary>
        /// Its value is the first 16-bit field of both the AT+CFG, and AT+CALHEAD= payloads.
        /// </summary>
        public Pointer<int> SaveKey { get; set; }
        public int SerialNumber { get; protected set; }

        /// <summary>
        /// Replaced with a new instance sized to Channels each time Open decodes a configuration.
        /// </summary>
        public SettingsStruct Settings { get; protected set; }
        /// <summary>
        /// Holds the clone that Open takes right after decoding.
        /// </summary>
        public SettingsStruct SettingsBackup { get; protected set; }

        public string Version { get; protected set; }

        public ISerial port { get; protected set; }

        /// <summary>
        /// One holder at a time. ReadLine takes it for each exchange, ForceUpdate checks whether it
        /// is free, and startPolling replaces it each time polling starts.
        /// </summary>
        protected SemaphoreSlim portLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Makes the polling loop send its next AT+STA without waiting out the 500 ms interval.
        /// </summary>
        private volatile bool scheduleForcedUpdate = false;
        /// <summary>
        /// Set when the last exchange got no reply, so the next ReadLine first reads and discards
        /// one late line.
        /// </summary>
        private volatile bool timed_out = false;
        /// <summary>
        /// Number of due polling ticks to skip after ReadLine picks up a late reply.
        /// </summary>
        private volatile int skipUpdate = 0;

        public event EventHandler<RTPacketV1>? RTUpdateReceived;
        protected void onRTUpdateReceived(RTPacketV1 packet)
        {
            context?.Post(s => RTUpdateReceived?.Invoke(this, packet), null);
        }

        /// <summary>
        /// Packed into the next AT+STA request as a bitmask, with bit i set for Overrides[i]. Each
        /// flag is cleared as it is packed, so a set flag goes out in one request only, even if
        /// that request gets no reply.
        /// </summary>
        public bool[] Overrides { get; set; } = new bool[8];

        public G800Gauge(ISerial p, string version)
        {
            port = p;
            // Underscores become spaces. The settings are empty placeholders until Open succeeds.
            Version = version.Replace('_', ' ');
            Settings = new SettingsStruct();
            SettingsBackup = new SettingsStruct();
            SaveKey = new Pointer<int>();

        }

        public async Task<bool> Open()
        {

            onLogMessage("Requesting configuration\r");
            ByteBuffer req = new ByteBuffer("AT+CFG?");
            // Time payload: seven 16-bit fields (second, minute, hour, day, month, year, day of
            // week with Sunday as 0).
            ByteBuffer time = new ByteBuffer();
            DateTime tnow = DateTime.UtcNow;
            time.AddUInt16((ushort)tnow.Second);
            time.AddUInt16((ushort)tnow.Minute);
            time.AddUInt16((ushort)tnow.Hour);
            time.AddUInt16((ushort)tnow.Day);
            time.AddUInt16((ushort)tnow.Month);
            time.AddUInt16((ushort)tnow.Year);
            time.AddUInt16((ushort)tnow.DayOfWeek);
            time.ToBase64();
            // The carriage return is added after ToBase64, so it ends the line unencoded.
            time.Add((byte)'\r');
            req.AddByteBuffer(time);

            // The reply is read as "<tag>,<base64>", and only the second comma field is decoded.
            var ans = await ReadLine(req.ToString(), 500);
            if(ans.Result){
                onLogMessage("Got configuration, decoding it...\r");
                string[] parts = ans.String.Split(',');
                if(parts.Length > 1){
                    ByteBuffer b = new ByteBuffer(parts[1]);
                    if(b.FromB64())
                    {
                        // Channels is updated here even if the length check below then fails.
                        Channels = b.GetUInt8();
                        //Const for what should be the minimum length
                        int minBytes = Channels * 4 * 2;
                        //Settings, 4 alarms per channel worth of 16 bit numbers
                        minBytes += 10;
                        // The extra 10 bytes are the channel byte, the mode and tank byte, the
                        // 4-byte serial number and the four edge bytes. For 2 channels the reply
                        // must hold at least 16 + 10 = 26 bytes.
                        if(b.Count >= minBytes){
                            try{
                                onLogMessage("Got correct number of bytes\r");
                                int tempSetting = b.GetUInt8();
                                // Example: a mode byte of 0x21 sets Celcius_nFahrenheit to true
                                // and tank 2, which becomes 0 when Channels is 2.
                                Settings = new SettingsStruct(Channels);
                                //Low 4 bits are the temp mode
                                Settings.Celcius_nFahrenheit = Convert.ToBoolean(tempSetting & 0xF);
                                //High 4 bits are the selected tank
                                SelectedTankPointer = tempSetting >> 4;
                                // A tank index of Channels or above falls back to 0.
                                SelectedTankPointer = (SelectedTankPointer < 0)? 0: SelectedTankPointer;
                                SelectedTankPointer = (SelectedTankPointer >= Channels)? 0: SelectedTankPointer;
                                SerialNumber = b.GetInt32();
                                //Get alarms
                                for(int i =0; i < Channels; i++){
                                    Settings.Alarms[i].Reset = b.GetUInt16();
                                    Settings.Alarms[i].Warning = b.GetUInt16();
                                    Settings.Alarms[i].Overflow = b.GetUInt16();
                                    // The temperature alarm is read as signed. The other three are
                                    // unsigned.
                                    Settings.Alarms[i].Temperature = b.GetInt16();
                                }
                                Settings.ResetEdge = b.GetUInt8();
                                Settings.WarningEdge = b.GetUInt8();
                                Settings.ShutdownEdge = b.GetUInt8();
                                Settings.TemperatureEdge = b.GetUInt8();
                                SettingsBackup = Settings.Clone();
                                // Polling starts only after a full decode. It does nothing if the
                                // gauge is already online.
                                startPolling();
                                return true;
                            }catch(Exception ex){
                                // An exception while decoding returns false without polling, and
                                // Settings may keep the partly decoded values.
                                onLogMessage(ex.Message+Environment.NewLine);
                                return false;
                            }
                        }else{
                            onLogMessage("Got incorrect number of bytes\r");
                        }
                        
                    }else{
                        onLogMessage("Corrupted Base64, can't decode\r");
                    }
                }else{
                    onLogMessage("Malformed response, can't decode\r");
                }
            }else{
                onLogMessage("No response to configuration request\r");
                 // Waits 500 ms without blocking the calling thread.
                 await Task.Delay(500);
            }
            return false;
        }

        public async Task Close()
        {
            // Clearing online first ends the polling loop and makes getRTUpdate return early. The
            // port closes whether or not AT+DISC is answered.
            if(online){
                online = false;
                await ReadLine("AT+DISC\r", 500);
                port.Close();
            }
        }

        /// <summary>
        /// The payload is the save key, a temperature byte (1 when Celcius_nFahrenheit), the
        /// channel count, 8 bytes per channel and the four edge bytes. For 2 channels that is 2 + 1
        /// + 1 + 16 + 4 = 24 bytes before Base64. Unlike the configuration reply, it carries no
        /// tank selection and no serial number. The caller gets the raw reply line or "No
        /// response".
        /// </summary>
        public async Task<string> SaveSettings()
        {
            
            ByteBuffer req = new ByteBuffer("AT+CFG,");
            ByteBuffer data = new ByteBuffer();
            data.AddUInt16((ushort)SaveKey.Value);
            data.Add((byte)(Settings.Celcius_nFahrenheit? 1: 0));
            data.Add((byte)Channels);
            for(int i =0; i < Channels; i++)
            {
                data.AddUInt16((ushort)Settings.Alarms[i].Reset);
                data.AddUInt16((ushort)Settings.Alarms[i].Warning);
                data.AddUInt16((ushort)Settings.Alarms[i].Overflow);
                data.AddInt16((short)Settings.Alarms[i].Temperature);
            }
            data.Add(Settings.ResetEdge);
            data.Add(Settings.WarningEdge);
            data.Add(Settings.ShutdownEdge);
            data.Add(Settings.TemperatureEdge);
            data.ToBase64();
            data.Add((byte)'\r');
            req.AddByteBuffer(data);
            var ans = await ReadLine(req.ToString(), 500);
            return (ans.Result)? ans.String: "No response";
        }
        
        public void ForceUpdate()
        {
            // The lock may be taken between this check and the call. In that case the poll just
            // waits on portLock inside ReadLine.
            if(portLock.CurrentCount > 0){
                _ = getRTUpdate();
            }else{
                // The polling loop picks this up within about 5 ms.
                scheduleForcedUpdate = true;
            }
            
        }
    
        #region Peripherals

        /// <summary>
        /// Sent with every AT+STA request in the order Reset, Warning, Overflow, Temperature,
        /// SelectedTank, which is not the order declared here.
        /// </summary>
        public int ResetPointer { get; set; }
        public int WarningPointer { get; set; }
        public int TemperaturePointer { get; set; }
        public int OverflowPointer { get; set; }
        public int SelectedTankPointer { get; set; }

        #endregion

        #region Calibration Manager Functions

        /// <summary>
        /// Reads the header with AT+CALHEAD?,index, then the points with AT+CALPT? requests of up
        /// to 80 points each. The callback gets a fraction from 0 to 1 as blocks arrive, or -1 with
        /// a message on failure. Returns null if the header fails, and otherwise the table, even if
        /// it is short.
        /// </summary>
        public async Task<Calibration> ReadCalibrationTable(int index, Action<double, string> callback)
        {
            Calibration cal = null!;
            // Holds the latest status text. It reaches the callback only if cal stays null.
            string ex = "No exception";

            string sendHeader = $"AT+CALHEAD?,{index}\r";
            
            var ansH = await ReadLine(sendHeader, 1000);
            if(ansH.Result){
                string[] parts = ansH.String.Split(',');
                if(parts.Length > 1)
                {
                    // ReadLine can hand back a late STA line instead of the expected reply, which
                    // is why the tag is checked.
                    if(parts[0].Equals("CALHEAD"))
                    {
                        ByteBuffer buffer = new ByteBuffer(parts[1]);
                        if(buffer.FromB64())
                        {
                            // The gauge echoes the index first. A mismatch means the table is
                            // rejected.
                            if(buffer.GetUInt16() == index)
                            {
                                //We now have a valid cal header from the gauge
                                Calibration c = new Calibration();
                                c.Header.units = (VolumeUnits)buffer.GetUInt16();
                                c.Header.decPoint = buffer.GetUInt16();
                                c.Header.length = buffer.GetUInt16();
                                c.Header.barOffset = buffer.GetUInt16();
                                c.Header.tableOffset = buffer.GetUInt16();
                                c.Header.levelMode = (LevelMode)buffer.GetUInt16();
                                c.Header.maxVolume = buffer.GetFloat();
                                // The label is a fixed 32-byte field with trailing NUL padding
                                // trimmed.
                                c.Header.label = buffer.GetString(32).Trim('\x00');

                                //Get the format for the displayed FP values
                                int fmtIndex = c.Header.decPoint >= FloatDisplayFormat.Length? 0 : c.Header.decPoint;
                                string fmt = FloatDisplayFormat[fmtIndex];

                                // One step per block of up to 80 points, rounded up: for 200 points,
                                // 3 blocks + 1 = 4 steps, with the header counted as the first.
                                double stepsToGo =  Math.Ceiling(c.Header.length/80.0) +1;
                                double progress = 1f;
                                // progress starts at 1 and is post-incremented, so the header
                                // reports 1/4 and the three blocks of a 200-point table report
                                // 2/4, 3/4 and 4/4. A zero-length table reports 1 right away and
                                // requests no blocks.
                                callback(progress++ / stepsToGo, "");

                                //Now the points
                                int gotten = 0;
                                int total = c.Header.length;
                                while(total > 0)
                                {
                                    // Example: 200 points are fetched as 80, 80 and 40.
                                    int toGet = total > 80 ? 80: total;  
                                    ByteBuffer bp = new ByteBuffer("AT+CALPT?,");
                                    var data = new ByteBuffer();
                                    // Request fields: table index, first point offset and point
                                    // count.
                                    data.AddUInt16((ushort)index);
                                    data.AddUInt16((ushort)gotten);
                                    data.AddUInt16((ushort)toGet);
                                    data.ToBase64();
                                    data.Add((byte)'\r');
                                    bp.AddByteBuffer(data);
                                    

                                    ansH = await ReadLine(bp.ToString(), 1000);
                                    if(ansH.Result){
                                        parts = ansH.String.Split(',');
                                        if(parts.Length > 1)
                                        {
                                            if(parts[0].Equals("CALPT"))
                                            {
                                                data = new ByteBuffer(parts[1]);
                                                if(data.FromB64())
                                                {
                                                    // Each point is a 4-byte float.
                                                    IEnumerable<byte[]> bins = data.ToArray().Chunk(4);
                                                    List<Calibration.Point> pts = new List<Calibration.Point>();
                                                    foreach(byte[] bin in bins)
                                                    {
                                                        var pbb = new ByteBuffer(bin);
                                                        Calibration.Point p = new Calibration.Point();
                                                        p.Value = pbb.GetFloat();
                                                        // Example: 12.5 with format "0.0" gives "12.5", then
                                                        // "125", then " 125".
                                                        p.Display = p.Value.ToString(fmt).Replace(".","").PadLeft(4);
                                                        pts.Add(p);
                                                    }
                                                    c.Points.AddRange(pts);

                                                }else{
                                                    ex = "CalPt BadB64: "+ansH.String;
                                                }
                                            }else{
                                                ex = "Race condition, update received instead of cal point";
                                            }
                                        }else{
                                            ex = "CalPt malformed ans";
                                        }
                                    }else{
                                        ex = "CalPt no response";
                                    }
                                    // A block with no response ends the read, and the short table is
                                    // returned with a warning.
                                    if(ansH.Result){
                                        // A block that is answered but fails to parse still counts
                                        // here. Its points are then missing, which only the length
                                        // check at the end reports.
                                        total -= toGet;
                                        gotten += toGet;
                                        callback(progress++ / stepsToGo, "");
                                        // ex is overwritten after each answered block, so it
                                        // reaches the callback only if a later step fails.
                                        ex = gotten + " "+ ansH.String;
                                    }else{
                                        ex = "No response";
                                        break;
                                    }
                                }
                                cal = c;
                                
                            }else{
                                ex = "Invalid table requested "+index;
                            }
                        }else{
                            ex = "Bad base64 header"+ansH.String;
                        }
                    }else{
                        ex = "Race condition, update received instead of header";
                    }
                }else{
                    ex = "Malformed header response, expected 2 parts";
                }
            }else{
                ex = "No response to table request";
            }
            if(cal == null)
            {
                callback(-1f, ex);

            }else{
                // A table whose point count differs from header.length is still returned, after a
                // -1 callback.
                int length = cal.Header.length;
                int receivedCount = cal.Points.Count;
                if(length != receivedCount){
                    callback(-1f, $"Incomplete table, expected {length} entries, received {receivedCount}");
                }
            }

            return cal;
        }

        /// <summary>
        /// Sends the header with AT+CALHEAD=, which replies with the 32-bit address for the points.
        /// Then it sends the points in chunks of 40 with AT+CALPT= and commits with AT+CALWR=index,
        /// whose reply must contain "OK". On success the callback ends at 1. The first failure
        /// stops the sequence, and a single -1 callback follows.
        /// </summary>
        public async Task WriteCalibration(int index, Calibration cal, Action<double, string> callback)
        {
            //If errors occurred, reject the send to the gauge
            string ex = "Sequence (not) OK";
            bool continueSequence = false;
            int newTableAddress = -1;
            if(cal != null)
            {
                //number of bins and the number of steps(includes the header)
                int totalSteps = (int)Math.Ceiling(cal.Points.Count / 40.0) +1;
                int accSteps = 0;

                ByteBuffer header = new ByteBuffer($"AT+CALHEAD=");
                ByteBuffer data = new ByteBuffer();
                // The field order differs from the header read in ReadCalibrationTable: levelMode
                // comes before decPoint, and barOffset is not sent.
                data.AddUInt16((ushort)SaveKey.Value);
                data.AddUInt16((ushort)index);
                data.AddUInt16((ushort)cal.Header.units);
                data.AddUInt16((ushort)cal.Header.levelMode);
                data.AddUInt16(cal.Header.decPoint);
                data.AddUInt16(cal.Header.length);
                data.AddUInt16(cal.Header.tableOffset);
                data.AddFloat(cal.Header.maxVolume);
                // PadRight does not shorten a label longer than 32 characters.
                data.AddString(cal.Header.label.PadRight(32, '\x00'));
                data.ToBase64();
                data.Add((byte)'\r');
                header.AddByteBuffer(data);
                //Soft timeout due to possible erase of last sector
                var ans = await ReadLine(header.ToString(), 500);
                if(ans.Result){
                    string[] parts = ans.String.Split(',');
                    if(parts.Length > 1){
                        if(parts[0].Equals("CALHEAD")){
                            data = new ByteBuffer(parts[1]);
                            if(data.FromB64()){
                                //Get the new free address to save the table points
                                newTableAddress = data.GetInt32();
                                ex = newTableAddress.ToString("X8");
                                accSteps += 1;
                                callback(accSteps/(double)totalSteps, "");
                                continueSequence = true;
                            }else{
                                ex = "Header response error, bad B64 "+ans.String;
                                continueSequence = false;
                            }
                        }else{
                            ex = "Wrong header write response "+ans.String;
                            continueSequence = false;
                        }
                    }else{
                    
                    // A reply without a comma is passed on as the error text.
                    ex = ans.String;
                    continueSequence = false;
                    }
                }else{
                    ex = "No response to header write";
                }
                if(continueSequence){
                    //Send the points in chunks of 40
                    var bins = cal.Points.ToArray().Chunk(40).ToArray();
                    for(int i =0; (i < bins.Length) && continueSequence; i++ ){
                        header = new ByteBuffer("AT+CALPT=");
                        // data still holds the decoded header reply, so it is emptied before each
                        // chunk is built.
                        data.Clear();
                        data.AddInt32(newTableAddress);
                        data.AddUInt16((ushort)bins[i].Length);
                        foreach(Calibration.Point p in bins[i])
                        {
                            data.AddFloat(p.Value);
                            // Each point is sent as a float followed by its Display text.
                            data.AddString(p.Display);
                        }
                        data.ToBase64();
                        data.Add((byte)'\r');
                        header.AddByteBuffer(data);
                        ans = await ReadLine(header.ToString(),1000);
                        if(ans.Result){
                            accSteps += 1;
                            callback(accSteps/(double)totalSteps, "");
                        }else{
                            continueSequence = false;
                            ex = "No CALPT Ack, Aborted";
                        }
                        // Advances 8 bytes per point, a 4-byte float plus a 4-character Display,
                        // so a 40-point chunk moves it 320 bytes. This matches the sent data only
                        // while each Display is 4 characters.
                        newTableAddress += bins[i].Length * (4*2);
                    }
                }
                if(continueSequence){
                    ans = await ReadLine($"AT+CALWR={index}\r",500);
                    continueSequence = ans.Result && ans.String.Contains("OK");
                    if(continueSequence){
                        callback(1f, "");
                    }else{
                        ex = "No CALWR Ack, Aborted";
                    }
                }
            }else{
                ex = "Nothing to send, table is null";
            }
            if(!continueSequence){
                callback(-1f, ex);
            }
        }

        #endregion
        /// <summary>
        /// Runs the exchange on the thread pool under portLock, so the blocking Wait does not hold
        /// up the caller's thread.
        /// </summary>
        protected async Task<OperationResult> ReadLine(string cmd, uint timeout)
        {
            OperationResult ans = new OperationResult(false, "none");
            
            await Task.Run(async () => {
                            try{
                                portLock.Wait();
                                // After a timed-out exchange, one stray line is read for up to 250
                                // ms and dropped, so it is not taken as the reply to cmd.
                                if(timed_out){
                                    await port.ReadLine(250);
                                    timed_out = false;
                                }
                                ans = await port.ReadLine(cmd, timeout);
                            }catch{
                                ans = new OperationResult(false, "catch");
                            }finally{
                                // The late read may throw too; the lock is released either way.
                                try{
                                    // On a failed exchange, the same timeout is spent waiting for
                                    // a late line. Any line caught there becomes the returned
                                    // answer, even if it answers another command.
                                    if(!ans.Result){
                                        ans = await port.ReadLine(timeout);
                                        if(ans.Result)
                                        {
                                            // The polling loop then skips its next two due ticks.
                                            skipUpdate = 2;
                                            var parts = ans.String.Split(',');

                                            //Sometimes it's an RT packet response
                                            if(parts.Length > 1 && parts[0].Equals("STA"))
                                            {
                                                
                                                ByteBuffer bt = new ByteBuffer(parts[1]);
                                                // The packet is parsed only when its decoded length
                                                // is at most Channels * 12 + 16 bytes, which is 40
                                                // for 2 channels.
                                                if(bt.FromB64() && (Channels * rtPacketSize) + 16 >= bt.Count)
                                                {
                                                    RTPacketV1 p = new RTPacketV1(bt, Channels);
                                                    onRTUpdateReceived(p);
                                                }
                                            }
                                            
                                        }
                                    }
                                }catch{
                                    ans = new OperationResult(false, "catch");
                                }
                                // This is recorded before the lock is released, so the next caller
                                // sees it.
                                timed_out = !ans.Result;
                                portLock.Release();
                            }
            });
            
            return ans;
        }

        /// <summary>
        /// Sends the five pointers and the overrides mask, and raises RTUpdateReceived for a reply
        /// whose second field decodes to at most Channels * 12 + 20 bytes (44 for 2 channels). The
        /// reply's tag is not checked.
        /// </summary>
        protected async Task getRTUpdate()
        {
            if(!online){
                return;
            }

            ByteBuffer req = new ByteBuffer("AT+STA");
            ByteBuffer updatePtrs = new ByteBuffer();
            updatePtrs.AddUInt16((ushort)ResetPointer);
            updatePtrs.AddUInt16((ushort)WarningPointer);
            updatePtrs.AddUInt16((ushort)OverflowPointer);
            updatePtrs.AddUInt16((ushort)TemperaturePointer);
            updatePtrs.AddUInt16((ushort)SelectedTankPointer);
            int overrides = 0;
            for(int i = 0; i < Overrides.Length; i++)
            {
                // Example: with Overrides[0] and Overrides[2] set, the mask is 0b101 = 5.
                overrides |= ((Overrides[i])? 1 : 0) << i;
                Overrides[i] = false;
            }
            updatePtrs.AddUInt16((ushort)overrides);
            updatePtrs.ToBase64();
            req.AddByteBuffer(updatePtrs);
            req.Add((byte)'\r');
            
            var ans = await ReadLine(req.ToString(), 500);
            if(ans.Result){
                var parts = ans.String.Split(',');

                if(parts.Length > 1){
                    ByteBuffer b = new ByteBuffer(parts[1]);
                    if(b.FromB64() && (Channels * rtPacketSize) + 20 >= b.Count)
                    {
                        RTPacketV1 p = new RTPacketV1(b, Channels);
                        onRTUpdateReceived(p);
                    }
                }
               
            }else{
                Console.WriteLine(ans.String);
            }
        }

        private static readonly int rtPacketSize = 12;
        /// <summary>
        /// Only acts when offline. The loop wakes every 5 ms and, once 500 ms have passed or an
        /// update is forced, either awaits one poll or uses up one skipped tick. Because each poll
        /// is awaited, the loop never overlaps its own requests. It runs until Close clears online.
        /// </summary>
        protected void startPolling()
        {
            if(!online)
            {
                portLock = new SemaphoreSlim(1,1);
               
                Stopwatch sw = Stopwatch.StartNew();
                scheduleForcedUpdate = true; //Forces immediate update after configuration request
                online = true;
                _ = Task.Run(async () =>{
                    while(online)
                    {
                        if(sw.ElapsedMilliseconds >= 500 || scheduleForcedUpdate)
                        {
                            if(skipUpdate < 1){
                                // A failed poll is logged and the loop goes on polling.
                                try{
                                    await getRTUpdate();
                                }catch(Exception ex){
                                    onLogMessage(ex.Message+Environment.NewLine);
                                }
                            }else{
                                skipUpdate--;
                            }
                            // A forced update is cleared even when its tick was skipped.
                            scheduleForcedUpdate = false;
                            sw.Restart();
                        }
                        // Thread.Sleep blocks the pool thread running the loop for 5 ms per pass.
                        Thread.Sleep(5);
                    }
                });
            }
        }

        /// <summary>
        /// Set by startPolling and cleared by Close. The polling thread reads it while other
        /// threads write it.
        /// </summary>
        protected volatile bool online = false;
    }
}
