/*
 * Splits a firmware image into flash sectors and slices and writes it to a device over an ISerial
 * port, using text commands. Make reads a whole stream into the constructor, which lays the image
 * out in 2 KB sectors from 0x08010000, cuts each sector into 256-byte slices, and computes
 * per-sector and whole-image CRCs. Flash switches the device to its bootloader and sends PREPARE,
 * every slice, a FLASH command per sector, then VERIFY and MAINAPP. It stops at the first reply
 * without "OK" or the first timeout. Log text and progress, as a fraction of a step count fixed in
 * the constructor, go out through UpdateEvent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace G808BT3Sys
{
    public class G800Firmware
    {
        /// <summary>
        /// Reads the stream's full Length in one call, so the stream must report its Length. The
        /// stream is closed before parsing, and a parsed size that differs from the bytes read
        /// throws InvalidDataException.
        /// </summary>
        public static async Task<G800Firmware> Make(Stream s)
        {
          byte[] allbytes = new byte[s.Length];
          await s.ReadExactlyAsync(allbytes, 0, (int)s.Length);
          s.Close();
          G800Firmware firmware = new G800Firmware(allbytes);
          if(firmware.Size != allbytes.Length) throw new InvalidDataException("Firmware payload size mismatch");
            
          return firmware;
        }

        public uint CRC32 { get; protected set; }
        public int Size { get; protected set; }
        public List<Sector> Sectors { get; protected set; }
        public event EventHandler<UpdateMessage>? UpdateEvent;

        /// <summary>
        /// Address of the first sector; later sectors follow in sector_size steps, so a 5000-byte
        /// image lands at 0x08010000, 0x08010800 and 0x08011000.
        /// </summary>
        private static readonly uint main_firmware_location = 0x08010000;
        private static readonly uint sector_size = 0x0800;
        /// <summary>
        /// wholeProgress is the total step count and progress the steps done; writeLog reports
        /// their ratio.
        /// </summary>
        private int wholeProgress;
        private int progress;

        public class UpdateMessage
        {
            public string Message { get; protected set; }
            public float Progress { get; protected set; }
            public UpdateMessage(string message, float progress)
            {
                Message = message;
                Progress = progress;
            }
        }

        /// <summary>
        /// One flash sector: its address, plus a CRC32 and byte count over the whole payload. The
        /// payload is cut into 256-byte slices, and the last slice is shorter when the size is not
        /// a multiple of 256.
        /// </summary>
        public class Sector
        {
            public uint Address { get; protected set; }
            public uint CRC32 { get; protected set; }
            public int Size { get; protected set; }
            public List<byte[]> Slices { get; protected set; }
            public Sector(uint address, byte[] payload)
            {
              Address = address;
              Slices = new List<byte[]>();
              Size = payload.Length;
              // This CRC covers the sector alone, starting fresh, while the class's CRC32 chains
              // across all slices.
              CRC32 = Util.CRC32_Ethernet(payload);
              foreach(byte[] bytes in payload.Chunk(256))
              {
                Slices.Add(bytes);
              }
            }
            
        }

        /// <summary>
        /// The last chunk may be short: 5000 bytes give sectors of 2048, 2048 and 904 bytes, and
        /// Size becomes 5000.
        /// </summary>
        protected G800Firmware(byte[] payload)
        {
            uint nextAddress = G800Firmware.main_firmware_location;
            Size = 0;
            IEnumerable<byte[]> sectorChunks = payload.Chunk((int)sector_size);
            List<Sector> sectors = new();
            foreach(byte[] sc in sectorChunks)
            {
                sectors.Add(new Sector(nextAddress, sc));
                nextAddress += G800Firmware.sector_size;
                Size += sc.Length;
            }
            Sectors = sectors;
            // The whole-image CRC is chained over every slice in address order, starting from
            // 0xFFFFFFFF.
            uint total_slicecrc = 0xFFFFFFFF;
            for(int s=0; s < Sectors.Count; s++)
            {
              for(int sl=0; sl < Sectors[s].Slices.Count; sl++)
              {
                total_slicecrc = Util.CRC32_Ethernet(Sectors[s].Slices[sl], total_slicecrc);
                wholeProgress++;
              }
              wholeProgress++;
            }
            // wholeProgress is one step per slice, one per sector, plus three. The 5000-byte image
            // has 8+8+4 slices and 3 sectors, which gives 26. It is at least 3, so writeLog never
            // divides by zero.
            wholeProgress += 3;
            CRC32 = total_slicecrc;
            progress = 0;
        }

        protected void writeLogLine(string text)
        {
          writeLog(text + Environment.NewLine);
        }

        /// <summary>
        /// Reports progress/wholeProgress at the moment of the call; for example, 10 of 26 steps is
        /// about 0.385.
        /// </summary>
        protected void writeLog(string text)
        {
          float p = (float)progress / wholeProgress;
          UpdateEvent?.Invoke(this, new UpdateMessage(text, p));
        }

        /// <summary>
        /// Subscribes to the port's log for the whole run and does the exchange inside Task.Run.
        /// Any failed step skips the remaining commands and falls through to closing the port and
        /// unsubscribing.
        /// </summary>
        public async Task Flash(ISerialMP.ISerial port)
        {
          progress = 0;
          port.LogEvent += this.Port_LogEvent;
          await Task.Run(async () =>
          {
            
            // A failed open sends nothing and goes straight to the final close.
            bool ok_to_continue = (await port.Open()).Result;
            if (ok_to_continue)
            {
              ok_to_continue = await GoToBootLoader(port);
                if (ok_to_continue)
                {
                    ISerialMP.ByteBuffer bframe = new ISerialMP.ByteBuffer();
                    
                    progress++;
                    ISerialMP.OperationResult resp;
                    // Sends wholeProgress - 1, for example 25 for the 5000-byte image. On full
                    // success, the increments reach that same 25 (two around PREPARE, one per
                    // slice, one per sector flash) before progress is set to the total.
                    resp = await port.ReadLine($"BOOT+PREPARE,{wholeProgress-1}\r", 1000);
                    if (resp.Result)
                    {
                        progress++;
                        writeLogLine(resp.String);
                        ok_to_continue = resp.String.Contains("OK");
                        if (ok_to_continue)
                        {
                            string pline = "";
                            uint baseAddress = Sectors[0].Address;
                            // Sectors are written highest address first, from a reversed copy, so
                            // Sectors keeps address order for a later Flash call.
                            List<Sector> sectors = Enumerable.Reverse(Sectors).ToList();
                            int sectorN = sectors.Count;
                            for (int j=0; j < sectors.Count && ok_to_continue; j++)
                            {
                                
                                Sector sector = sectors[j];
                                writeLogLine($"{Environment.NewLine} Sector {sectorN} : {sector.Address.ToString("X8")}");
                                for (int i = 0; i < sector.Slices.Count & ok_to_continue; i++)
                                {
                                    byte[] slice = sector.Slices[i];
                                    bframe = new ISerialMP.ByteBuffer();
                                    // Each slice frame holds the slice's own CRC32, its index
                                    // within the sector as UInt16, its length as UInt16, then the
                                    // bytes. It goes through ToBase64 and ends with a carriage
                                    // return, like every command here.
                                    uint crccheck = Util.CRC32_Ethernet(slice);
                                    bframe.AddUInt32(crccheck);
                                    bframe.AddUInt16((ushort)(i));
                                    bframe.AddUInt16((ushort)slice.Length);
                                    bframe.AddRange(slice);
                                    bframe.ToBase64();
                                    bframe.Add(0x0D);
                                    writeLog("Sending Slice..." + i.ToString() + " ");
                                    ISerialMP.ByteBuffer sliceLine = new ISerialMP.ByteBuffer("BOOT+SLICE,");
                                    sliceLine.AddByteBuffer(bframe);
                                    pline = sliceLine.ToString();
                                    
                                    resp = await port.ReadLine(pline, 1000);
                                    if (resp.Result)
                                    {
                                        
                                        progress++;
                                        writeLogLine(resp.String);
                                        ok_to_continue = resp.String.Contains("OK");
                                    }
                                    else
                                    {
                                        writeLogLine("No response, aborting");
                                        ok_to_continue = false;
                                    }

                                }

                                // Runs only after every slice of the sector got "OK". FLASH
                                // carries the sector's address, CRC32 and size. sectorN only
                                // numbers the log lines, counting down as sectors go from high to
                                // low address.
                                if (ok_to_continue)
                                {
                                    sectorN -= 1;
                                    bframe = new ISerialMP.ByteBuffer();
                                    bframe.AddUInt32(sector.Address);
                                    bframe.AddUInt32(sector.CRC32);
                                    bframe.AddInt32(sector.Size);
                                    bframe.ToBase64();
                                    bframe.Add(0x0D);
                                    ISerialMP.ByteBuffer flashLine = new ISerialMP.ByteBuffer("BOOT+FLASH,");
                                    flashLine.AddByteBuffer(bframe);
                                    pline = flashLine.ToString();
                                    
                                    resp = await port.ReadLine(pline, 1000);
                                    if (resp.Result)
                                    {
                                        progress++;
                                        writeLogLine(resp.String);
                                        ok_to_continue = resp.String.Contains("OK");
                                    }
                                    else
                                    {
                                        writeLogLine("No response, aborting");
                                        ok_to_continue = false;
                                    }
                                }

                            }
                            // VERIFY carries the first sector's address, the chained whole-image
                            // CRC and the total Size; it adds no progress step.
                            if (ok_to_continue)
                            {
                                bframe = new ISerialMP.ByteBuffer();
                                bframe.AddUInt32(baseAddress);
                                bframe.AddUInt32(this.CRC32);
                                bframe.AddInt32(this.Size);
                                bframe.ToBase64();
                                bframe.Add(0x0D);
                                ISerialMP.ByteBuffer verifyLine = new ISerialMP.ByteBuffer("BOOT+VERIFY,");
                                verifyLine.AddByteBuffer(bframe);
                                pline = verifyLine.ToString();
                                
                                resp = await port.ReadLine(pline, 1000);
                                if (resp.Result)
                                {
                                    writeLogLine(resp.String);
                                    ok_to_continue = resp.String.Contains("OK");
                                }
                                else
                                {
                                    ok_to_continue = false;
                                    writeLogLine("No response, aborting");
                                }

                            }
                        }
                        // Forces progress to the total, so the final messages report 1.0 on
                        // success and failure alike.
                        progress = wholeProgress;
                        if (ok_to_continue)
                        {
                            // The MAINAPP reply is only logged; success is reported whether or not
                            // a reply arrives within 250 ms.
                            resp = await port.ReadLine($"BOOT+MAINAPP\r", 250);

                            writeLog($"Firmware update successful\r");
                            if (resp.Result)
                            {
                                writeLogLine(resp.String);
                            }
                            
                        }
                        else
                        {
                            writeLog($"Firmware update failed, doesn't have a valid application image, try updating again\r");
                            // On failure AT+DISC is sent and its reply ignored.
                            await port.ReadLine($"AT+DISC\r", 250);
                        }
                        port.Close();
                    }
                }
            }
            
          });
          // Also closes the port on the paths above that end without closing it.
          port.Close();
          port.LogEvent -= this.Port_LogEvent;
        }

        /// <summary>
        /// Returns true once a version reply's second comma field names a G812 or G808 bootloader.
        /// The Boot names are tested before the plain model names because "G812" also matches
        /// "G812Boot". Only SERIAL and HID ports are handled, and each failure path there closes
        /// the port.
        /// </summary>
        protected async Task<bool> GoToBootLoader(ISerialMP.ISerial port)
        {
          if (port.Type == ISerialMP.IType.SERIAL)
          {
            //we shall always assume we are in the main application... we will check 
            ISerialMP.ByteBuffer packet = await port.ReadPacket("AT+VERSTR?\r", 500);
            if (packet.Count > 0)
            {
              string versionReply = packet.ToString();
              writeLog(versionReply);
              string[] versionFields = versionReply.Split(',');
              if (versionFields.Length > 1)
              {
                if (versionFields[1].Contains("G812Boot") || versionFields[1].Contains("G808Boot"))
                {
                  return true;
                }
              }


              if (versionFields.Length > 1)
              {
                // A plain model reply gets AT+UPDATE and, after a 500 ms pause, a second version
                // query that must name the bootloader.
                if (versionFields[1].Contains("G812") || versionFields[1].Contains("G808"))
                {
                  //previos firmware should respond to this command with a firmware rev - we will interpret this as an indicator of a G81X will the ability to enter the bootloader
                  //we will invoke the bootloader now
                  ISerialMP.OperationResult presp;
                  presp = await port.ReadLine("AT+UPDATE\r", 500);
                  if (presp.Result)
                  {
                    writeLogLine(presp.String);
                    Thread.Sleep(500);
                    packet = await port.ReadPacket("AT+VERSTR?\r", 500);
                    versionReply = packet.ToString();
                    writeLog(versionReply);
                    versionFields = versionReply.Split(',');
                    if (versionFields.Length > 1)
                    {
                      if (versionFields[1].Contains("G812Boot") || versionFields[1].Contains("G808Boot"))
                      {
                        writeLogLine("Booloader On");
                        return true;
                      }
                    }
                  }
                }
              }
            }
            port.Close();
            writeLogLine("Failed to Invoke Bootloader");
            return false;

          }

          else if (port.Type == ISerialMP.IType.HID)
          {
            //we shall always assume we are in the main application... we will check 
            ISerialMP.ByteBuffer packet = await port.ReadPacket("AT+VERSTR?\r", 500);
            if (packet.Count > 0)
            {
              string versionReply = packet.ToString();
              writeLog(versionReply);
              string[] versionFields = versionReply.Split(',');
              if (versionFields.Length > 1)
              {
                if (versionFields[1].Contains("G812Boot") || versionFields[1].Contains("G808Boot"))
                {
                  return true;
                }
              }


              if (versionFields.Length > 1)
              {
                if (versionFields[1].Contains("G812") || versionFields[1].Contains("G808"))
                {
                  //previos firmware should respond to this command with a firmware rev - we will interpret this as an indicator of a G08X will the ability to enter the bootloader
                  //we will invoke the bootloader now
                  ISerialMP.OperationResult presp;
                  presp = await port.ReadLine("AT+UPDATE\r", 500);
                  if (presp.Result)
                  {
                    writeLogLine(presp.String);
                    Thread.Sleep(500);
                    // Unlike the serial path, the HID path reopens the port before querying again,
                    // and it fails if the port is not open.
                    await port.Open();
                    if(port.IsOpen)
                    {
                      packet = await port.ReadPacket("AT+VERSTR?\r", 500);
                      versionReply = packet.ToString();
                      writeLog(versionReply);
                      versionFields = versionReply.Split(',');
                      if (versionFields.Length > 1)
                      {
                        if (versionFields[1].Contains("G812Boot") || versionFields[1].Contains("G808Boot"))
                        {
                          writeLogLine("Booloader On");
                          return true;
                        }
                      }
                    }
                    else
                    {
                      writeLogLine("HID Port Reenumeration Error");
                    }
                  }
                }
              }
            }
            port.Close();
            writeLogLine("Failed to Invoke Bootloader");
            return false;

          }
          // Other port types return false without closing here; Flash closes the port afterwards.
          writeLogLine("Firmware update is not supported on port type: " + port.Type.ToString());
          return false;
        }

    /// <summary>
    /// Forwards each port log line into UpdateEvent with the current progress fraction.
    /// </summary>
    private void Port_LogEvent(object? sender, string text)
    {
      writeLogLine(text);
    }
  }
}
