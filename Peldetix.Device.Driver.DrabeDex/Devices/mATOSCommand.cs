/*
 * Wraps a caption and a device command string so the command can be sent through the shared device
 * control's driver, with non-OK response codes turned into device messages. All instances share
 * one static device control, fetched from DeviceControlDev.GetInstance on first use unless
 * assigned before. The go parameter subclass turns a string of phase letters into an ordered list
 * of steps for a measurement sequence. Predefined instances cover each single phase and all three
 * phases.
 */
using System;
using System.Collections.Generic;
using Peldetix.Device.Driver.Lib;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;


namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    #region Enums...
    
    #endregion

    #region Classes...
    public class mATOSCommand : ICaption
    {
        private static DeviceControlDev _dev;
        public static DeviceControlDev Dev
        {
            // The instance is created on first read, so assigning Dev before any command runs
            // replaces it for every command.
            get { return _dev ?? (_dev = DeviceControlDev.GetInstance()); }
            set { _dev = value; }
        }

        public virtual string Cmd { get; private set; }
        public virtual string Caption { get; private set; }
        public object Tag { get; set; }
        public mATOSCommand() {}
        /// <summary>
        /// Cmd is set to an empty string here, so ExecCommand on such an object returns cRYI_None
        /// without contacting the device.
        /// </summary>
        public mATOSCommand(string Caption)
            : this(Caption, "")
        {
        }

        public mATOSCommand(string caption, string cmd)
        {
            Set(caption, cmd);
        }

       

        public mATOSCommand(string caption, object tag)
            : this(caption)
        {
            Tag = tag;
        }


        public void Set(string caption)
        {
            Caption = caption;
        }

        public void Set(string caption, string cmd)
        {
            Caption = caption;
            Cmd = cmd;
        }

        

        public virtual RYI_Responds ExecCommand()
        {
            // Null or empty commands return before ExecResp, so no message is raised for them.
            if (String.IsNullOrEmpty(Cmd)) return RYI_Responds.cRYI_None;
            // The parsed parameters in Resp are not used; only the response code is reported
            // through ExecResp and returned.
            var rsp = Dev._Drv.ExecCmdPara(Cmd, out var Resp, 0);
            ExecResp(rsp);
            return rsp;
        }


        /// <summary>
        /// Sends the given string rather than Cmd and skips ExecResp, so failures raise no messages
        /// here.
        /// </summary>
        public virtual RYI_Responds ExecCmd(string cmd)
        {
            return Dev._Drv.ExecCmd(cmd);
        }


        public virtual void ExecResp(RYI_Responds rsp)
        {
            // Range and logic errors are reported with the caption, OK responses and requests stay
            // silent, and any other code is reported with the command text and the response name.
            switch ((RYI_Responds.enumResp) rsp.Code)
            {
                case RYI_Responds.enumResp.RangeExceeded:
                    Dev.SendInfo(DCMessage.ErrRange, Caption, " value out of Range");
                    break;
                case RYI_Responds.enumResp.InvalidLogic:
                    Dev.SendInfo(DCMessage.ErrLogic, Caption);
                    break;
                case RYI_Responds.enumResp.OkResponse:
                case RYI_Responds.enumResp.OkRequest:
                    break;
                default:
                    Dev.SendInfo(DCMessage.ErrRespNotOk, Cmd, rsp.Name);
                    break;
            }
        }

        /// <summary>
        /// Executes the Command and handles the resulting answer
        /// </summary>
        /// <param name="Answer">The original Answer from the Device</param>
        /// <param name="TimeOut">The TimeOut in ms</param>
        /// <param name="SuppressLog">if true no log entry will be generated</param>
        /// <returns>one of the RYI_Responds</returns>
        public RYI_Responds ExecCmd(out string Answer, int TimeOut, bool SuppressLog)
        {
            return Dev._Drv.ExecCmd(Cmd, out Answer,TimeOut, SuppressLog, false);
        }



        
        public RYI_Responds ExecCmdPara(out string[] Resp, int TimeOut = 0)
        {
            RYI_Responds rsp = Dev._Drv.ExecCmd(Cmd, out string _Resp, TimeOut, false, false);
            // The answer is split at every comma, e.g. "1.2,3.4" gives two entries, and an empty
            // answer gives one empty entry.
            Resp = _Resp.Split(',');
            return rsp;
        }

        public bool CompareEquals(ICaption obj)
        {
            // Tag is ignored, so two commands with equal caption and command text compare equal.
            return Caption == obj.Caption && Cmd == obj.Cmd;
        }

        public bool CompareEquals(object obj)
        {
            ICaption o = obj as ICaption;
            // Null or objects that are not ICaption compare unequal.
            return o != null && CompareEquals(o);
        }

        public override string ToString()
        {
            return Caption;
        }
    }

public class mAtosGoParameter  : mATOSCommand
{
    
    public List<mAtosGoStep> Steps;
    
    /// <summary>
    /// Keeps the phase string as passed, including the spaces and underscores that produce no step.
    /// </summary>
    public String AllSteps;
    

    /// <summary>
    /// "ABC" yields three steps: A and B offer Next, and C is flagged as the last step.
    /// </summary>
    public static mAtosGoParameter Go_A = new mAtosGoParameter("Go","A",true);
    public static mAtosGoParameter Go_B = new mAtosGoParameter("Go","B",true);
    public static mAtosGoParameter Go_C = new mAtosGoParameter("Go","C",true);
    public static mAtosGoParameter Go_ABC = new mAtosGoParameter("Go","ABC",true);
    public static mAtosGoParameterNone Go_none = new mAtosGoParameterNone();
    public String AddInfo = "";

    public mAtosGoParameter(string Caption,string phases, bool showContButton=true) : base(Caption)
    {
        int Phases = phases.Length;
        this.AllSteps = phases;
        Steps = new List<mAtosGoStep>();
        // Each step gets Continue when showContButton is true, otherwise no continue control.
        for(int i = 0; i < Phases; i++)
        {
            // Spaces and underscores hold a position without making a step, and the last step is
            // chosen by string position, e.g. "A_C" gives A with Next and C flagged as last with
            // no Next.
            if (phases[i] != ' ' && phases[i] != '_')
                Steps.Add(i == (Phases - 1) 
                    ? new mAtosGoStep(phases[i],
                        showContButton
                            ? NewSettingsButtonEventArgs.Buttoncontrol.Cont
                            : NewSettingsButtonEventArgs.Buttoncontrol.None,
                        NewSettingsButtonEventArgs.Buttoncontrol.None, true) 
                    : new mAtosGoStep(phases[i], showContButton 
                        ? NewSettingsButtonEventArgs.Buttoncontrol.Cont 
                        : NewSettingsButtonEventArgs.Buttoncontrol.None, 
                        NewSettingsButtonEventArgs.Buttoncontrol.Next, false));
        }
    }
    }
    #endregion
}
