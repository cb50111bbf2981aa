/*
 * Declares the driver's fixed catalogue of device messages as static readonly
 * DCMessage.DeviceMessage instances, so every user shares the same objects. Each entry gets a
 * category (exception, error, info, warning, log or request) and a text. Many also get a flag and
 * two resource keys starting with "@". Texts with {0}, {1} or {2} are composite-format templates.
 * ErrTempProbeMissing uses only {1}. The existing comments group the entries into combined status
 * output, then requests, then subscribed messages.
 */
using Peldetix.Device.Driver.Lib.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    /// <summary>
    /// Entries are distinct objects even when their texts match. LogResultMessage and
    /// LogResultMessageText share "LogResultMsg". WarnCurrentProbeNotReady and
    /// ErrCurrentProbeNotReady differ only in category (WarnMsg vs ExcMsg), as do QueryChangeTap
    /// and GUIDoChangeTap (RequestMessage vs LogMsg). The tap messages pass false explicitly for
    /// the flag. InfoShowMessageStop has an empty text. DataComPortHostII names DeviceMessage and
    /// eMessageCat without the DCMessage prefix, which works because nested types of the base class
    /// are in scope.
    /// </summary>
    public class MAtosMessage:DCMessage
    {
        /// <summary>
        /// Adds no state of its own; it only chains to DCMessage's parameterless constructor.
        /// </summary>
        public MAtosMessage() : base ( ) { }
        //status, combined output
        public static readonly DCMessage.DeviceMessage 
            ExcmAtosNotReady = new DCMessage.DeviceMessage(DCMessage.eMessageCat.ExcMsg, "mATOS not ready", true),
        ErrResetTR = new DCMessage.DeviceMessage(DCMessage.eMessageCat.ErrMsg, "Reset TR", true),
        ErrResetMain = new DCMessage.DeviceMessage(DCMessage.eMessageCat.ErrMsg, "Reset Main", true),
        ExcBoardVersions = new DCMessage.DeviceMessage(DCMessage.eMessageCat.ExcMsg, "Boards does not match"),
        ErrFWVersions = new DCMessage.DeviceMessage(DCMessage.eMessageCat.ErrMsg, "Old FW Versions"),
        ExcWRProtect = new DCMessage.DeviceMessage(DCMessage.eMessageCat.ExcMsg, "Protect activated", true,
            "@devicemessage.protectActivated", "@devicemessage.empty"),
        InfoCalibWorking = new DCMessage.DeviceMessage(DCMessage.eMessageCat.InfoMsg, "Calibration started", true,
            "@devicemessage.calibStarted", ""),
        InfoShowMessageStop = new DCMessage.DeviceMessage(DCMessage.eMessageCat.InfoMsg, ""),
        InfoTestWorking = new DCMessage.DeviceMessage(DCMessage.eMessageCat.InfoMsg, "Test started"),
        InfoStartDRM = new DCMessage.DeviceMessage(DCMessage.eMessageCat.InfoMsg, "Start DRM"),
        LogResultMessage = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "LogResultMsg"),
        LogResultMessageText = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "LogResultMsg"),
        LogResultMessageNew = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "LogResultMsgNew"),
        LogResultMessageLast = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "LogResultMsgLast"),
        DataCalib = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "Calib data"),
        DataWR = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "WR data"),
        DataDemag = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "Demag"),
        InfoCalibEnd = new DCMessage.DeviceMessage(DCMessage.eMessageCat.InfoMsg, "Calibration end"),
        ErrMainNotCalibrated = new DCMessage.DeviceMessage(DCMessage.eMessageCat.ErrMsg, "Main not calibrated", true),
        InfoMainCalibrated = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "Main calibrated"),
        DataRelais = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "Relais,{0}"),
        NewSettingsAllowed = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "Measuring"),
        SendHeaderInfo = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "MH"),
        DataTrafo = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "Trafo"),
        DemagNotAllowed = new DCMessage.DeviceMessage(DCMessage.eMessageCat.ExcMsg, "Demag not allowed", true,
            "@devicemessage.demagNotAllowed", ""),
        ErrTempProbeMissing = new DCMessage.DeviceMessage(DCMessage.eMessageCat.ErrMsg, "Probe {1} missing", true,
            "@devicemessage.empty", "@devicemessage.tempProbeMissing"),
        DataKennzahl = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "Vectorgroup,{0},{1}"),
        DataTrafoDetect = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "TrafoDetect,{0},{1}"),
        DataSelectedVolt = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "TrafoVolt,{0},{1}"),
        WarnCheckConnection = new DCMessage.DeviceMessage(DCMessage.eMessageCat.InfoMsg, "Poor connection {0}", true,
            "@devicemessage.testSetup", "@devicemessage.poorConnection"),
        WarnDRMTrigMotorMissing = new DCMessage.DeviceMessage(DCMessage.eMessageCat.InfoMsg, "Motor Trigger missing {0}",
            true, "@devicemessage.drmMotorTriggerMissing.title", "@devicemessage.drmMotorTriggerMissing.text"),
        WarnDRMTrigDRMMissing = new DCMessage.DeviceMessage(DCMessage.eMessageCat.InfoMsg, "DRM Trigger missing {0}",
            true, "@devicemessage.drmDRMTriggerMissing.title", "@devicemessage.drmDRMTriggerMissing.text"),
        WarnCurrentProbeNotReady = new DCMessage.DeviceMessage(DCMessage.eMessageCat.WarnMsg, "Current Probe not Ready",
            true, "@devicemessage.currentProbeMissing.title", "@devicemessage.currentProbeMissing.text"),
        ErrCurrentProbeNotReady = new DCMessage.DeviceMessage(DCMessage.eMessageCat.ExcMsg, "Current Probe not Ready",
            true, "@devicemessage.currentProbeMissing.title", "@devicemessage.currentProbeMissing.text"),
        ErrTrafoDetectCheck = new DCMessage.DeviceMessage(DCMessage.eMessageCat.ErrMsg, "TrafoDetect Check {0}", true,
            "@trafodetect.title", "@trafodetect.check"),
        InfoTrafoDetectConn = new DCMessage.DeviceMessage(DCMessage.eMessageCat.InfoMsg,
            "TrafoDetect Connected Terminal {0}", true, "@trafodetect.title", "@trafodetect.terminalCon"),
        InfoTrafoDetectNotConn = new DCMessage.DeviceMessage(DCMessage.eMessageCat.InfoMsg,
            "TrafoDetect Not Connected Terminal {0}", true, "@trafodetect.title", "@trafodetect.terminalNotCon"),
        InfoTrafoDetectConEarth = new DCMessage.DeviceMessage(DCMessage.eMessageCat.InfoMsg,
            "TrafoDetect {0}-Side connected to Earth!", true, "@trafodetect.title", "@trafodetect.terminalConEarth"),
        ErrPSNotReady = new DCMessage.DeviceMessage(DCMessage.eMessageCat.ErrMsg, "WR PS Not Ready", true,
            "@devicemessage.warning", "@devicemessage.PSnotReady"),
        InfoDRMIncreaseCurrentInfo = new DCMessage.DeviceMessage(DCMessage.eMessageCat.InfoMsg,
            "For better results, please increase the test current!", true, "@drm.messages.increaseCurrent", ""),
        SelftestResultMessage = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "SelfTestResult"),
        DataComPortHostII = new DeviceMessage(eMessageCat.LogMsg, "ComPortHostII"),
        // status, subscribed output
        // part 1, requests
        QueryChangeTap = new DCMessage.DeviceMessage(DCMessage.eMessageCat.RequestMessage, "Move Tap", true, "Moving Tap", "Move Tap"),
        GUIDoChangeTap = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "Move Tap", true, "Moving Tap", "Move Tap"),
        // part 2, subscribed Messages
        DataTapInPosition = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "Tap In Position {0}", false),
        DataTapMoving = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "Tap moving {0}->{1} Time: {2}s", false),
        DataCurrentDisContinuity = new DCMessage.DeviceMessage(DCMessage.eMessageCat.LogMsg, "Current discontinuity moving Tap {0}->{1}", false);
    }
}
