/*
 * Checks license codes entered for the connected device and applies them to its rent-time store.
 * Generate decrypts each code with the device serial number; the result must match the fixed
 * signature and then splits into a license group and a 7-bit code. Codes 16-127 extend rent time
 * and can each be used once per group, tracked by LicenseCodeCheck. Lower codes grant full
 * licenses or trigger firmware actions. IsLicenseValid reports days and text per group. A single
 * instance is held in GetInstance, which stays null until CreateInstance runs.
 */
using System;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.License
{
    public class LicState
    {
        public int RemainingDays;
        public bool valid;
        public string Text;
    }

    public class Licenses
    {
        public enum eLicenseCommand
        {
            Today = 0x0000,
            UpdateRTC = 0x0001,
            UseDay_1 = 0x0002,
            UseDay_10 = 0x0003,
            // The codes License_Check_Code sends as numbers:
            FullLicense = 82,
            InitRentTime = 3917,
            ExtendRentTimeDay = 4713,
            MakeLicHash = 0x0004,
        }

        private readonly DeviceControlDev DC;
        private readonly RentTime rentTime;
        /// <summary>
        /// Each call replaces the shared instance, and the constructor also assigns GetInstance.
        /// </summary>
        public static void CreateInstance(DeviceControlDev dc) =>  GetInstance = new Licenses(dc);

        public static Licenses GetInstance { get; private set; }
        Licenses(DeviceControlDev dc)
        {
            DC = dc;
            rentTime = new RentTime(dc);
            GetInstance = this;
        }

        public LicState IsLicenseValid(eLicGroup grp)
        {
            // Groups ordered after DRM get no state, and the caller receives null.
            if (grp > eLicGroup.DRM)
                return null;
            var ls = new LicState
            {
                RemainingDays = rentTime.GetRemainingRentTime(grp),
                valid = rentTime.IsValidLicense(grp)
            };
            // 9999 days or more reads as Full and fewer than 1 as Expired. Groups other than
            // Firmware show "No" once the count drops below -30; Firmware never does.
            ls.Text = grp switch
            {
                eLicGroup.Firmware => (ls.RemainingDays < 1) switch
                {
                    true => "Expired",
                    _ => (ls.RemainingDays < 9999) switch
                    {
                        true => $"Remaining {ls.RemainingDays} days",
                        _ => "Full",
                    }
                },
                _ => (ls.RemainingDays < 1) switch
                {
                    true => (ls.RemainingDays < -30) switch
                    {
                        true => $"No",
                        _ => $"Expired",
                    },
                    _ => (ls.RemainingDays < 9999) switch
                    {
                        true => $"Remaining {ls.RemainingDays} days",
                        _ => "Full",
                    }
                }

            };
            return ls;
        }
        /// <summary>
        /// Wendet das OneTimeCode auf einen Fix für die Lizen an.
        /// </summary>
        /// <param name="group">Licenzgrupp</param>
        /// <param name="code">Lizenzcode (Diff Wert zu 'group')</param>
        /// <param name="Exec">Die Ausführende Function. Return (CheckLicenseResult) sov</param>
        /// <returns></returns>
        CheckLicenseResult CheckOneTimeCode(eLicGroup group, int code, Func<CheckLicenseResult> Exec)
        {
            // The bit is set and written back before Exec runs, so a code counts as used even if
            // its commands fail.
            var oneTimeCode = new LicenseCodeCheck(group, DC);
            oneTimeCode.ReadBulk();
            // Each code number has one bit in the group's map.
            if (oneTimeCode.CheckBit(code))
            {
                return CheckLicenseResult.KeyAlreadyUsed;
            }
            else
            {
                oneTimeCode.SetBit(code);
                oneTimeCode.WriteBulk();
                return Exec();
            }
        }        
        
        public LicResponse License_Check_Code(string LicCode)
        {

            // Text from the first '(' onward is dropped, so "1234567(x)" is checked as "1234567".
            if (LicCode.Contains("("))
            {
                LicCode = LicCode.Split('(')[0];
            }
            LicResponse lr = new LicResponse() { LicenseCodeIn = LicCode, SerialNumber = DC.Device.Equip.SN };

            var g = new Generate(0);
            var (result, RawValue) = g.Entschl_28Bit_Key(lr.LicenseCodeIn, lr.SerialNumber);
            lr.RawCode = (int)RawValue;

            // Any value other than the signature that MakeLicense packs by default rejects the
            // code, as happens when the text or the serial number differs.
            if (result != 98765)
            {
                lr.Result = CheckLicenseResult.Invalid;
                return lr;
            }

            // RawCode holds the 11 code bits: bits 7-10 are the group and bits 0-6 the code
            // number, 0 to 127.
            lr.Group = (eLicGroup)(lr.RawCode >> 7 & 0b1111);
            lr.Code = lr.RawCode & 0b_111_1111;

            lr.Result = CheckLicenseResult.Ok;

            // RentTimeInDays maps the code number to days: below 16 gives none, 16-31 give 365,
            // 32-63 give 90, 64-95 give 30 and 96-127 give 10.
            var (RtResult, days) = RentTimeInDays(lr);

            if (days > 0)
            {
                lr.Result = CheckOneTimeCode(lr.Group, lr.Code, () => { 
                    switch (lr.Group)
                    {
                        case eLicGroup.Firmware:
                        case eLicGroup.AHRT:
                        case eLicGroup.FRSL:
                        case eLicGroup.SCRC:
                        case eLicGroup.DRM:
                            // The value sent is group × 6924 + days; for example, 90 days for a
                            // group numbered 2 gives 13938.
                            rentTime.Command((eLicenseCommand)4713, ((int)lr.Group) * 6924 + days);
                            break;
                        case eLicGroup.TechPCK:
                            // TechPCK sends the extension under multipliers 1, 2 and 3 in one go.
                            rentTime.Command((eLicenseCommand)4713, (6924 * 1) + days);
                            rentTime.Command((eLicenseCommand)4713, (6924 * 2) + days);
                            rentTime.Command((eLicenseCommand)4713, (6924 * 3) + days);
                            break;
                        default:
                            break;
                    }
                    // The result names the extension granted, for example LicenseExtended_90.
                    return RtResult; });
            }
            else
            {
                // Codes 0-15 are not recorded in the bitmap, so apart from firmware codes 3 and 4
                // they can be entered again.
                switch (lr.Group)
                {
                    case eLicGroup.AHRT:
                        switch (lr.Code)
                        {
                            case 0:
                                rentTime.Command((eLicenseCommand)82, ((int)lr.Group));
                                lr.Result = CheckLicenseResult.FullLicense;
                                break;
                            default:
                                lr.Result = CheckLicenseResult.Invalid;
                                break;
                        }
                        break;
                    case eLicGroup.TechPCK:
                        switch (lr.Code)
                        {
                            case 0:
                                // TechPCK code 0 grants full licenses to AHRT, FRSL and SCRC
                                // rather than to its own group.
                                rentTime.Command((eLicenseCommand)82, ((int)eLicGroup.AHRT));
                                rentTime.Command((eLicenseCommand)82, ((int)eLicGroup.FRSL));
                                rentTime.Command((eLicenseCommand)82, ((int)eLicGroup.SCRC));
                                lr.Result = CheckLicenseResult.FullLicense;
                                break;
                            default:
                                lr.Result = CheckLicenseResult.Invalid;
                                break;
                        }
                        break;
                    case eLicGroup.FRSL:
                        switch (lr.Code)
                        {
                            case 0:
                                rentTime.Command((eLicenseCommand)82, ((int)lr.Group));
                                lr.Result = CheckLicenseResult.FullLicense;
                                break;
                            default:
                                lr.Result = CheckLicenseResult.Invalid;
                                break;
                        }
                        break;
                    case eLicGroup.SCRC:
                        switch (lr.Code)
                        {
                            case 0:
                                rentTime.Command((eLicenseCommand)82, ((int)lr.Group));
                                lr.Result = CheckLicenseResult.FullLicense;
                                break;
                            default:
                                lr.Result = CheckLicenseResult.Invalid;
                                break;
                        }
                        break;
                    case eLicGroup.DRM:
                        switch (lr.Code)
                        {
                            case 0:
                                rentTime.Command((eLicenseCommand)82, ((int)lr.Group));
                                lr.Result = CheckLicenseResult.FullLicense;
                                break;
                            default:
                                lr.Result = CheckLicenseResult.Invalid;
                                break;
                        }
                        break;
                    case eLicGroup.Firmware:
                        switch (lr.Code)
                        {
                            case 0:
                                rentTime.Command((eLicenseCommand)82, ((int)lr.Group));
                                lr.Result = CheckLicenseResult.FullLicense;
                                break;
                            case 1:
                                // Firmware code 1 sends InitRentTime with 0 and reports Ok; code 2
                                // only reports CalibDueDate and changes nothing.
                                rentTime.Command((eLicenseCommand)3917, 0);
                                lr.Result = CheckLicenseResult.Ok;
                                break;
                            case 2:
                                lr.Result = CheckLicenseResult.CalibDueDate;
                                break;
                            case 3:
                            case 4:
                                lr.Result = CheckOneTimeCode(eLicGroup.Firmware, lr.Code, () => { 
                                    // Each value is 6924 × n + 40 for n = 1 to 4, the same form as
                                    // group × 6924 + days above, with 40 as the days.
                                    rentTime.Command((eLicenseCommand)4713, 6964);
                                    rentTime.Command((eLicenseCommand)4713, 13888);
                                    rentTime.Command((eLicenseCommand)4713, 20812);
                                    rentTime.Command((eLicenseCommand)4713, 27736);
                                    return  CheckLicenseResult.Ok; });
                                break;

                            default:
                                lr.Result = CheckLicenseResult.Invalid;
                                break;
                        }
                        break;
                    default:
                        lr.Result = CheckLicenseResult.Invalid;
                        break;
                }
            }
            return lr;
        }


        /// <summary>
        /// Passes any command straight to the rent-time store and returns its result.
        /// </summary>
        public long Command(eLicenseCommand cmd, int value = 0) => rentTime.Command(cmd, value);

        (CheckLicenseResult, int) RentTimeInDays(LicResponse lic) => lic.Code switch
        {
            < 16 => (CheckLicenseResult.Ok, 0),
            < 32 => (CheckLicenseResult.LicenseExtended_365, 365),
            < 64 => (CheckLicenseResult.LicenseExtended_90, 90),
            < 96 => (CheckLicenseResult.LicenseExtended_30, 30),
            < 128 => (CheckLicenseResult.LicenseExtended_10, 10),
            _ => (CheckLicenseResult.Invalid, 0),
        };
    }
}
