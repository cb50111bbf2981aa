/*
 * Defines the X-channel protection self-test as a table of 34 test points, each built with the
 * same measurement setup and gain commands. The nested test-point type fixes the test kind to
 * ProtX and passes a relay pair and a test-voltage string through to the base point. The outer
 * constructor registers the self-test under TRTest_PROT_X and fills Table. The table lists two
 * voltage checks, one protect-on check, twelve Dir points covering every ordered pair of X0 to X3,
 * twelve DiF points over the same pairs with WRProtect_OnL, and seven stepped voltages on X1-2.
 */
using static Peldetix.Device.Driver.DrabeDex.Devices.TRMeasureSetup;
using static Peldetix.Device.Driver.DrabeDex.Devices.TRGainMode;
using static Peldetix.Device.Driver.DrabeDex.Devices.WRProtect;
using Peldetix.Device.Driver.DrabeDex.Devices;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public class SelfTest_Protect_X : SelfTest_Protect
    {
        /// <summary>
        /// Test point shared by every row of the X table, so per-row code only has to give names,
        /// relay pair, voltage string and initializer extras.
        /// </summary>
        public class TestPunktProtect_X : TestPunktProtect
        {
            /// <summary>
            /// relX goes into the last base argument and the fifth is passed as null; the test kind
            /// is fixed to eTRTest.ProtX for every point.
            /// </summary>
            public TestPunktProtect_X(string bez, string Caption, string relX, string Utest) :
                base(bez, Caption, eTRTest.ProtX, Utest, null, relX)
            {
                // Assigned after the base constructor has run, so this value replaces any Setup
                // the base chose.
                Setup = TRMeasureSetup.Imp_L;
                // Both gain commands are appended in this order, Gain_Nauto before Gain_Xauto,
                // after anything the base constructor already put in AdditionalCommands.
                AdditionalCommands.Add(TRGainMode.Gain_Nauto);
                AdditionalCommands.Add(TRGainMode.Gain_Xauto);
            }
        }
        /// <summary>
        /// Each row's bez starts with the same "ProtX" prefix passed here.
        /// </summary>
        public SelfTest_Protect_X() :
            base(eSelfTest.TRTest_PROT_X, "Protect Diode X", "ProtX")
        {
            // The array size must equal the number of entries or the code does not compile. Object
            // initializers run after the point's constructor, so Add and Ranges are set after
            // Setup and the gain commands. Only the first Dir row (X1-2) adds mATOSWait(500), and
            // only the 60V row uses Rng60. The last seven rows all reuse bez "ProtX.DiFX12" on
            // X1-2, so bez is not unique there; they differ only by caption and voltage string,
            // from "1.40P" to "2.20P".
            Table = new TestPunktTR[34] {
                new TestPunktProtect_X("ProtX.60V   ", "ProtX 60V   ","X1-2","60V")
                {Add=new WRRelByName(new string[] { "S:RE17" }), Ranges=Rng60},
                new TestPunktProtect_X("ProtX.100V  ", "ProtX 100V  ","X1-2","100V")
                {Add=new WRRelByName(new string[] { "S:RE17" }),Ranges=Rng0},
                new TestPunktProtect_X("ProtX.ProtOn", "ProtX On    ","X1-2","10VP"){Add=WRProtect_OnL,Ranges=Rng0,},
                new TestPunktProtect_X("ProtX.DirX12", "GL8  GL9  ","X1-2","250"){Ranges=Rng250,Add=new mATOSWait(500)},
                new TestPunktProtect_X("ProtX.DirX13", "GL8  GL10 ","X1-3","250"){Ranges=Rng250},
                new TestPunktProtect_X("ProtX.DirX10", "GL8  GL11 ","X1-0","250"){Ranges=Rng250},
                new TestPunktProtect_X("ProtX.DirX21", "GL9  GL8  ","X2-1","250"){Ranges=Rng250},
                new TestPunktProtect_X("ProtX.DirX23", "GL9  GL10 ","X2-3","250"){Ranges=Rng250},
                new TestPunktProtect_X("ProtX.DirX20", "GL9  GL11 ","X2-0","250"){Ranges=Rng250},
                new TestPunktProtect_X("ProtX.DirX31", "GL10 GL8  ","X3-1","250"){Ranges=Rng250},
                new TestPunktProtect_X("ProtX.DirX32", "GL10 GL9  ","X3-2","250"){Ranges=Rng250},
                new TestPunktProtect_X("ProtX.DirX30", "GL10 GL11 ","X3-0","250"){Ranges=Rng250},
                new TestPunktProtect_X("ProtX.DirX01", "GL11 GL8  ","X0-1","250"){Ranges=Rng250},
                new TestPunktProtect_X("ProtX.DirX02", "GL11 GL9  ","X0-2","250"){Ranges=Rng250},
                new TestPunktProtect_X("ProtX.DirX03", "GL11 GL10 ","X0-3","250"){Ranges=Rng250},
                new TestPunktProtect_X("ProtX.DiFX12", "GL8  GL9  ","X1-2","10P") {Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX13", "GL8  GL10 ","X1-3","10P") {Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX10", "GL8  GL11 ","X1-0","10P") {Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX21", "GL9  GL8  ","X2-1","10P") {Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX23", "GL9  GL10 ","X2-3","10P") {Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX20", "GL9  GL11 ","X2-0","10P") {Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX31", "GL10 GL8  ","X3-1","10P") {Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX32", "GL10 GL9  ","X3-2","10P") {Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX30", "GL10 GL11 ","X3-0","10P") {Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX01", "GL11 GL8  ","X0-1","10P") {Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX02", "GL11 GL9  ","X0-2","10P") {Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX03", "GL11 GL10 ","X0-3","10P") {Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX12","1.40V ","X1-2","1.40P"){Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX12","1.45V ","X1-2","1.45P"){Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX12","1.50V ","X1-2","1.50P"){Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX12","1.55V ","X1-2","1.55P"){Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX12","1.60V ","X1-2","1.60P"){Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX12","1.65V ","X1-2","1.65P"){Ranges=Rng0,Add=WRProtect_OnL},
                new TestPunktProtect_X("ProtX.DiFX12","2.2V  ","X1-2","2.20P"){Ranges=Rng0,Add=WRProtect_OnL},
            };
        }
    }
}
