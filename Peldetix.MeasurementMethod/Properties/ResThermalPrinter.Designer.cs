namespace Peldetix.MeasurementMethod.Properties
{


    /// <summary>
    ///   Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
    /// </summary>
    // Diese Klasse wurde von der StronglyTypedResourceBuilder automatisch generiert
    // -Klasse über ein Tool wie ResGen oder Visual Studio automatisch generiert.
    // Um einen Member hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen Sie dann ResGen
    // mit der /str-Option erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public partial class ResThermalPrinter
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ResThermalPrinter()
        {
        }

        /// <summary>
        ///   Gibt die zwischengespeicherte ResourceManager-Instanz zurück, die von dieser Klasse verwendet wird.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new("Peldetix.MeasurementMethod.Properties.ResThermalPrinter", typeof(ResThermalPrinter).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Überschreibt die CurrentUICulture-Eigenschaft des aktuellen Threads für alle
        ///   Ressourcenzuordnungen, die diese stark typisierte Ressourcenklasse verwenden.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Built similiert.
        /// </summary>
        public static string PrtRep_Thermal_Built
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Built", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Conn ähnlich ist.
        /// </summary>
        public static string PrtRep_Thermal_Conn
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Conn", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Date ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Date
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Date", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Dev ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Dev
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Dev", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DM_EndRem ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DM_EndRem
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DM_EndRem", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DM_InitialRem ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DM_InitialRem
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DM_InitialRem", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DM_IStart ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DM_IStart
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DM_IStart", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DM_MaxFlux ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DM_MaxFlux
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DM_MaxFlux", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DM_MaxRFlux ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DM_MaxRFlux
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DM_MaxRFlux", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DM_Phase ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DM_Phase
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DM_Phase", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DM_Steps ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DM_Steps
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DM_Steps", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DRM_Idrop ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DRM_Idrop
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DRM_Idrop", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DRM_ITest ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DRM_ITest
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DRM_ITest", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DRM_Motor_ACycle ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DRM_Motor_ACycle
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DRM_Motor_ACycle", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DRM_Motor_ASec ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DRM_Motor_ASec
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DRM_Motor_ASec", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DRM_Motor_Inrush ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DRM_Motor_Inrush
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DRM_Motor_Inrush", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DRM_Motor_TDelay ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DRM_Motor_TDelay
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DRM_Motor_TDelay", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DRM_Motor_TMotor ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DRM_Motor_TMotor
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DRM_Motor_TMotor", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DRM_Settings_Connection ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DRM_Settings_Connection
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DRM_Settings_Connection", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DRM_Settings_Side ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DRM_Settings_Side
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DRM_Settings_Side", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DRM_Settings_TestCurrent ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DRM_Settings_TestCurrent
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DRM_Settings_TestCurrent", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DRM_Slope ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DRM_Slope
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DRM_Slope", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DRM_Tdrm ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DRM_Tdrm
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DRM_Tdrm", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DRM_Title_Drm ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DRM_Title_Drm
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DRM_Title_Drm", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DRM_Title_Motor ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DRM_Title_Motor
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DRM_Title_Motor", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DRM_Transition ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DRM_Transition
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DRM_Transition", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.DRM_Transition_Label ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_DRM_Transition_Label
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_DRM_Transition_Label", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Freq ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Freq
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Freq", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.FrequencyResponseOfStrayLosses ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_FrequencyResponseOfStrayLosses
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_FrequencyResponseOfStrayLosses", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Itest ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Itest
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Itest", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Loc ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Loc
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Loc", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Manu ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Manu
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Manu", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.MaxRatedPower ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_MaxRatedPower
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_MaxRatedPower", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.MB_TCI ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_MB_TCI
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_MB_TCI", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Meas ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Meas
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Meas", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Name ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Name
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Name", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Oper ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Oper
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Oper", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Phase ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Phase
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Phase", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Rem ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Rem
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Rem", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.ShortCircuitImpedance ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_ShortCircuitImpedance
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_ShortCircuitImpedance", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.SN ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_SN
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_SN", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Std ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Std
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Std", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Time ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Time
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Time", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Title ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Title
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Title_diff ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Title_diff
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Title_diff", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Title_DM ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Title_DM
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Title_DM", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Title_DRM ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Title_DRM
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Title_DRM", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Title_FRSL_corrected ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Title_FRSL_corrected
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Title_FRSL_corrected", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Title_FRSL_inductance ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Title_FRSL_inductance
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Title_FRSL_inductance", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Title_FRSL_measured ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Title_FRSL_measured
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Title_FRSL_measured", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Title_HRT ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Title_HRT
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Title_HRT", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Title_MB ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Title_MB
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Title_MB", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Title_TR_abs ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Title_TR_abs
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Title_TR_abs", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Title_TR_Testcondition ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Title_TR_Testcondition
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Title_TR_Testcondition", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Title_VR_abs ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Title_VR_abs
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Title_VR_abs", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Title_WR_corrected ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Title_WR_corrected
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Title_WR_corrected", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Title_WR_measured ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Title_WR_measured
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Title_WR_measured", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Title_WR_Testcondition ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Title_WR_Testcondition
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Title_WR_Testcondition", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Title_WRI ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Title_WRI
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Title_WRI", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.TR_Limits ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_TR_Limits
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_TR_Limits", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Turnsratio ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Turnsratio
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Turnsratio", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Type ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Type
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Type", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.Utest ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_Utest
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_Utest", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.ValuesCorrectedToTemp ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_ValuesCorrectedToTemp
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_ValuesCorrectedToTemp", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.VG ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_VG
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_VG", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.WindingResistance ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_WindingResistance
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_WindingResistance", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.WR_material ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_WR_material
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_WR_material", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.WR_TapCahnger ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_WR_TapCahnger
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_WR_TapCahnger", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.WR_TempActive ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_WR_TempActive
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_WR_TempActive", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.WR_TempRef ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_WR_TempRef
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_WR_TempRef", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.WRCommon ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_WRCommon
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_WRCommon", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.WRH ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_WRH
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_WRH", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.WRHX ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_WRHX
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_WRHX", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.WRInline ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_WRInline
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_WRInline", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.WRSerie ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_WRSerie
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_WRSerie", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.WRX ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_WRX
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_WRX", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.WSPrim ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_WSPrim
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_WSPrim", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.WSSec ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_WSSec
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_WSSec", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Reporting.WSTert ähnelt.
        /// </summary>
        public static string PrtRep_Thermal_WSTert
        {
            get
            {
                return ResourceManager.GetString("PrtRep_Thermal_WSTert", resourceCulture);
            }
        }
    }
}
