/*
 * Registers the WR self tests and defines a test point type for process-driven checks. GetAllTests
 * builds the list of test instances on first access and caches it in a static field. FindTest
 * searches that cached list by name through the base overload.
 */
using System;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.DeviceControlDev;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.TransformerTable;

namespace Peldetix.Device.Driver.DrabeDex;

public class SelfTestWR : SelfTestBase<GotResultWR, TestPunktWR> {
  public SelfTestWR(eSelfTest eST, string caption, string prefix) : base(eST, caption, prefix) {  }
  public override bool isWR => true;
  static SelfTestWR[] _GetAllTests;
  
  public static new TestPunktWR FindTest(string test) => FindTest(test, GetAllTests);
  
  new public static SelfTestBase<GotResultWR, TestPunktWR>[] GetAllTests { 
    get {
      // The ??= assignment builds the array only once, so later calls return the same instances.
      // SelfTest_PhotomosUofs appears twice, once with true and once with false.
      _GetAllTests ??= new SelfTestWR[] {
          new SelfTest_Misc(),
          new SelfTest_Rel_Pwr(),
          new SelfTest_Rel_Mode_HL(),
          new SelfTest_Rel_H_Pwr_Clean(),
          new SelfTest_Rel_X_Pwr_Clean(),
          new SelfTest_Rel_Mode_HL_Clean(),
          new SelfTest_Cable(),
          new SelfTest_PSAdj(),
          new SelfTest_PhotomosUofs(true),
          new SelfTest_PhotomosUofs(false),
          new SelfTest_WRUUChannels(),
          new SelfTest_WRUUChannels.SelfTest_PhotoMos(),

      };
      return _GetAllTests;
    }
  }
}

public class TestPunktWRProc : TestPunktWR {
  public Func<string,bool>  NewProcData;
  public mATOSCommand       StartCommand;
  public string             Txt;
  public string             Module;
  public double             Limit;      
  public int                Gain;      
  
  /// <summary>
  /// Always uses the PS_Ll test type and passes null for the three remaining base arguments.
  /// </summary>
  public TestPunktWRProc(string bez, string cap) : base(bez, cap, eTestRT.PS_Ll, null, null, null) {
  }

  /// <summary>
  /// The default does nothing. Derived test points override it to evaluate their own results.
  /// </summary>
  public virtual void CheckResultProc() {
  }
}
