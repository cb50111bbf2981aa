/*
 * Supporting types for device drivers: a categorized message dispatcher, a moving-average
 * statistics buffer, a bitmask-backed option set, a nested state machine, a polled start/finish
 * handshake and a queue of synchronous commands. SendMessage filters each message by category
 * against ReportLevel and puts it on a queue. The first accepted message creates that queue and a
 * background thread, which drains it and raises MessageHandler. In the state machine,
 * StateGroup.NewState calls Leaving on the current StateItem, which first leaves any nested
 * sub-state, and then calls Entering on the new one, which enters its sub-group's initial state.
 * ExecAsync lets one side call GO and poll while the other side claims the job with isGoAndRun and
 * reports through FINISH.
 */
using Peldetix.Device.Driver.Lib;
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;

namespace Peldetix.Device.Driver.Lib.DeviceControl
{
    #region Message System
    /// <summary>
    /// Holds shared DeviceMessage templates and delivers Data records to subscribers
    /// asynchronously, in the order they were added, through one queue and one worker thread.
    /// </summary>
    public class DCMessage
    {
        #region Messages

        public delegate void delMessageHandler(Data message);
        /// <summary>
        /// Raised on the background "MessageQueue" thread, not on the thread that called
        /// SendMessage.
        /// </summary>
        public event delMessageHandler MessageHandler;

        /// <summary>
        /// SendMessage passes a category only when its enum value is at most ReportLevel. All (11)
        /// is the highest distinct value, so the default passes everything. Setting Error (3)
        /// passes only Query, Data, Exception, Error and their aliases.
        /// </summary>
        public eMessageCat ReportLevel = eMessageCat.All;

        /// <summary>
        /// With empty text, Data.Message shows only the parameters passed to SendMessage.
        /// </summary>
        public static readonly DeviceMessage Info = new(eMessageCat.Info, "");

        public static readonly DeviceMessage InfoSys = new(eMessageCat.Debug, "");

        public static readonly DeviceMessage ErrSyntax = new(eMessageCat.Error, "Err Syntax");

        public static readonly DeviceMessage ErrRespNotOk = new(eMessageCat.Error, "NotOk");

        public static readonly DeviceMessage ErrCalib = new(eMessageCat.Error, "Calibration failed");

        public static readonly DeviceMessage WarnCalib = new(eMessageCat.Error, "Calib Warning");

        public static readonly DeviceMessage Debug = new(eMessageCat.Debug, "");

        public static readonly DeviceMessage Warning = new(eMessageCat.Warning, "");

        public static readonly DeviceMessage Error = new(eMessageCat.Error, "");

        public static readonly DeviceMessage ErrNoCom = new(eMessageCat.Error, "No Com");

        public static readonly DeviceMessage ErrReset = new(eMessageCat.Error, "Reset");

        public static readonly DeviceMessage ErrRange = new(eMessageCat.Error, "Out of Range");

        public static readonly DeviceMessage ErrLogic = new(eMessageCat.Error, "Error Logic");

        /// <summary>
        /// The "{0}" placeholder is filled from the message parameters by Data.Message through
        /// string.Format. The explicit title and text are GUI keys that replace the category
        /// default.
        /// </summary>
        public static readonly DeviceMessage ErrEmergencyPressed = new(eMessageCat.Error, "Emergency Pressed{0}", true, "@devicemessage.emergencyPressed", "@devicemessage.empty");

        public static readonly DeviceMessage ErrMainMode = new(eMessageCat.Error, "MainMode Change not possible");

        public static readonly DeviceMessage ErrTRUnknTrafo = new(eMessageCat.Error, "Transformer unkn", true, null);
        public static readonly DeviceMessage ErrTRUnknKZ = new(eMessageCat.Error, "Transformer VG unkn", true, null);

        public static readonly DeviceMessage Exception = new(eMessageCat.Exception, "", true, null);

        public static readonly DeviceMessage ExcEmergencyPressed = new(eMessageCat.Exception, "Emergency Pressed{0}", true, "@devicemessage.emergencyPressed", "@devicemessage.empty");

        public static readonly DeviceMessage ExcPSH_Overcurrent = new(eMessageCat.Exception, "PSH Overcurrent, Check Test Setup", true, "@devicemessage.checkTestSetup", "@devicemessage.empty");

        public static readonly DeviceMessage ExcPSL_Overcurrent = new(eMessageCat.Exception, "PSL Overcurrent, Check Test Setup", true, "@devicemessage.checkTestSetup", "@devicemessage.empty");

        public static readonly DeviceMessage ExcTROvercurrent = new(eMessageCat.Exception, "Overcurrent", true, "@devicemessage.trOvercurrent", "@devicemessage.empty");

        public static readonly DeviceMessage ExcError = new(eMessageCat.Exception, "Error", true, null);

        /// <summary>
        /// The two-argument constructor leaves ShowGUI false and sets GUIText to the same value as
        /// Text.
        /// </summary>
        public static readonly DeviceMessage ExcCommLost = new(eMessageCat.Exception, "Comm lost");

        public static readonly DeviceMessage ExcNoCalib = new(eMessageCat.Exception, "Calibration failed", true, null);

        public static readonly DeviceMessage ExcUncalibCalib = new(eMessageCat.Exception, "System not calibrated !", true, null);

        public static readonly DeviceMessage ExcFATAL = new(eMessageCat.Exception, "FATAL", true, null);

        public static readonly DeviceMessage InfoCalibData = new(eMessageCat.Info, "Calibdata");

        public static readonly DeviceMessage ExcCheckTrafoSetup = new DeviceMessage(eMessageCat.Exception,
                "Check Trafo Setup", true, "@devicemessage.checkTrafoSetup", "@devicemessage.empty");

        public static readonly DeviceMessage ExcCheckTrafoSetupHX = new DeviceMessage(eMessageCat.Exception,
                "Check Trafo Setup H<->X", true, "@devicemessage.checkTrafoSetupHX", "@devicemessage.empty");

        public static readonly DeviceMessage ExcCheckTrafoSetup2PS = new(eMessageCat.Exception,
                "Check Trafo Setup, use Charge", true, "@devicemessage.checkTrafoSetup2PS", "@devicemessage.empty");

        public static readonly DeviceMessage InfoRestartMeasurement = new(eMessageCat.Info,
                "Warning Restart Measurement", true, "@devicemessage.restartMeasurement", "@devicemessage.empty");

        /// <summary>
        /// Stays null until the first message that has a subscriber and passes the ReportLevel
        /// filter.
        /// </summary>
        private BlockingCollection<Data> MessageQueue;

        /// <summary>
        /// The static instances above are shared references with public fields, so assigning a
        /// field changes it for every later message that uses that instance.
        /// </summary>
        public class DeviceMessage
        {
            public string GUITitle;
            public string GUIText;

            public string Text;
            public eMessageCat Cat;

            public bool ShowGUI;

            /// <summary>
            /// Chains with a null title, so GUITitle comes from the category and GUIText equals
            /// txt.
            /// </summary>
            public DeviceMessage(eMessageCat cat, string txt)
            : this(cat, txt, false, null)
            {
            }

            public DeviceMessage(eMessageCat cat, string txt, bool showGUI)
            : this(cat, txt, showGUI, null)
            {
            }

            public DeviceMessage(eMessageCat cat, string txt, bool showGUI, string guiTitle, string guiTxt = null)
            {
                GUITitle = guiTitle;
                // Four categories map to GUI keys. Any other category, for example Debug, uses its
                // enum name as the title, giving "Debug".
                if (guiTitle == null)
                {
                    switch (cat)
                    {
                        case eMessageCat.Error:
                            GUITitle = "@devicemessage.error";
                            break;
                        case eMessageCat.Warning:
                            GUITitle = "@devicemessage.warning";
                            break;
                        case eMessageCat.Info:
                            GUITitle = "@devicemessage.info";
                            break;
                        case eMessageCat.Exception:
                            GUITitle = "@devicemessage.exception";
                            break;
                        default:
                            GUITitle = cat.ToString();
                            break;
                    }
                }

                // When no GUI text is supplied, the GUI shows the plain message text.
                GUIText = guiTxt ?? txt;

                Text = txt;
                Cat = cat;

                ShowGUI = showGUI;

            }
        }

        /// <summary>
        /// One queued message. As a struct it is copied into the queue, but Obj still refers to the
        /// caller's parameter array.
        /// </summary>
        public struct Data
        {
            /// <summary>
            /// The category passed to SendMessage, which may differ from DeviceMessage.Cat and is
            /// the one used for filtering.
            /// </summary>
            public eMessageCat Kat;

            public StateGroup Status;

            public DeviceMessage DeviceMessage;

            public object[] Obj;

            /// <summary>
            /// Joins the non-null parameters with commas: Obj {5, null, "A"} gives "5,A", and a
            /// null or empty Obj gives "". If a parameter's ToString throws, the result is "error
            /// obj".
            /// </summary>
            public string MessagePara
            {
                get
                {
                    try
                    {
                        if (Obj == null || Obj.Length == 0)
                        {
                            return "";
                        }
                        return string.Join(",", Obj.Where(o => o != null).Select(o => o.ToString()).ToArray());
                    }
                    catch
                    {
                        return "error obj";
                    }
                }
            }

            /// <summary>
            /// When the text holds "{0}" or "{1}", it is formatted with Obj: ErrEmergencyPressed
            /// with {" (Door)"} gives "Emergency Pressed (Door)". If formatting throws, for example
            /// because there are fewer parameters than placeholders, the raw text is returned.
            /// Otherwise text and parameters are joined by a space: ErrRange with {12} gives "Out
            /// of Range 12".
            /// </summary>
            public string Message
            {
                get
                {
                    try
                    {
                        if (DeviceMessage.Text.Contains("{0}") || DeviceMessage.Text.Contains("{1}"))
                        {
                            return string.Format(DeviceMessage.Text, Obj);
                        }
                    }
                    catch
                    {
                        return DeviceMessage.Text;
                    }
                    return string.IsNullOrEmpty(DeviceMessage.Text)
                        ? MessagePara
                        : string.Join(" ", new[] { DeviceMessage.Text, MessagePara });
                }
            }

            /// <summary>
            /// Uses the raw template text, not the formatted Message, in the form
            /// category|text|parameters.
            /// </summary>
            public override string ToString()
            {
                return $"{Kat}|{DeviceMessage.Text}|{MessagePara}";
            }
        }

        /// <summary>
        /// The order of the members matters, because SendMessage compares these values numerically
        /// against ReportLevel.
        /// </summary>
        public enum eMessageCat
        {
            Query,
            Data,
            Exception,
            Error,
            Warning,
            Info,
            Debug,
            Answer,
            Fatal,
            Fail,
            Success,
            All,

            // Names the device messages and the GUI use for the categories above.
            RequestMessage = Query,
            /// <summary>
            /// Aliases share the value of their base member, so filtering and ToCatName treat them
            /// exactly like it: ErrMsg prints "Err".
            /// </summary>
            Information = Query,
            LogMsg = Data,
            Question = Data,
            GoMessage = Data,
            USBDATA = Data,
            ExcMsg = Exception,
            ErrMsg = Error,
            WarnMsg = Warning,
            InfoMsg = Info
        }

        /// <summary>
        /// Casts without a range check. A value outside the enum reaches the default arm and prints
        /// as its number, for example 42 gives "42".
        /// </summary>
        public static string ToCatName(int e) => ToCatName((eMessageCat)e);

        /// <summary>
        /// Gives a short prefix for the listed categories. Any other category prints its enum name.
        /// </summary>
        public static string ToCatName(DCMessage.eMessageCat e)
        {
            return e switch
            {
                eMessageCat.Debug => "Deb:",
                eMessageCat.Error => "Err",
                eMessageCat.Warning => "Wrn:",
                eMessageCat.Exception => "Exc:",
                eMessageCat.Info => "Inf:",
                eMessageCat.Data => "Dat:",
                _ => e.ToString(),
            };
        }

        /// <summary>
        /// Take blocks while the queue is empty, so the thread idles between messages. The loop
        /// ends only after the collection is marked complete and drained.
        /// </summary>
        private void SendMessageThread()
        {
            while (!MessageQueue.IsCompleted)
            {
                var m = MessageQueue.Take();
                MessageHandler?.Invoke(m);
            }
        }

        /// <summary>
        /// Returns without queueing when nobody is subscribed, so messages sent before the first
        /// subscription are dropped, not buffered. A null params array becomes an empty one, so
        /// Data.Obj is never null here.
        /// </summary>
        public void SendMessage(DeviceMessage Err, eMessageCat cat, StateGroup state, params object[] p)
        {
            if (MessageHandler == null)
            {
                return;
            }

            if (cat <= ReportLevel)
            {
                var m = new Data()
                {
                    Status = state,
                    DeviceMessage = Err,
                    Kat = cat,
                    Obj = p ?? Array.Empty<object>()
                };

                // The first accepted message creates the queue and starts the one consumer thread.
                // IsBackground lets the process exit while that thread is waiting.
                if (MessageQueue == null)
                {
                    MessageQueue = new BlockingCollection<Data>();

                    new System.Threading.Thread(SendMessageThread) { IsBackground = true, Name = "MessageQueue" }.Start();

                }
                MessageQueue.Add(m);

            }
        }

        #endregion
    }
    #endregion
    #region MovAVG
    /// <summary>
    /// Ring buffer whose statistics cover only the most recent AvgDataSize values. Sums are cached
    /// and rebuilt after a change.
    /// </summary>
    public class DC_MovAvg_dbl
    {
        /// <summary>
        /// double ring buffer, save some stats about data
        /// </summary>
        public double[] Data;

        public DC_MovAvg_dbl(int SizeMax)
        {
            // Capacity is clamped to 8..64, so 100 gives 64 and 3 gives 8. The averaging window
            // starts at the full capacity.
            SizeMax = LimitNumber(SizeMax, 8, 64);
            Data = new double[SizeMax];
            AvgDataSize = SizeMax;
            Clear();
        }

        #region Object Methods
        /// <summary>
        /// Resets the count and the cached sums but keeps the current AvgDataSize.
        /// </summary>
        public void Clear()
        {

            NumOfValsInDataBuffer = 0;
            for (int i = 0; i < Data.Length; i++)
            {
                Data[i] = 0;
            }

            bSumValid = false;
            bSum2Valid = false;
        }

        /// <summary>
        /// Walks from newest to oldest. With capacity 8 and 10 values written, Index is 2, so slot
        /// 1 holds the newest value, then slot 0, then slot 7 and so on, covering
        /// NumOfValsInAvgBuffer values.
        /// </summary>
        private void ForEachData(Action<double> act)
        {
            for (int i = 1; i <= NumOfValsInAvgBuffer; i++)
            {
                var d = Data[(Index + Data.Length - i) % Data.Length];
                act(d);//action
            }

        }

        /// <summary>
        /// Writes at the current slot and then increments the count, which moves Index on. Once the
        /// buffer is full, each new value overwrites the oldest one.
        /// </summary>
        public void NewValue(double f)
        {
            Data[Index] = f;
            NumOfValsInDataBuffer++;
            bSumValid = false;
            bSum2Valid = false;

        }

        private int _numOfVals;

        /// <summary>
        /// Next slot to write, derived from the total count modulo capacity.
        /// </summary>
        private int Index => NumOfValsInDataBuffer % Data.Length;

        public int NumOfValsInDataBuffer { get => _numOfVals; private set => _numOfVals = value; }

        /// <summary>
        /// Values that take part in the statistics: 5 values written with a window of 16 gives 5.
        /// </summary>
        public int NumOfValsInAvgBuffer => Math.Min(NumOfValsInDataBuffer, AvgDataSize);

        private int _avgSize;

        public int AvgDataSize
        {
            get => _avgSize;
            // Clamped to 1..capacity: 0 becomes 1, and 100 with capacity 64 becomes 64.
            set => _avgSize = LimitNumber(value, 1, Data.Length);
        }

        private static int LimitNumber(int v, int min, int max)
        {
            if (v > max)
            {
                return max;
            }

            if (v < min)
            {
                return min;
            }

            return v;
        }

        public bool IsFull() => IsFull(0);

        /// <summary>
        /// Compares the total written since Clear, not the retained count. With a window of 10 and
        /// Add 2, it is true from the 12th value on.
        /// </summary>
        public bool IsFull(int Add)
        {
            return NumOfValsInDataBuffer >= (_avgSize + Add);
        }
        #endregion

        #region Internal Calculated Values
        /// <summary>
        /// Cleared by NewValue and Clear, so Sum_x is recomputed on its first read after new data.
        /// </summary>
        private bool bSumValid;
        private double _sum_x;

        public double Sum_x
        {
            get
            {
                if (!bSumValid)
                {
                    _sum_x = 0;
                    ForEachData(d => _sum_x += d); //hier wird ein Action übergeben
                    bSumValid = true;
                }
                return _sum_x;
            }
        }

        private bool bSum2Valid;
        private double _sum_x2;

        public double Sum_x2
        {
            get
            {
                if (!bSum2Valid)
                {
                    _sum_x2 = 0;
                    ForEachData(d => _sum_x2 += (d * d));
                    bSum2Valid = true;
                }
                return _sum_x2;
            }
        }


        #endregion

        #region Calculation Methods / Methoden
        public double Average
        {
            get
            {
                // Dividing by at least 1 makes an empty buffer give 0 instead of NaN, because the
                // sum is then 0.
                var N = Math.Max(1, NumOfValsInAvgBuffer);
                return Sum_x / N;

            }
        }

        /// <summary>
        /// Sample variance with an N-1 divisor over the window. For 2, 4, 6 the mean is 4, the
        /// squared deviations sum to 8, and 8/2 gives 4, so StdAb is 2.
        /// </summary>
        public double Varianz
        {
            get
            {
                if (NumOfValsInAvgBuffer < 2)
                {
                    return 0;
                }

                var sum = 0.0;
                var avg = Average;

                ForEachData(d =>
                {
                    sum += (d - avg) * (d - avg);
                }
                );

                return sum / (NumOfValsInAvgBuffer - 1);
            }
        }

        public double StdAb => Math.Sqrt(Varianz);

        /// <summary>
        /// Digits of resolution from the relative spread, -log10(StdAb/|Average|), capped at 9.9. A
        /// mean of 100 with spread 0.1 gives a ratio of 0.001 and a result of 3. A ratio below
        /// 1e-20, such as identical values, returns the fixed constant.
        /// </summary>
        public double ResultResolution
        {
            get
            {
                if (NumOfValsInAvgBuffer < 2)
                {
                    return 0;
                }

                var holeminus = StdAb / Math.Abs(Average);
                return (holeminus < 0.00000000000000000001)
                    ? 9.899999618530273
                    : Math.Min(-Math.Log10(Math.Abs(holeminus)), 9.9);
            }
        }


        #endregion
    }
    #endregion

    /// <summary>
    /// Named options, each bound to a bit mask, packed into and out of one integer in which bit
    /// 0x4000 marks validity.
    /// </summary>
    public class DCOptionGroup : Dictionary<string, DCOption>
    {
        public int ConvertToInteger
        {
            get
            {
                // The getter always sets 0x4000. Options with mask 1 and mask 4 set give 0x4005.
                int i = 0x4000;

                foreach (var dc in this)
                {
                    if (dc.Value.Value)
                    {
                        i |= dc.Value.Mask;
                    }
                }
                return i;
            }
            set
            {
                // Valid comes from bit 0x4000. Each option becomes set if any bit of its mask is
                // present in the value.
                Valid = (value & 0x4000) != 0;
                foreach (var dc in this)
                {
                    dc.Value.Value = (value & dc.Value.Mask) != 0;
                }
            }
        }

        /// <summary>
        /// Written only by the ConvertToInteger setter. The getter emits the validity bit
        /// regardless of this field.
        /// </summary>
        public bool Valid;

        public void Add(string Name, int Mask)
        {
            Add(Name, Mask, false);
        }
        /// <summary>
        /// Keyed by name, so a duplicate name makes Dictionary.Add throw ArgumentException. Hidden
        /// affects only the listing below.
        /// </summary>
        public void Add(string Name, int Mask, bool Hidden)
        {
            base.Add(Name, new DCOption(Mask, Name, Hidden));
        }

        public void ListAllActiveOptions(StringBuilder sb) => ListAllActiveOptions(sb, false);

        /// <summary>
        /// Appends the names of active options in dictionary order, separated by commas, for
        /// example "A,C". Hidden options are skipped unless showHidden is set. No separator goes
        /// before the first name, even if sb already has content.
        /// </summary>
        public void ListAllActiveOptions(StringBuilder sb, bool showHidden)
        {
            bool br = true;
            foreach (var dc in this)
            {
                if (dc.Value.IsSet())
                {
                    if (showHidden || !dc.Value.Hidden)
                    {
                        if (!br)
                        {
                            sb.Append(",");
                        }

                        sb.Append(dc.Key);
                        br = false;
                    }
                }
            }
        }


    }

    /// <summary>
    /// Mutually exclusive StateItems, optionally nested under a parent item. Actual is null until
    /// the first NewState.
    /// </summary>
    public class StateGroup
    {
        public string Name;

        public StateItem Actual;
        public StateItem[] Members;

        public StateItem InitSubState;

        public StateItem ParentState;

        public event delTransitions StateChange;

        public bool isLeaving { get; private set; }
        public bool isEntering { get; private set; }

        /// <summary>
        /// Links the parent's SubGrp and every member's OwnGrp to this group, and makes the first
        /// member the initial sub-state. A null group throws NotImplementedException, and an empty
        /// one fails at group[0].
        /// </summary>
        public StateGroup(string Name, StateItem parentstate, params StateItem[] group)
        {
            this.Name = Name;
            Members = group ?? throw new NotImplementedException("Gruppe muss definiert sein");


            ParentState = parentstate;
            if (ParentState is not null)
            {
                ParentState.SubGrp = this;
            }

            foreach (var s in group)
            {
                s.OwnGrp = this;
            }

            InitSubState = group[0];
        }

        /// <summary>
        /// Null is allowed and means no active state. Otherwise membership is checked by reference.
        /// </summary>
        public bool isAllowed(StateItem newstate)
        {
            if (newstate == null)
            {
                return true;
            }

            foreach (var s in Members)
            {
                if (s == newstate)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Order: a same-state request does nothing and raises no events. The membership check
        /// happens before anything changes. The old state leaves with isLeaving set, Actual is
        /// replaced, StateChange fires, and the new state enters with isEntering set. While Actual
        /// is null no check runs, so the first transition accepts any item.
        /// </summary>
        public void NewState(StateItem NewState)
        {
            StateItem old = Actual;

            if (NewState == Actual)
            {
                return;
            }

            if (Actual is not null)
            {
                if (!Actual.OwnGrp.isAllowed(NewState))
                {
                    throw new NotImplementedException("nicht erlaubt");
                }

                isLeaving = true;
                Actual.Leaving(NewState);
                isLeaving = false;
            }

            Actual = NewState;
            StateChange?.Invoke(old, NewState);

            if (NewState is not null)
            {
                isEntering = true;
                NewState.Entering(old);
                isEntering = false;

                if (NewState.SubGrp is not null)
                {
                    // Entering has already moved the sub-group to its initial state with events.
                    // This assignment sets it again without events, replacing any change an
                    // entering handler made there.
                    NewState.SubGrp.Actual = NewState.SubGrp.InitSubState;
                }
            }
        }

        /// <summary>
        /// Builds the path of active names, for example "Run/Heating", or "Run/?" when the
        /// sub-group has no active state. An empty group gives "?".
        /// </summary>
        public override string ToString()
        {
            try
            {
                if (Actual is null)
                {
                    return "?";
                }

                if (Actual.SubGrp is null)
                {
                    return Actual.Name;
                }

                return Actual.Name + "/" + Actual.SubGrp?.ToString();
            }
            catch (NullReferenceException)
            {
                return Actual?.Name;
            }
        }
    }

    /// <summary>
    /// Leaving passes (leaving item, target) and Entering passes (previous item, entered item), so
    /// the first argument is always the state being left.
    /// </summary>
    public delegate void delTransitions(StateItem OldState, StateItem NewState);

    public delegate void delAction();

    /// <summary>
    /// Marks a device control (the driver of one instrument).
    /// </summary>
    public interface IDeviceControl
    {
    }

    /// <summary>
    /// Node of the state tree. OwnGrp is the group it belongs to, and SubGrp is the nested group
    /// that runs while it is active.
    /// </summary>
    public class StateItem
    {
        public StateItem(string Name)
        {
            this.Name = Name;
        }

        public string Name;

        public object Item;

        public StateGroup OwnGrp;
        public StateGroup SubGrp;

        public event delTransitions LeavingState;
        public event delTransitions EnteringState;
        public event delAction ExecState;

        /// <summary>
        /// Depth-first: the active nested state leaves first with a null target and is cleared,
        /// then this item raises LeavingState, so the innermost states leave first.
        /// </summary>
        public void Leaving(StateItem NewState)
        {
            if (SubGrp != null)
            {
                SubGrp.Actual.Leaving(null);
                SubGrp.Actual = null;
            }
            LeavingState?.Invoke(this, NewState);
        }

        /// <summary>
        /// Raises its own event before entering the sub-group's initial state, so parents enter
        /// before children, the reverse of the leaving order.
        /// </summary>
        public void Entering(StateItem OldState)
        {
            EnteringState?.Invoke(OldState, this);
            SubGrp?.NewState(SubGrp.InitSubState);
        }

        /// <summary>
        /// Runs this item's action and then the active sub-state's, recursively down the active
        /// path.
        /// </summary>
        public void Exec()
        {
            ExecState?.Invoke();
            SubGrp?.Actual?.Exec();
        }

        public static bool Report;

        public override string ToString()
        {
            return Name;
        }
    }

    class DeviceControlDev
    {
    }

    /// <summary>
    /// Handshake held in State: the requester calls GO (Idle to Go), the worker claims the job with
    /// isGoAndRun (Go to Running) and calls FINISH (Running to Finished), and isFinishAndIdle
    /// returns it to Idle.
    /// </summary>
    public class ExecAsync
    {
        public enum eResp
        {
            Ok,
            Error,
            Timeout
        }

        private eState State;
        public eResp Error { get; private set; }
        public int Parameter;
        public object Obj;

        public enum eState
        {
            Idle,
            Go,
            Running,
            Finished
        }

        public bool isFinished()
        {
            return State == eState.Finished;
        }

        public bool isGo()
        {
            return State == eState.Go;
        }

        public bool isIdle()
        {
            return State == eState.Idle;
        }

        public bool isRunning()
        {
            return State == eState.Running;
        }

        /// <summary>
        /// Test-and-switch for the worker side: it returns true only once per GO, because the state
        /// moves to Running.
        /// </summary>
        public bool isGoAndRun()
        {
            if (State == eState.Go)
            {
                RUNNING();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only once per finish, because the state moves back to Idle.
        /// </summary>
        public bool isFinishAndIdle()
        {
            if (State == eState.Finished)
            {
                IDLE();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parameter and Error are set before GO so that OnGo handlers and the worker see the new
        /// values. Timeout counts down 5 per 5 ms sleep and ignores elapsed time: Timeout 12 gives
        /// checks at 12, 7 and 2. On timeout State stays as it was, for example Running.
        /// </summary>
        public eResp GOandWAIT(int Timeout, int parameter)
        {
            Parameter = parameter;
            Error = eResp.Ok;
            GO();

            for (; Timeout > 0; Timeout -= 5)
            {
                if (isFinished())
                {
                    return Error;
                }

                System.Threading.Thread.Sleep(5);
            }
            Error = eResp.Timeout;
            return Error;
        }

        /// <summary>
        /// Waits against a TickCount64 deadline, so the time spent in handlers and sleep overruns
        /// counts. On timeout it forces State to Finished without raising OnFinish, so a later
        /// isFinishAndIdle still succeeds.
        /// </summary>
        public eResp GOandWAIT(int Timeout, int parameter, bool DoEvents)
        {
            var t1 = Environment.TickCount64 + Timeout;


            Parameter = parameter;
            Error = eResp.Ok;
            GO();
            while (t1 > Environment.TickCount64)
            {
                if (isFinished())
                {
                    return Error;
                }
                System.Threading.Thread.Sleep(5);
            }
            Error = eResp.Timeout;
            State = eState.Finished;
            return Error;
        }

        public eResp GOandWAIT(int Timeout) => GOandWAIT(Timeout, 0);

        public delegate void delExecState();

        public event delExecState OnGo;
        public event delExecState OnRunning;
        public event delExecState OnFinish;

        public void GO()
        {
            State = eState.Go;
            OnGo?.Invoke();
        }

        public void RUNNING()
        {
            State = eState.Running;
            OnRunning?.Invoke();
        }

        public void FINISH() => FINISH(false);

        /// <summary>
        /// Raises no event, unlike the other transitions.
        /// </summary>
        public void IDLE()
        {
            State = eState.Idle;
        }

        /// <summary>
        /// Error is stored before State becomes Finished, so a poller that sees Finished returns
        /// this result.
        /// </summary>
        public void FINISH(bool err)
        {
            Error = err ? eResp.Error : eResp.Ok;
            State = eState.Finished;
            OnFinish?.Invoke();
        }

        public override string ToString()
        {
            return State.ToString();
        }
    }

    /// <summary>
    /// FIFO of command strings and callbacks. Each ExecSyncCommand call runs at most one of them on
    /// the caller's thread, using the function given to the constructor.
    /// </summary>
    public class SyncCommand
    {
        private readonly Func<string, SyncAnswer> ExecSyncCmd;
        private readonly Queue<(string, Action<SyncAnswer>)> syncjobs = new();

        public SyncCommand(Func<string, SyncAnswer> execSyncCmd)
        {
            ExecSyncCmd = execSyncCmd;
        }

        public void NewSyncCmd(string cmd, Action<SyncAnswer> callback)
        {
            syncjobs.Enqueue((cmd, callback));
        }

        /// <summary>
        /// An empty queue does nothing. The callback is optional and receives the answer of this
        /// command only.
        /// </summary>
        public void ExecSyncCommand()
        {
            if (syncjobs.Count > 0)
            {
                var job = syncjobs.Dequeue();
                var resp = ExecSyncCmd(job.Item1);
                job.Item2?.Invoke(resp);
            }
        }

        /// <summary>
        /// Result of one synchronous command. ToString gives "resp,answer,cmd".
        /// </summary>
        public class SyncAnswer
        {

            public SyncAnswer(SerialDriver.RYI_Responds resp, string answer, string cmd)
            {
                Answer = answer;
                Resp = resp;
                Cmd = cmd;

            }

            public SerialDriver.RYI_Responds Resp;

            public string Answer;
            public string Cmd;
            public override string ToString()
            {
                return $"{Resp},{Answer},{Cmd}";
            }
        }
    }


}
