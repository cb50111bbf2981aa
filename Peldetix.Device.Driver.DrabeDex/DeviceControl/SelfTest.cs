/*
 * Describes the instrument's self-tests and holds its state model. SelfTestBase carries what every
 * test shares: the enum value, the caption and the prefix. Its generic subclass adds a typed table
 * of test points, and the table's length is the test count. SelfTest puts headers, TR tests and WR
 * tests into one bindable list and walks that list to clear results or to decide an overall pass.
 * Status wraps a major state group, re-raises its changes as StateChanged, and answers queries
 * that combine the major state with the current major state's sub-state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    /// <summary>
    /// Non-generic base, so TR and WR tests can be handled together, as FindEnum does over a plain
    /// sequence of SelfTestBase.
    /// </summary>
    public abstract class SelfTestBase
    {
        public string    Caption;


        public string Prefix;
        /// <summary>
        /// Identifies the test; FindEnum returns it when this object's Prefix matches.
        /// </summary>
        public eSelfTest SelfTest;

        protected SelfTestBase(eSelfTest eST, string caption, string prefix)
        {
            SelfTest = eST;
            Caption  = caption;
            Prefix   = prefix;
        }

        /// <summary>
        /// Passes this object itself as the payload of a self-test result message to the shared
        /// DeviceControlDev instance.
        /// </summary>
        public void SendCaption()
        {
            DeviceControlDev.GetInstance().SendInfo(MAtosMessage.SelftestResultMessage, this);
        }

        /// <summary>
        /// Example: Prefix "A1" and Caption "Volt" give "A1-Volt"; a null or empty prefix gives the
        /// caption alone.
        /// </summary>
        public override string ToString()
        {
            if (!String.IsNullOrEmpty(Prefix))
            {
                return Prefix + "-" + Caption;
            }
            return Caption;
        }

        /// <summary>
        /// Both kind flags default to false; a subclass overrides the one that applies to it.
        /// </summary>
        public virtual bool isWR => false;

        public virtual bool isTR => false;

        public abstract int TestCount { get; }

        /// <summary>
        /// An unknown prefix falls back to TRTest_AC instead of signalling a miss.
        /// </summary>
        public static eSelfTest FindEnum(string prefix, IEnumerable<SelfTestBase> all)
        {
            // Linear scan where the first match wins; == on strings is an exact, case-sensitive
            // comparison.
            foreach (SelfTestBase me in all)
            {
                if (me.Prefix == prefix)
                {
                    return me.SelfTest;
                }
            }

            return eSelfTest.TRTest_AC;
        }

    }

    /// <summary>
    /// T1 is the result type and T2 is the test-point type built on that same result type, so a
    /// table can only hold points of one kind.
    /// </summary>
    public abstract class SelfTestBase<T1, T2> : SelfTestBase
        where T1 : GotResult
        where T2 : TestPunktBase<T1>
    {
        #region Properties

        public T2[] Table { get; set; }

        /// <summary>
        /// Table must be assigned before TestCount is read, because the count is just its length.
        /// </summary>
        public override int TestCount => Table.Length;

        /// <summary>
        /// True when every point of the table has a verdict (passed or failed).
        /// </summary>
        public bool IsDone => Table.All(t => t.Pass.HasValue);

        #endregion Properties

        protected SelfTestBase(eSelfTest eST, string caption, string prefix)
            : base(eST, caption, prefix)
        {
        }

        /// <summary>
        /// Bez may hold several '|'-separated aliases; returns the first exact match across all
        /// tables, or null.
        /// </summary>
        public static T2 FindTest(string test, SelfTestBase<T1, T2>[] all)
        {
            foreach (SelfTestBase<T1, T2> item in all)
            {
                foreach (T2 a1 in item.Table)
                {
                    // Only the whole Bez string is trimmed, so spaces around '|' stay inside an
                    // alias: "A | B" yields "A " and " B", and neither equals "A".
                    foreach (string s1 in a1.Bez.Trim().Split('|'))
                    {
                        if (s1 == test)
                        {
                            return a1;
                        }
                    }
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Builds the combined self-test view and answers reset and pass questions over it.
    /// </summary>
    public class SelfTest
    {
        #region Properties

        /// <summary>
        /// A flat list for display: headers, then each TR test followed by its points and an
        /// empty-string separator, then the same for WR.
        /// </summary>
        public BindingList<Object> All;

        #endregion Properties

        public SelfTest()
        {

            // With change events on, a bound view is notified of each Add below.
            All = new BindingList<object>
                  {
                      RaiseListChangedEvents = true
                  };
            foreach (SelfTestHeader item in SelfTestHeader.GetHeader)
            {
                All.Add(item);
            }

            foreach (SelfTestBase<GotResultTR, TestPunktTR> item in SelfTestTR.GetAllTests)
            {
                All.Add(item);
                foreach (TestPunktTR lstItem in item.Table)
                {
                    All.Add(lstItem);
                }
                // The empty string marks the end of one test's points in the flat list.
                All.Add("");
            }

            foreach (SelfTestBase<GotResultWR, TestPunktWR> item in SelfTestWR.GetAllTests)
            {
                All.Add(item);
                foreach (TestPunktWR lstItem in item.Table)
                {
                    All.Add(lstItem);
                }
                All.Add("");
            }

        }

        /// <summary>
        /// Clears headers and test points; test objects and empty-string separators match no case
        /// and are left as they are.
        /// </summary>
        public void Clear()
        {
            foreach (Object o in All)
            {
                switch (o)
                {
                    case SelfTestHeader o1:
                        o1.Clear();
                        // continue here moves the foreach on to the next element.
                        continue;
                    case TestPunktTR o1:
                        o1.Clear();
                        continue;
                    case TestPunktWR o1:
                        o1.Clear();
                        continue;
                }
            }
        }

        /// <summary>
        /// Only an explicit false fails; points with no result (null) do not block a pass.
        /// </summary>
        public bool isPass()
        {
            // Headers, test objects and separators match no case and are ignored, so a list with
            // no failed point, even an empty one, gives true.
            foreach (object o in All)
            {
                switch (o)
                {
                    case TestPunktTR o1 when o1.Pass == false: return false;
                    case TestPunktWR o1 when o1.Pass == false: return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Holds the device state as a major state plus a sub-state of that major state.
    /// </summary>
    public class Status
    {
        #region Events

        public event delTransitions StateChanged;


        #endregion Events

        /// <summary>
        /// Groups are built with a parent state and members; Major has no parent, while TR, WR and
        /// Error each carry their own sub-group.
        /// </summary>
        public readonly StateGroup _Errors = new StateGroup("DcError", Error, ErrGen, ErrWRNoCom, ErrTRNoCom, ErrEmergency, ErrProtect);
        /// <summary>
        /// Dc is the top-level group and has no parent state.
        /// </summary>
        public readonly StateGroup _Major = new StateGroup("Dc", null, Init, Ready, WR, Error, TR,Inactive);
        public readonly StateGroup _TR = new StateGroup("DcTR", TR, TRReady, TRWorking, TRTest);

        public readonly StateGroup _WR = new StateGroup("DcWR", WR, WRReady, WRPowerOn, WRTest);

        public Status()
        {
            // Listeners run on a separate task, so they may fire after Set returns and in no fixed
            // order.
            _Major.StateChange += (o, n) =>
                                  {
                                      // Copying the delegate to a local means a subscriber removed
                                      // after the null check cannot make the call fail.
                                      var handler = StateChanged;
                                      if (handler != null)
                                      {
                                          // Each change starts its own task on the default
                                          // scheduler, so the event source is never blocked by
                                          // subscribers.
                                          new System.Threading.Tasks.TaskFactory().StartNew(() =>
                                                                                            {
                                                                                                handler(o, n);
                                                                                                return;
                                                                                            });
                                      }
                                  };
            // Initial state is Init; this happens after the handler is attached, so it fires
            // StateChanged only if a subscriber is already present.
            _Major.NewState(Init);
        }

        public StateGroup Major
        {
            [DebuggerStepThrough]
            get => _Major;
        }

        public void Set(StateItem newState) => Major.NewState(newState);

        /// <summary>
        /// The major state is set first so that SetSubState acts on the new major state's
        /// sub-group.
        /// </summary>
        public void Set(StateItem newstate, StateItem newSubState)
        {
            Major.NewState(newstate);
            SetSubState(newSubState);
        }

        /// <summary>
        /// Applies to the sub-group of the current major state; a major state with no sub-group
        /// makes SubGrp null here.
        /// </summary>
        public void SetSubState(StateItem substate)
        {
            Major.Actual.SubGrp.NewState(substate);
        }

        [DebuggerStepThrough]
        public bool isReady() => (Major.Actual == Ready);
        /// <summary>
        /// True for the plain Ready major state or for the ready sub-state of TR or WR.
        /// </summary>
        [DebuggerStepThrough]
        public bool isAnyReady() => isReady() || isWRReady() || isTRReady();
        [DebuggerStepThrough]
        public bool isError() => (Major.Actual == Error);
        [DebuggerStepThrough]
        public bool isInactive() => (Major.Actual == Inactive);
        [DebuggerStepThrough]
        public bool isInit() => (Major.Actual == Init);
        [DebuggerStepThrough]
        public bool isTR() => (Major.Actual == TR);

        /// <summary>
        /// True if the major state is TR and its sub-state is any of those given; an empty list
        /// gives false.
        /// </summary>
        public bool isTR(params StateItem[] trSubStates)
        {
            foreach (StateItem i in trSubStates)
            {
                if (isSubState(TR, i))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Generalises isTR to any major state: true if the major state matches and its sub-state
        /// is one of those given; an empty list gives false.
        /// </summary>
        public bool isAny(StateItem major,params StateItem[] trSubStates)
        {
            foreach (StateItem i in trSubStates)
            {
                if (isSubState(major,i))
                {
                    return true;
                }
            }

            return false;
        }

        [DebuggerStepThrough]
        public bool isTRReady() => isSubState(TR, TRReady);

        [DebuggerStepThrough]
        public bool isMeasuringWR() => isSubState(WR, WRPowerOn);

        [DebuggerStepThrough]
        public bool isWR() => (Major.Actual == WR);

        [DebuggerStepThrough]
        public bool isWRReady() => isSubState(WR, WRReady);

        /// <summary>
        /// Short-circuit evaluation means SubGrp is read only once the major state is known to be
        /// WR.
        /// </summary>
        [DebuggerStepThrough]
        public bool isHighVolt()
            => ((Major.Actual == WR) && ((Major.Actual.SubGrp.Actual == WRPowerOn) || (Major.Actual.SubGrp.Actual == WRTest)));

        /// <summary>
        /// Tests the same condition as isMeasuringWR, written out directly.
        /// </summary>
        [DebuggerStepThrough]
        public bool isMeasuring()
            => ((Major.Actual == WR) && (Major.Actual.SubGrp.Actual == WRPowerOn));


        [DebuggerStepThrough]
        public bool isMeasuringTR() => isSubState(TR, TRWorking);

        [DebuggerStepThrough]
        public bool isState(StateItem st) => (Major.Actual == st);

        /// <summary>
        /// Compares only the major state; an empty argument list gives false.
        /// </summary>
        [DebuggerStepThrough]
        public bool isOneOf(params StateItem[] st)
        {
            foreach (StateItem item in st)
            {
                if (Major.Actual == item)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A missing sub-group gives false rather than an exception.
        /// </summary>
        [DebuggerStepThrough]
        public bool isSubState(StateItem st, StateItem subst) =>
            (Major.Actual == st) && ((Major.Actual.SubGrp != null) && (Major.Actual.SubGrp.Actual == subst));

        /// <summary>
        /// Checks only the sub-state, whatever the major state is.
        /// </summary>
        [DebuggerStepThrough]
        public bool isSubState(StateItem subst) => (Major.Actual.SubGrp != null) && (Major.Actual.SubGrp.Actual == subst);

        [DebuggerStepThrough]
        public bool isErrorEmergency() => isSubState(Error, ErrEmergency);

        [DebuggerStepThrough]
        public override string ToString() => Major.ToString();

        /// <summary>
        /// Every state is one shared static instance, and these same objects are used both in the
        /// groups and in all comparisons with Major.Actual.
        /// </summary>
        public static readonly StateItem Init         = new StateItem("Init");
        public static readonly StateItem Ready        = new StateItem("Ready");
        public static readonly StateItem WR           = new StateItem("WR");
        public static readonly StateItem TR           = new StateItem("TR");
        public static readonly StateItem Error        = new StateItem("Error");
        public static readonly StateItem Inactive     = new StateItem("Inactive");
        public static readonly StateItem WRReady      = new StateItem("WRReady");
        public static readonly StateItem WRPowerOn    = new StateItem("WRPowerOn");
        public static readonly StateItem WRTest       = new StateItem("WRTest");
        public static readonly StateItem TRReady      = new StateItem("TRReady");
        public static readonly StateItem TRWorking    = new StateItem("TRWorking");
        public static readonly StateItem TRTest       = new StateItem("TRTest");
        public static readonly StateItem ErrGen       = new StateItem("ErrGen");
        public static readonly StateItem ErrWRNoCom   = new StateItem("ErrWRNoCom");
        public static readonly StateItem ErrTRNoCom   = new StateItem("ErrTRNoCom");
        public static readonly StateItem ErrEmergency = new StateItem("ErrEmergency");
        public static readonly StateItem ErrProtect   = new StateItem("ErrProtect");
        public static readonly StateItem TestBypass   = new StateItem("TestBypass");

        /// <summary>
        /// Carries the previous and the new state for one transition.
        /// </summary>
        public class StateEventArgs : EventArgs
        {
            public StateItem NewState;
            public StateItem OldState;

            /// <summary>
            /// Arguments come in the order old then new, the reverse of how the fields are
            /// assigned.
            /// </summary>
            public StateEventArgs(StateItem oldState, StateItem newState)
            {
                NewState = newState;
                OldState = oldState;
            }

            /// <summary>
            /// For a state with no predecessor; OldState is left null.
            /// </summary>
            public StateEventArgs(StateItem newState)
            {
                NewState = newState;
                OldState = null;
            }
        }
    }
}
