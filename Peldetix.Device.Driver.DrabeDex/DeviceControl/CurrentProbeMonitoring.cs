/*
 * Checks that a current probe is present whenever the DRM configuration asks for Imotor mode.
 * Config turns monitoring on or off and reports an error at once, optionally throwing, if the
 * probe flag is false. Each instance also listens to the shared WR_CurrentProbeAvailable flag, so
 * any later change of that flag re-checks and sends a warning while the probe is missing.
 */
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.MAtosMessage;
using Peldetix.Device.Driver.DrabeDex.DRM;
using Peldetix.Device.Driver.Lib.DeviceControl;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.ExCept;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl;

public class CurrentProbeMonitoring {
  public bool Enabled { get; set; }

  public void Config(DRM_Config drm_config, bool ThrowExecption) {
    // A null configuration disables monitoring, so isProbeMissing then stays false whatever the
    // flag says.
    Enabled = drm_config != null && drm_config.DRM_Mode.Imotor;
    if (isProbeMissing()) {
      DeviceControlDev.GetInstance().SendInfo(ErrCurrentProbeNotReady);
      if (ThrowExecption)
        throw new ExcCurrentProbeMissing();
    }
  }

  /// <summary>
  /// The exact delegate added in the constructor is kept here so the finalizer can remove that same
  /// delegate from the shared flag.
  /// </summary>
  private readonly EventHandler<bool> onChange;

  /// <summary>
  /// The handler is tied to the shared flag but holds the instance only weakly, so an instance
  /// that is no longer used can be collected.
  /// </summary>
  public CurrentProbeMonitoring() {
    Enabled =  false;
    var self = new WeakReference<CurrentProbeMonitoring>(this);
    DeviceControlDev.MAtosFlgs.WR_CurrentProbeAvailable.OnChange += onChange = (s, e) => {
      if (self.TryGetTarget(out var m))
        m.WR_CurrentProbeAvailable_OnChange(s, e);
    };
  }
  /// <summary>
  /// Without this removal the shared flag would keep an ever-growing list of dead forwarding
  /// lambdas.
  /// </summary>
  ~CurrentProbeMonitoring() {
    DeviceControlDev.MAtosFlgs.WR_CurrentProbeAvailable.OnChange -= onChange;
  }

  private void WR_CurrentProbeAvailable_OnChange(object sender, bool e) {
    Check(WarnCurrentProbeNotReady);
  }

  public bool isProbeMissing() => Enabled && !DeviceControlDev.MAtosFlgs.WR_CurrentProbeAvailable.Value;
  public void Check(DCMessage.DeviceMessage msg) {
    if (isProbeMissing()) 
      DeviceControlDev.GetInstance().SendInfo(msg);
  }
}
