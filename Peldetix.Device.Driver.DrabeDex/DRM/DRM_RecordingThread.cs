/*
 * Streams sampled data from a high-speed serial port (1,500,000 baud), or from a recorded FAB file
 * stream, on a dedicated reader thread that is started in the constructor and idles until Restart
 * signals it. Restart must come first: it sets Config, builds Imotor, I12 and the segment
 * iterator, then releases the thread at once for file playback or from the answer callback of the
 * start command. Each read block is parsed into DataRaw and handed to NewBlock, whose Imotor and
 * I12 processing calls back into NewPeriodCalc and TriggerManager. TriggerManager turns detections
 * into TriggerEvent and RecordFinished results and tells the caller whether to start post-trigger
 * time, restart or stop. StopRecording sends a stop command and sets a flag that ends the read
 * loop. The static CheckDevice and AutoFindDevicePort send an id command carrying a random marker
 * over the control driver and look for that marker on a candidate port; Stats is static and shared
 * by all instances.
 */
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using static Peldetix.Device.Driver.DrabeDex.Devices.WRDRM;
using System.Diagnostics;
using System.IO.Ports;

namespace Peldetix.Device.Driver.DrabeDex.DRM
{
    /// <summary>
    /// The constructor starts the reader thread, so each instance needs StopThread to end it; until
    /// then the thread blocks on go between runs.
    /// </summary>
    public class DRM_RecordingThread
    {
        /// <summary>
        /// Moves Off, then FillBuffer once a run starts, WaitTrigger after the pre-trigger time or
        /// an LH trigger, and Finished at the end; the reader thread, the start-command callback
        /// and TriggerManager all write it, with no lock in this class.
        /// </summary>
        public AccquitionState State;

        public DRM_Imotor Imotor;
        public DRM_I12 I12;
        public DRM_TriggerEvent TriggerInfo;

        /// <summary>
        /// Null when the control device has no ComPortHostII; created closed here and opened by the
        /// reader thread.
        /// </summary>
        public SerialPort FastPort { get; }
        /// <summary>
        /// Forwards to Config, so it needs Restart to have set Config first.
        /// </summary>
        public bool MoreTransitions2Measure => Config.DRM_Mode.MoreTransitions2Measure;

        private readonly Thread threadFastRead;

        public DRM_Config Config;
        /// <summary>
        /// Starts true and Restart sets it false in both branches; while true, each segment first
        /// waits in SleepUnitBufferFull and the loop ends once a stop was requested and the port
        /// holds no bytes.
        /// </summary>
        private bool SleepWhenBufferEmpty = true;
        /// <summary>
        /// Set by StopThread; checked when the thread wakes and before each segment read, so a run
        /// ends within one blocking read.
        /// </summary>
        private bool stopThread;
        /// <summary>
        /// Signalled once the reader thread has opened the port, reset in its outer finally;
        /// callers can wait on it to know the port is ready.
        /// </summary>
        public ManualResetEvent ThreadRunning = new ManualResetEvent(false);

        private readonly DeviceControlDev _dc;
        /// <summary>
        /// Set at the end of StopRecording and cleared by Restart; it ends the read loop and keeps
        /// an expected timeout after a stop from being counted as an error.
        /// </summary>
        private bool StopAccquistion;
        /// <summary>
        /// Tick window not yet consumed by Imotor.CalcValues; NewBlock grows its end and moves its
        /// start past what was processed, so an unprocessed tail carries over to the next block.
        /// </summary>
        private readonly DRM_TickRange DataToProcess = new DRM_TickRange(false);
        private readonly DRM_TriggerSequence TriggerSequence;
        /// <summary>
        /// Auto-reset, so each Set releases exactly one acquisition run; set by Restart or the
        /// start callback, and by StopThread to wake the thread for exit.
        /// </summary>
        private readonly AutoResetEvent go;
        /// <summary>
        /// Starts signalled so waits before any stop return at once; StopRecording resets it and
        /// the stop callback sets it again, and all waits on it are bounded.
        /// </summary>
        private readonly ManualResetEvent waitAnswer;

        /// <summary>
        /// 8 data bits, no parity, one stop bit, 61000-byte read buffer; a read timeout of -1 is
        /// SerialPort's infinite timeout.
        /// </summary>
        private static SerialPort ConfigSerialPort(string port, int readtimeout)
            => new(port, 1500000, Parity.None, 8, StopBits.One)
                { ReadBufferSize = 61000, ReadTimeout = readtimeout };

        public DRM_RecordingThread(DeviceControlDev dc)
        {
            // A null dc falls back to the singleton control device.
            this._dc = dc ?? DeviceControlDev.GetInstance();
            this.TriggerSequence = new DRM_TriggerSequence();

            // The -1 timeout is replaced by 400 ms after the reader thread opens the port.
            if (!string.IsNullOrEmpty(_dc.ComPortHostII)) FastPort = ConfigSerialPort(_dc.ComPortHostII, -1);
            this.threadFastRead = new Thread(ThreadFastRead) { Name = "FastADC", Priority = ThreadPriority.AboveNormal };

            this.DataRaw = new DRM_ParseStream();

            // Stats is static, so a second instance restarts the same shared stopwatch.
            Stats.RunningTime = Stopwatch.StartNew();
            this.go = new AutoResetEvent(false);
            this.waitAnswer = new ManualResetEvent(true);

            this.State = AccquitionState.Off;

            // Started last so every field it reads is assigned; the thread touches Config only
            // after go is set by Restart.
            this.threadFastRead.Start();
        }


        /// <summary>
        /// Probes one port: opens it with a 50 ms read timeout, sends the id command with the
        /// marker over the control channel, waits 100 ms and checks whether the marker appears in
        /// whatever the port received; any exception gives false and the port is closed in the
        /// finally.
        /// </summary>
        public static bool CheckDevice(DeviceControlDev dc, string SerialPort)
        {
            // Returns true without probing while DRM_Handler.isCreated is set.
            if (DRM_Handler.isCreated) return true;
            if (string.IsNullOrEmpty(SerialPort)) return false;
            try
            {
                var sp = ConfigSerialPort(SerialPort, 50);
                sp.Open();
                try
                {
                    // While the control device's thread runs the command goes through its command
                    // machinery, otherwise straight to the driver.
                    if (dc.isThreadRunning) new WR_DRM_Id(hostii_mk).ExecCommand();
                    else dc._Drv.ExecCmd(new WR_DRM_Id(hostii_mk).Cmd);

                    // A fixed 100 ms wait; an echo arriving later counts as nothing received.
                    Thread.Sleep(100);
                    if (sp.BytesToRead == 0)
                    {
                        Console.WriteLine($"FastPort: '{SerialPort}' return nothing.");
                        return false;
                    }
                    var readExisting = sp.ReadExisting();
                    Console.WriteLine($"FastPort: Check '{SerialPort}' return '{readExisting}'.");
                    // Contains matches the marker anywhere in the text, so other characters around
                    // it do not matter.
                    return readExisting.Contains(hostii_mk);
                }
                finally { if (sp.IsOpen) sp.Close(); }
            }
            catch { return false; }
        }

        /// <summary>
        /// Opens every serial port except the control port, silently skipping ports that fail to
        /// open, then repeats the id command about every 100 ms and polls the open ports until one
        /// returns the marker or about one second has passed; returns that port name or an empty
        /// string, closing all probed ports either way. For example with COM1 as control port and
        /// COM3 and COM4 present, a marker seen on COM4 in the second round returns "COM4" after
        /// about 200 ms.
        /// </summary>
        public static string AutoFindDevicePort(DeviceControlDev dc)
        {
            if (DRM_Handler.isCreated) return dc.ComPortHostII;

            var TestPorts = new Dictionary<string, SerialPort>();
            foreach (var comname in SerialPort.GetPortNames())
            {
                if (comname == dc._Drv.SerPort.PortName) continue;
                try { var sp = ConfigSerialPort(comname, 50); sp.Open(); TestPorts[comname] = sp; }
                catch { }
            }
            // The do-while sends at least one probe even if the deadline is reached early.
            var timeout = Environment.TickCount + 1000;
            var ok = string.Empty;
            do
            {
                dc._Drv.ExecCmd(new WR_DRM_Id(hostii_mk).Cmd);
                Thread.Sleep(100);
                // The break leaves only the inner foreach; the loop condition then ends the search
                // because ok is no longer empty.
                foreach (var spPair in TestPorts)
                {
                    if (spPair.Value.BytesToRead > 0 && spPair.Value.ReadExisting().Contains(hostii_mk))
                    {
                        ok = spPair.Key;
                        break;
                    }
                }
            } while ((timeout > Environment.TickCount) & string.IsNullOrEmpty(ok));
            // Every opened port is closed whether or not a match was found; close errors are
            // ignored.
            foreach (var spPair in TestPorts)
            {
                try { var sp = spPair.Value; if (sp.IsOpen) sp.Close(); }
                catch { }
            }
            DeviceControlDev.LogMessage("DRM Fastport: " + ok);

            return ok;
        }

        private void FastPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }

        private void FastPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
        }

        /// <summary>
        /// Starts a new acquisition run. Config comes first because everything after reads it;
        /// processors and counters are rebuilt, the device range is sent, the offset is reset, the
        /// port is drained and the stop flag cleared. EmptyBuffer must run before StopAccquistion
        /// is cleared, because the StopRecording inside it sets the flag. The run is then released
        /// immediately for file playback, or from the start-command callback for live data.
        /// </summary>
        public void Restart(DRM_Config config)
        {
            Config = config;

            // Trigger level in amps from range and relative level, e.g. 10 A range with 0.1
            // relative gives 1 A.
            Config.Imotor_Triglevel_A = Config.Imotor_Range_A * Config.Imotor_Triglevel_rel;

            Imotor = new DRM_Imotor(config);
            // I12 is given the parser's I12, U12 and U21slow data, so it reads what DataRaw fills.
            I12 = new DRM_I12(config, DataRaw.Data.I12, DataRaw.Data.U12, DataRaw.Data.U21slow);
            DataToProcess.Clear();
            Imotor.Clear();

            // OneScan asks for the buffer record time plus one second in segments; the other
            // trigger types use a fixed 360000; any other type throws before a device command is
            // sent.
            var Segments = config.TriggerType switch
            {
                DRM_Trigger.OneScan => (int)new DRM_Time(Config.FastBufferRecordtime.sec + 1).Segments,
                DRM_Trigger.Imot_Irms => 360000,
                DRM_Trigger.I12_falling => 360000,
                DRM_Trigger.I12_discontinuity => 360000,
                _ => throw new ArgumentOutOfRangeException()
            };

            // Queued asynchronously; it is not awaited before acquisition starts.
            _dc.AsyncCommand.NewCmd(new DRM_ItRange(Config.Imotor_Range_A, Config.Probe).Cmd);

            // Protocol version 2 or lower selects V2 segmenting, anything higher V3; both are held
            // in the V2-typed field.
            this.StreamSegments = config.FAB_ProtcolVersion <= 2
                ? new DRM_StreamV2Segmenting(Segments)
                : new DRM_StreamV3Segmenting(Segments);

            Stats.RunningTime.Restart();

            TriggerInfo = new DRM_TriggerEvent { TriggerType = Config.TriggerType };
            Stats.Clear();
            Stats.TriggerType = Config.TriggerType;
            // Expected total bytes for this run, later corrected when a stop answer or the file
            // header changes the segment count.
            Stats.Bytes2Transfer = StreamSegments.TotalNumOfBytes;

            // Zero resets the static offset in DRM_Config, shared by all configs, and the parser's
            // raw offset.
            SetImotor_Offset(0);
            EmptyBuffer();
            this.StopAccquistion = false;
            // Re-signalled so the reader's final wait does not block after an earlier
            // StopRecording left it reset.
            waitAnswer.Set();

            // Columns for the slow CSV log come from the config or fall back to the buffer's
            // default field set; NewPeriodCalc writes with them.
            SlowDataRows = Imotor.SlowBuffer.CSVFields_RawExport(Config.LogFileSlowDataRows ?? Imotor.SlowBuffer.CSVFields);
            if (Config.LogFileSlowRawData_csv != null) Imotor.SlowBuffer.WriteCSVLine(Config.LogFileSlowRawData_csv, -1, SlowDataRows);
            NewPeriodicEvent?.Invoke(this, new DRM_PeriodicDataEvent(DRM_PeriodicType.First, Imotor.SlowBuffer, 0));

            if (Config.LoadFABFile)
            {
                this.State = AccquitionState.FillBuffer;
                go.Set();
                // Playback reads the file without waiting on port fill level.
                this.SleepWhenBufferEmpty = false;
            }
            else
            {
                this.SleepWhenBufferEmpty = false;
                var len = FastPort.BytesToRead;
                // The run is released only when the device answer parses as success; otherwise
                // State stays unchanged and the thread keeps waiting on go.
                _dc.SyncCommand.NewSyncCmd(new DRM_StartAccquistion(config.DRM_Mode.DrmCh, Segments).Cmd, answer =>
                {
                    var (result, _) = DRM_StartAccquistion.Parse(answer.Answer);
                    if (result)
                    {
                        this.State = AccquitionState.FillBuffer;
                        go.Set();
                    }
                });
            }
            TriggerSequence?.Init(Config);
        }

        /// <summary>
        /// Shared by all instances and handed by reference into every event argument built here.
        /// </summary>
        public static DRM_Stats Stats = new DRM_Stats();

        /// <summary>
        /// Resets waitAnswer, sends STOP with the given segment count and waits up to 100 ms for
        /// the answer before setting StopAccquistion. When the device reports a nonzero segment
        /// count the callback shortens the segment iterator to match and recomputes Bytes2Transfer,
        /// so the read loop ends where the device stops sending; an answer arriving after the wait
        /// still applies the change.
        /// </summary>
        public void StopRecording(int segments)
        {
            Stats.WriteDebug("StopRecording()");
            waitAnswer.Reset();
            _dc.SyncCommand.NewSyncCmd(new DRM_StartAccquistion("STOP", segments).Cmd, answer =>
            {
                var (result, rSegs) = DRM_StartAccquistion.Parse(answer.Answer);
                if (result && rSegs != 0)
                {
                    StreamSegments.CorrectNumOfSegments(rSegs, false);
                    var old = Stats.Bytes2Transfer;
                    Stats.Bytes2Transfer = StreamSegments.TotalNumOfBytes;
                    Stats.WriteDebug($"callback Diffseg {rSegs} DiffBytes={Stats.Bytes2Transfer - old}");
                    waitAnswer.Set();
                }
            });
            waitAnswer.WaitOne(100);
            StopAccquistion = true;
        }

        /// <summary>
        /// Clears RecordFinished, TriggerEvent and NewBlockEvent so no further result or block
        /// callbacks reach subscribers, then sets the flag and signals go so a thread blocked
        /// between runs wakes and returns; it does not wait for the thread to end.
        /// </summary>
        public void StopThread()
        {
            RecordFinished = null;
            TriggerEvent = null;
            NewBlockEvent = null;
            stopThread = true;
            go.Set();
        }

        /// <summary>
        /// Discards everything the fast port holds; if bytes are pending the device is told to stop
        /// first. Draining repeats with 10 ms pauses until a pass reads nothing, e.g. 4000, then
        /// 120, then 0 characters ends after two pauses.
        /// </summary>
        public void EmptyBuffer()
        {
            // Counts characters of the decoded strings from ReadExisting until BytesToRead reports
            // zero.
            int Empty()
            {
                var cnt = 0;
                while (FastPort.BytesToRead > 0)
                    cnt += FastPort.ReadExisting().Length;
                return cnt;
            }

            if (FastPort == null) return;

            if (FastPort.BytesToRead > 0) StopRecording(0);

            int ges = 0;
            while (true)
            {
                var b = Empty();
                ges += b;
                if (b == 0) break;
                Thread.Sleep(10);
            }
        }

        public bool IsRunning => threadFastRead.IsAlive;

        /// <summary>
        /// Reader thread body: opens the port once, then for each go signal runs one acquisition
        /// over all stream segments and finishes with the final events and a stop command.
        /// </summary>
        private void ThreadFastRead()
        {
            if (FastPort != null)
            {
                FastPort.Open();
                FastPort.ReadTimeout = 400;
                FastPort.DiscardInBuffer();
            }
            this.ThreadRunning.Set();
            // The outer finally sends a stop, closes the port and resets ThreadRunning however the
            // loop exits, including a return on stopThread from inside a run, after the inner
            // finally has closed the log stream.
            try
            {
                while (!stopThread)
                {
                    // WaitOne without a timeout blocks until go is set and then returns true.
                    if (go.WaitOne())
                    {
                        // Reached when StopThread's Set woke the thread rather than a new run.
                        if (stopThread) return;
                        var sw_thread = Stopwatch.StartNew();
                        // The log stream is captured per run so the finally closes exactly the
                        // stream this run wrote to.
                        var stream = Config.LogFileStream_bin;
                        try
                        {
                            // A TimeoutException, which SerialPort.Read throws after 400 ms
                            // without data, is counted and logged only when no stop was requested
                            // or bytes are still pending; any other exception is logged and
                            // forwarded as DCMessage.Exception; either way the run ends.
                            try
                            {
                                // Paces file playback at LoadFAB_Time4Block_ms per block.
                                var syncToRealTime = new DRM_SyncToRealTime(Config.LoadFAB_Time4Block_ms);
                                Func<byte[], int, int, int> reader;
                                // Both sources share the Read(buffer, offset, count) shape, so the
                                // loop below is the same for file and port.
                                if (Config.LoadFABFile) reader = Config.FABFileStream.Read;
                                else reader = FastPort.Read;
                                DataRaw.Clear();
                                // Each item is the byte count of the next segment;
                                // CorrectNumOfSegments from the stop callback or the file header
                                // can shorten the sequence while it runs.
                                foreach (var count in StreamSegments)
                                {
                                    Stats.ExecTimeWait.Start();
                                    if (SleepWhenBufferEmpty)
                                    {
                                        StreamSegments.SleepUnitBufferFull(FastPort);
                                        if (StopAccquistion && FastPort.BytesToRead == 0)
                                        {
                                            DataRaw.EndOfTransmission = true;
                                            break;
                                        }
                                    }
                                    // Checked after the possible wait so StopThread ends a run
                                    // without reading another segment.
                                    if (stopThread) return;
                                    Stats.ExecTimeWait.Stop();

                                    Stats.ExecTimeReadStream.Start();
                                    if (Config.LoadFABFile)
                                    {
                                        // File playback ends on a stop request right away, without
                                        // draining.
                                        syncToRealTime.SyncWait();
                                        if (StopAccquistion) break;
                                    }
                                    // May return fewer bytes than asked on a timeout or end of
                                    // file. The error is logged, and BytesReceived adds only the
                                    // bytes actually read.
                                    var bStream = FastReadBytes(count, reader);
                                    // A short read is logged but still parsed and counted.
                                    if (bStream.Length != count) DeviceControlDev.LogMessage($"DRM Fastport error: read {bStream.Length:N0} should be {count:N0}");
                                    Stats.BytesReceived += bStream.Length;
                                    // Rechecked after every segment against the running total of
                                    // received bytes.
                                    Stats.StrangeReadByteCount = StreamSegments.isByteCountStrange(Stats.BytesReceived);
                                    if (Stats.StrangeReadByteCount) DeviceControlDev.LogMessage($"DRM Fastport: StrangeReadByteCount read {bStream.Length:N0} should be {count:N0}, Stats.BytesReceived={Stats.BytesReceived}");
                                    Stats.ExecTimeReadStream.Stop();

                                    Stats.ExecTimeWriteLogFile.Start();
                                    // Raw bytes are logged before parsing, so the log holds the
                                    // stream exactly as received.
                                    Config.LogFileWriter?.Invoke(bStream, stream);
                                    Stats.ExecTimeWriteLogFile.Stop();

                                    Stats.ExecTimeParseDataStream.Start();
                                    // Returns the tick range newly made valid by this block;
                                    // NewBlock processes it.
                                    var range = DataRaw.Parse_from_Stream_V2(bStream);
                                    DataRaw.Data.UpdateValidRange(range);
                                    Stats.ExecTimeParseDataStream.Stop();

                                    // The first playback block, starting at tick 0, reconfigures
                                    // the run from the file: the range becomes the recorded Imo
                                    // end value, the trigger level is recomputed (20 A with 0.05
                                    // relative gives 1 A), the I12 level is set to 0.1 and the
                                    // segment count follows the sample count in the stream.
                                    if (Config.LoadFABFile && range.From == 0)
                                    {
                                        Config.Imotor_Range_A = DataRaw.Data.Imo.EndValue;
                                        Config.Imotor_Triglevel_A = Config.Imotor_Range_A * Config.Imotor_Triglevel_rel;
                                        Config.I12_Triglevel_abs = 0.1;

                                        StreamSegments.CorrectNumOfSegments(DataRaw.Data.NumOfSamples_RX, true);
                                        Stats.Bytes2Transfer = StreamSegments.TotalNumOfBytes;
                                    }

                                    // Processing and all event handlers run on this reader thread,
                                    // so slow subscribers delay the next read.
                                    NewBlock(range, DataRaw.EndOfTransmission, DataRaw);
                                    Stats.Time.Tick = DataRaw.Data.Imo.Idx;

                                    if (StreamSegments.SegmentsToDo == 0)
                                        DataRaw.Parse_from_Stream_V2();

                                    if (DataRaw.EndOfTransmission)
                                        break;
                                }
                            }
                            catch (TimeoutException)
                            { if (!StopAccquistion || FastPort.BytesToRead != 0) { Stats.CntTimeOutExceptions++; DeviceControlDev.LogMessage("DRM: TimeoutException"); } }
                            catch (Exception e) { DeviceControlDev.LogMessage($"DRM: Exception{e}"); DeviceControlDev.GetInstance().SendInfo(DCMessage.Exception, e.Message); }
                        }
                        finally
                        {
                            // Stopwatches are stopped even when a read or a handler throws.
                            Stats.StopAllStopWatch();
                            if (stream != null) { stream.Flush(); stream.Close(); }
                            DeviceControlDev.LogMessage("DRM: Stopped");
                        }
                    }

                    if (!DataRaw.EndOfTransmission) Stats.BytesReceived++;
                    // Gives a pending stop answer up to 200 ms to adjust the statistics before the
                    // final report.
                    waitAnswer.WaitOne(200);
                    Stats.WriteDebug("finished");
                    State = AccquitionState.Finished;
                    Config.LogFileSlowRawData_csv?.Close();
                    Config.LogFileSlowRawData_csv?.Dispose();
                    // The Last periodic event and the final RecordFinished follow after every run,
                    // whether it ended normally, by stop or by exception.
                    NewPeriodicEvent?.Invoke(this, new DRM_PeriodicDataEvent(DRM_PeriodicType.Last, Imotor.SlowBuffer, 0));
                    // The final RecordFinished carries Result = null; per-transition results come
                    // from TriggerManager.
                    SendNewResult(true);
                    StopRecording(0);

                    DeviceControlDev.LogMessage($"DRM: {Stats}");
                    DeviceControlDev.LogMessage($"DRM: {Stats.TimingsToString()}");
                    DeviceControlDev.LogMessage($"DRM: {Stats.ErrorToString()}");
                }
            }
            catch (ThreadAbortException) { return; }
            finally { StopRecording(0); FastPort?.Close(); this.ThreadRunning.Reset(); }
        }

        /// <summary>
        /// Reading stream bytes from serial port. 
        /// </summary>
        /// <param name="count">bytes to read</param>
        /// <param name="readFunc">read function to accsess either realtime or from a file</param>
        /// <returns>read bytes</returns>
        private byte[] FastReadBytes(int count, Func<byte[], int, int, int> readFunc)
        {
            //To optimize reading process, the function handles data blocking it's meant for use with 
            //System.IO.Ports.SerialPort access
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count), "Count must greater than 0");
            if (count == 0) return Array.Empty<byte>();

            // Fills the buffer with repeated reads, passing the remaining count each time; e.g.
            // asking 1000, a first read of 600 leaves offset 600 and count 400, and a second read
            // of 400 ends the loop.
            var buffer = new byte[count];

            var offset = 0;
            do
            {
                // SerialPort.Read throws on timeout rather than returning 0, so a zero return ends
                // the loop at the end of a file stream.
                var bytesRead = readFunc(buffer, offset, count);


                //no bytes read break
                if (bytesRead == 0) break;

                //adjust offset by bytes read
                offset += bytesRead;
                //adjust count by bytes read
                count -= bytesRead;

                //if count is not 0 the tick wait for data
            } while (count > 0);

            //Shorten buffer when it does not match the bytes read.
            if (offset != buffer.Length)
            {
                // Trims to the bytes actually read, e.g. a file ending after 700 of 1000 requested
                // bytes returns a 700-byte array.
                var tmp = new byte[offset];
                Buffer.BlockCopy(buffer, 0, tmp, 0, offset);
                buffer = tmp;
            }

            return buffer;
        }

        private void Test()
        {
            foreach (var component in new DRM_StreamV2Segmenting(100))
            {
            }
        }

        /// <summary>
        /// Change offset of motor current signal.
        /// Min1, Max1 and last
        /// </summary>
        /// <param name="imoOffset">new offset is added</param>
        public void SetImotor_Offset(double imoOffset)
        {
            // NaN means measure: the latest averaged Imo value from the slow buffer is taken as
            // the new offset. The offset in amps is stored in the static DRM_Config, and the
            // parser gets it as a raw short, amps divided by ScalingFactor and truncated toward
            // zero, e.g. 0.25 A at 0.001 A per count gives 250.
            if (double.IsNaN(imoOffset))
            {
                // Before the first NewBlock there is no live value to measure, so the call returns
                // without logging or setting the flag.
                if (live_last == null) return;
                imoOffset = live_last.Imotor.SlowBuffer.Imo_avg.GetValue(live_last.IdxLastResult);
                DRM_Config.Imotor_offset_A += imoOffset;
                DataRaw.Data.Imo.Offset = (short)(DRM_Config.Imotor_offset_A / DataRaw.Data.Imo.ScalingFactor);
            }
            // The NaN branch has already applied the measured value, so these branches only
            // handle a given offset.
            else if (imoOffset == 0)
            {
                DRM_Config.Imotor_offset_A = 0;
                DataRaw.Data.Imo.Offset = 0;
            }
            else
            {
                // Offsets accumulate: two calls with 0.1 A leave 0.2 A.
                DRM_Config.Imotor_offset_A += imoOffset;
                DataRaw.Data.Imo.Offset = (short)(DRM_Config.Imotor_offset_A / DataRaw.Data.Imo.ScalingFactor);
            }
            DeviceControlDev.LogMessage($"SetImotor_Offset() DRM_Config.Imotor_offset_A={DRM_Config.Imotor_offset_A:F3}A  imoOffset={imoOffset:F3}A");
            // Makes NewPeriodCalc write the raw offset to the parser again at the next slow
            // period.
            SigOffsetAdjust = true;
        }

        /// <summary>
        /// Event called when a trigger is detected.
        /// </summary>
        public event EventHandler<DRM_TriggerEvent> TriggerEvent;

        /// <summary>
        /// Event called for every processed block of data
        /// </summary>
        public event EventHandler<DRM_LiveValues> NewBlockEvent;

        /// <summary>
        /// Event called every slow block like 100ms
        /// </summary>
        public event EventHandler<DRM_PeriodicDataEvent> NewPeriodicEvent;

        /// <summary>
        /// Set by SetImotor_Offset and cleared by NewPeriodCalc once the offset has been applied.
        /// </summary>
        private bool SigOffsetAdjust;
        private DRM_SlowBufferCSV[] SlowDataRows;

        /// <summary>
        /// Event called when a recording result is available
        /// </summary>
        public event EventHandler<DRM_RecordFinished> RecordFinished;

        /// <summary>
        /// Event called while reading for every chunk of data read
        /// </summary>
        public event EventHandler<(DRM_TickRange range, DRM_ParseStream data)> RawDataEvent;

        /// <summary>
        /// Latest live-value snapshot from NewBlock; SetImotor_Offset reads it to measure the
        /// offset, and it is written on the reader thread.
        /// </summary>
        private DRM_LiveValues live_last;

        /// <summary>
        /// Extends the pending window to the new block's end, lets Imotor.CalcValues process it,
        /// then moves the window start past the returned range so leftovers join the next block.
        /// E.g. pending 0..999 with 0..899 processed leaves 900 as start, and the next block up to
        /// 1999 gives 900..1999. CalcValues receives NewPeriodCalc and TriggerManager as delegates.
        /// </summary>
        public void NewBlock(DRM_TickRange range, bool last, DRM_ParseStream data)
        {
            Stats.ExecTimeProcessImotData.Start();
            // Max keeps the window end from moving back if a block reports an earlier end.
            DataToProcess.To = DRM_Tick.Max(DataToProcess.To, range.To);
            var rng = Imotor.CalcValues(DataRaw.Data, DataToProcess, Config.LineFrequencyMotor, NewPeriodCalc, TriggerManager);
            // Max keeps the start from moving back when CalcValues returns an earlier range.
            DataToProcess.From = DRM_Tick.Max(DataToProcess.From, rng.To + 1);
            Stats.ExecTimeProcessImotData.Stop();

            Stats.ExecTimeProcessI12Data.Start();
            // The I12 trigger search covers exactly the range the motor processing consumed, and
            // only in DRM mode.
            if (Config.DRM_Mode.isDRM)
                I12?.FindTrigger(rng, TriggerManager);
            Stats.ExecTimeProcessI12Data.Stop();


            Stats.ExecTimeNewDataEvent.Start();
            var tmpLast = new DRM_LiveValues
            {
                Config = Config,
                Imotor = Imotor,
                IdxLastResult = Imotor.SlowBuffer.IdxLastResult,
                Stats = Stats,
                Finished = DataRaw.EndOfTransmission,
                AccqState = State
            };
            NewBlockEvent?.Invoke(this, tmpLast);
            // Processing uses DataRaw; the data argument is only passed on to RawDataEvent.
            RawDataEvent?.Invoke(this, (range, data));
            live_last = tmpLast;

            Stats.StrangeDataBufferSize = DataRaw.Data.Imo.isIdxMisaligned;
            Stats.ProtocollViolations = DataRaw.CntErr;
            Stats.ExecTimeNewDataEvent.Stop();
        }

        /// <summary>
        /// Called once per completed slow period. Leaves FillBuffer for WaitTrigger once the period
        /// starts past the slow pre-trigger time, e.g. with a 2 s pre-trigger a period starting at
        /// 2.1 s switches; then logs the CSV row, raises the Data event and applies a pending
        /// offset, so offset changes take effect at period boundaries.
        /// </summary>
        public void NewPeriodCalc(int idxlastResult)
        {
            var range = Imotor.SlowBuffer.TickRange.GetTickRange(idxlastResult);
            if (State == AccquitionState.FillBuffer && range.From.sec > Config.SlowBuf_PreTriggerTime.sec)
                State = AccquitionState.WaitTrigger;

            if (Config.LogFileSlowRawData_csv != null)
                Imotor.SlowBuffer.WriteCSVLine(Config.LogFileSlowRawData_csv, idxlastResult, SlowDataRows);
            NewPeriodicEvent?.Invoke(this, new DRM_PeriodicDataEvent(DRM_PeriodicType.Data, Imotor.SlowBuffer, idxlastResult));

            if (SigOffsetAdjust)
            {
                DataRaw.Data.Imo.Offset = (short)(DRM_Config.Imotor_offset_A / DataRaw.Data.Imo.ScalingFactor);
                SigOffsetAdjust = false;
            }
        }

        /// <summary>
        /// Decides, from trigger type, source, action and State, what the caller does next:
        /// Nothing, StartPost to begin post-trigger time, Restart for another transition or Stop.
        /// An Imotor LH marks the rising edge, an HL starts post-trigger time and AfterPost builds
        /// a result with SendNewResult. OneScan accepts detections in any State; Imot_Irms and
        /// I12_falling accept edges only in FillBuffer or WaitTrigger and AfterPost only in
        /// WaitTrigger; I12_discontinuity only records HL edges.
        /// </summary>
        public TriggerPostAction TriggerManager(TriggerFoundData td)
        {
            TriggerSequence?.CheckTriggerPattern(td, false);

            // Action and source are recorded for every call, including those the switch then
            // ignores.
            TriggerInfo.TriggerAction = td.Action;
            TriggerInfo.TriggerSource = td.Source;

            switch (Config.TriggerType)
            {
                case DRM_Trigger.OneScan:
                    switch (td.Source)
                    {
                        case TriggerSource.Imotor:
                            switch (td.Action)
                            {
                                case TriggerAction.LH:
                                    TriggerInfo.TickAtTrigLevel_LH = td.Tick;
                                    TriggerEvent?.Invoke(this, TriggerInfo);
                                    State = AccquitionState.WaitTrigger;
                                    return TriggerPostAction.Nothing;
                                case TriggerAction.HL:
                                    TriggerInfo.TickAtTrigLevel_HL = td.Tick;
                                    TriggerEvent?.Invoke(this, TriggerInfo);
                                    return TriggerPostAction.StartPost;
                                case TriggerAction.AfterPost:
                                    TriggerInfo.TrigMotorResult = td.Data as DRM_TrigImotorResult;
                                    TriggerEvent?.Invoke(this, TriggerInfo);
                                    // NextTap runs before the MoreTransitions2Measure check, so
                                    // the check sees the advanced mode.
                                    Config.DRM_Mode.NextTap();
                                    SendNewResult();
                                    if (Config.DRM_Mode.MoreTransitions2Measure)
                                    {
                                        State = AccquitionState.WaitTrigger;
                                        // NextTransistion runs only after SendNewResult has built
                                        // and raised its result.
                                        Config.NextTransistion();
                                        TriggerSequence?.CheckTriggerPattern(td, true);
                                        // Re-arms the I12 search for the next transition's falling
                                        // edge.
                                        I12.TrigState = TrigStates.Wait4trig_HL;
                                        return TriggerPostAction.Restart;
                                    }
                                    else
                                    {
                                        // StopRecording can block up to 100 ms waiting for the
                                        // device answer on the calling thread.
                                        StopRecording(0);
                                        State = AccquitionState.Finished;
                                        return TriggerPostAction.Stop;
                                    }
                            }
                            break;
                        // In OneScan an I12 AfterPost stops the run without building a result.
                        case TriggerSource.I12:
                            switch (td.Action)
                            {
                                case TriggerAction.HL:
                                    TriggerInfo.TickAtTrigLevel_HL = td.Tick;
                                    TriggerEvent?.Invoke(this, TriggerInfo);
                                    return TriggerPostAction.StartPost;
                                case TriggerAction.AfterPost:
                                    TriggerInfo.TickAtTrigLevel_HL = td.Tick;
                                    TriggerEvent?.Invoke(this, TriggerInfo);
                                    return TriggerPostAction.Stop;
                            }
                            break;
                    }
                    break;

                case DRM_Trigger.Imot_Irms:
                    switch (td.Source)
                    {
                        case TriggerSource.Imotor:
                            switch (td.Action)
                            {
                                case TriggerAction.LH when State is AccquitionState.FillBuffer or AccquitionState.WaitTrigger:
                                    TriggerInfo.TickAtTrigLevel_LH = td.Tick;
                                    TriggerEvent?.Invoke(this, TriggerInfo);
                                    State = AccquitionState.WaitTrigger;
                                    return TriggerPostAction.Nothing;
                                case TriggerAction.HL when State is AccquitionState.FillBuffer or AccquitionState.WaitTrigger:
                                    TriggerInfo.TickAtTrigLevel_HL = td.Tick;
                                    TriggerEvent?.Invoke(this, TriggerInfo);
                                    return TriggerPostAction.StartPost;
                                // An AfterPost outside WaitTrigger falls through to Nothing.
                                case TriggerAction.AfterPost:
                                    if (State == AccquitionState.WaitTrigger)
                                    {
                                        TriggerInfo.TrigMotorResult = td.Data as DRM_TrigImotorResult;
                                        TriggerEvent?.Invoke(this, TriggerInfo);
                                        Config.DRM_Mode.NextTap();
                                        SendNewResult();
                                        if (Config.DRM_Mode.MoreTransitions2Measure)
                                        {
                                            State = AccquitionState.WaitTrigger;
                                            Config.NextTransistion();
                                            TriggerSequence?.CheckTriggerPattern(td, true);
                                            I12.TrigState = TrigStates.Wait4trig_HL;
                                            return TriggerPostAction.Restart;
                                        }
                                        else
                                        {
                                            StopRecording(0);
                                            State = AccquitionState.Finished;
                                            return TriggerPostAction.Stop;
                                        }
                                    }
                                    break;
                            }
                            break;

                        case TriggerSource.I12:
                            switch (td.Action)
                            {
                                case TriggerAction.HL when State is AccquitionState.FillBuffer or AccquitionState.WaitTrigger:
                                    TriggerInfo.TickAtTrigLevel_HL = td.Tick;
                                    TriggerEvent?.Invoke(this, TriggerInfo);
                                    return TriggerPostAction.StartPost;
                                case TriggerAction.AfterPost:
                                    if (State == AccquitionState.WaitTrigger)
                                    {
                                        TriggerInfo.TickAtTrigLevel_HL = td.Tick;
                                        TriggerEvent?.Invoke(this, TriggerInfo);
                                        return TriggerPostAction.Stop;
                                    }
                                    break;
                            }
                            break;
                    }
                    break;

                case DRM_Trigger.I12_falling:
                    // Only I12 detections matter here; motor detections are ignored.
                    if (td.Source != TriggerSource.I12) return TriggerPostAction.Nothing;
                    switch (td.Action)
                    {
                        case TriggerAction.HL when State is AccquitionState.FillBuffer or AccquitionState.WaitTrigger:
                            TriggerInfo.TickAtTrigLevel_HL = td.Tick;
                            TriggerEvent?.Invoke(this, TriggerInfo);
                            return TriggerPostAction.StartPost;

                        // TrigMotorResult is not updated here, so the result carries whatever
                        // TriggerInfo already holds.
                        case TriggerAction.AfterPost when State == AccquitionState.WaitTrigger:
                            TriggerEvent?.Invoke(this, TriggerInfo);
                            Config.DRM_Mode.NextTap();
                            SendNewResult();
                            if (Config.DRM_Mode.MoreTransitions2Measure)
                            {
                                State = AccquitionState.WaitTrigger;
                                Config.NextTransistion();
                                TriggerSequence?.CheckTriggerPattern(td, true);
                                return TriggerPostAction.Restart;
                            }
                            else
                            {
                                StopRecording(0);
                                State = AccquitionState.Record;
                                return TriggerPostAction.Stop;
                            }
                    }
                    break;

                case DRM_Trigger.I12_discontinuity:
                    if (td.Source != TriggerSource.I12) return TriggerPostAction.Nothing;
                    // Only raises the event; the returned action is Nothing.
                    if (td.Action == TriggerAction.HL)
                    {
                        TriggerInfo.TickAtTrigLevel_HL = td.Tick;
                        TriggerEvent?.Invoke(this, TriggerInfo);
                        //stop outside event
                    }
                    break;

            }

            return TriggerPostAction.Nothing;
        }

        /// <summary>
        /// Arms the processors for the configured trigger type: both for Imot_Irms, only I12 for
        /// I12_falling, none for OneScan and I12_discontinuity; other types throw. Needs Restart
        /// first because it uses Config, I12 and Imotor.
        /// </summary>
        public void StartMeasurement()
        {
            switch (Config.TriggerType)
            {

                //Both
                case DRM_Trigger.Imot_Irms:
                    I12.StartMeasure();
                    Imotor.StartMeasure();
                    break;

                // Start with Current falling
                case DRM_Trigger.I12_falling:
                    I12.StartMeasure();
                    break;

                //one scan
                case DRM_Trigger.OneScan:
                    break;
                case DRM_Trigger.I12_discontinuity:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Final report raised by the reader thread at the end of a run, with Result left null.
        /// </summary>
        public void SendNewResult(bool last)
            => RecordFinished?.Invoke(this, new DRM_RecordFinished
            {
                LastResult = true,
                Config = Config,
                Stats = Stats,
                data = DataRaw,
                I12 = I12,
                Imotor = Imotor,
                Result = null,
                TriggerInfo = TriggerInfo
            });

        /// <summary>
        /// Builds one transition's result. The motor valid range runs from the LH tick minus the
        /// slow pre-trigger ticks to the current data end, e.g. LH at 50000 with a 20000-tick
        /// pre-trigger gives 30000 to the end. DRM parts are built only when I12 reached its
        /// post-time or triggered state; in DRM mode the trigger and level are corrected first.
        /// </summary>
        private void SendNewResult()
        {
            Imotor.ValidRange = new DRM_TickRange(TriggerInfo.TickAtTrigLevel_LH - Config.SlowBuf_PreTriggerTime.Tick, DataRaw.Data.Imo.ValidRange.To);
            bool Correction;
            if (I12.TrigState is TrigStates.WaitPostTime or TrigStates.triggered)
                Correction = true;
            else
                Correction = false;

            Stats.ExecTimeProcessCorrection.Start();
            if (Correction && Config.DRM_Mode.isDRM)
            {
                DeviceControlDev.LogMessage($"SendNewResult(1) {I12.Trigger}");
                I12.CorrectTrigger();
                DeviceControlDev.LogMessage($"SendNewResult(2) {I12.Trigger}");
                I12.CorrectUI12_level100(AvgLen: 200, GapLen: 100);
                DeviceControlDev.LogMessage($"SendNewResult(3) {I12.Trigger}");
            }

            // The I12 window runs from the corner tick minus fast pre-trigger ticks to the LH tick
            // plus fast post-trigger ticks, or is empty without a trigger.
            if (I12.Trigger != null)
                I12.ValidRange = new DRM_TickRange(I12.Trigger.TickAtCorner - Config.FastBuf_PreTriggerTime.Tick, I12.Trigger.TickAtTriggerLH + Config.FastBuf_PostTriggerTime.Tick);
            else
                I12.ValidRange = DRM_TickRange.Empty;
            Stats.ExecTimeProcessCorrection.Stop();

            // Used here only for its Pegel100 level in the slow I12 trace.
            var I12_Avg = DRM_Results_Trace.DRM_Results_Trace_I12DRM(Config, I12);
            var res = new DRM_RecordFinished
            {
                Stats = Stats,
                data = DataRaw,
                Imotor = Imotor,
                TriggerInfo = TriggerInfo,
                I12 = I12,
                Result = new DRM_Result
                {
                    Motor = new DRM_Result_Motor(Config, TriggerInfo.TrigMotorResult),
                    TraceMotor = DRM_Results_Trace.DRM_Results_Trace_Imotor(Config, Imotor, TriggerInfo.TrigMotorResult),
                    TraceI12slow = DRM_Results_Trace.DRM_Results_Trace_I12AVG(Config, Imotor, TriggerInfo.TrigMotorResult, I12_Avg.Pegel100, I12.Trigger),
                    DRM = Correction ? new DRM_Results_DRM(Config, I12.Trigger, TriggerInfo.TrigMotorResult) : null,
                    TraceDRM_I = Correction ? DRM_Results_Trace.DRM_Results_Trace_I12DRM(Config, I12) : null,
                    TraceDRM_Uf = Correction ? DRM_Results_Trace.DRM_Results_Trace_Uf12DRM(Config, I12) : null,
                    Transition = Config.TapChangerTransition
                },
                Config = Config
            };
            if (Correction)
            {
                // Two passes: the first R trace over the whole range (int.MaxValue bounds) lets
                // the analysis find Rng_T12, then the trace is rebuilt over just that tick range
                // and re-analysed.
                res.Result.TraceDRM_R = DRM_Results_Trace.DRM_Results_Trace_RDRM(Config, I12, int.MaxValue, int.MaxValue);
                res.Result.DRM.DRM_R = new DRM_Results_DRM_R(res.Result.TraceDRM_R);
                var trng = res.Result.DRM.DRM_R.Rng_T12;
                res.Result.TraceDRM_R = DRM_Results_Trace.DRM_Results_Trace_RDRM(Config, I12, trng.From.Tick, trng.To.Tick);
                res.Result.DRM.DRM_R.ReAnalylzeData(res.Result.TraceDRM_R);
            }
            RecordFinished?.Invoke(this, res);
        }

        /// <summary>
        /// Static and random per process, "find-" followed by 0 to 998; every probe looks for this
        /// same text in the port's echo.
        /// </summary>
        private static readonly string hostii_mk = $"find-{new Random().NextInt64(999)}";
        /// <summary>
        /// Enumerates per-segment byte counts for the reader loop; it may hold a
        /// DRM_StreamV3Segmenting instance.
        /// </summary>
        public DRM_StreamV2Segmenting StreamSegments;
        public DRM_ParseStream DataRaw;
    }

    /// <summary>
    /// Argument of RecordFinished; Result is null for the end-of-run report, and its DRM parts are
    /// null when no I12 correction took place.
    /// </summary>
    public class DRM_RecordFinished : EventArgs
    {
        public DRM_Stats Stats;
        public DRM_ParseStream data;
        public DRM_Imotor Imotor;
        public DRM_TriggerEvent TriggerInfo;
        public DRM_I12 I12;
        public DRM_Result Result;
        public DRM_Config Config;
        /// <summary>
        /// Set true only by SendNewResult(bool); per-transition results leave it false.
        /// </summary>
        public bool LastResult;
    }
}
