/*
 * Decides which measurement kinds and test object kinds are enabled, and uses that to choose and
 * build the measurement methods for a test plan. Initialize registers the Minit Atos profile and
 * lets MethodFactory and TestObjectFactory configure themselves. GetMeasurementMethods picks a
 * kind list by the runtime type of the test object method info, then intersects it with
 * ActivatedMeasurements. CreateNewMethod checks both activated lists again before handing the kind
 * to the factory that MethodFactory resolves. A kind that a per-type list offers but that is not
 * activated (MbButterfly here) never reaches a plan.
 */
using Peldetix.Common;
using Peldetix.Measurement.DbModels;
using Peldetix.Measurement.Dtos;
using Peldetix.TestObject;
using Peldetix.TestObject.PowerTransformer;
using Peldetix.TestObject.AutoTransformer;
using Peldetix.TestObject.PhaseShiftingTransformer;
using Peldetix.TestObject.DbModels;

namespace Peldetix.Measurement.Factory
{
    public class MeasurementFactory
    {
        /// <summary>
        /// Gate used by FilterNotActivatedMeasurements and CreateNewMethod; a kind missing here is
        /// never offered or built by this class, even if MethodFactory has a factory for it.
        /// </summary>
        internal static readonly List<MeasurementKind> ActivatedMeasurements =
        [
            MeasurementKind.MB,
            MeasurementKind.MbPhaseShift,

            MeasurementKind.WindingResistance,

            MeasurementKind.TrRatio,
            MeasurementKind.TrPhaseShift,

            MeasurementKind.Demagnetization,

            MeasurementKind.WrInterval,

            MeasurementKind.FRSL,

            MeasurementKind.WRA,

            MeasurementKind.SciShortCircuitImpedance,
            MeasurementKind.TurnsRatioPst,
            MeasurementKind.WrpsResistance,

            MeasurementKind.DynamicResistanceMeasurement,

            MeasurementKind.HeatRunTest,
        ];

        /// <summary>
        /// Test object kinds outside this list get an empty kind list from GetMeasurementMethods
        /// and a null method from CreateNewMethod.
        /// </summary>
        internal static readonly List<TestObjectKind> ActivatedTestObjects =
        [
            TestObjectKind.PowerTransformer,
            TestObjectKind.AutoTransformer,
            TestObjectKind.PhaseShiftingTransformer
        ];

        /// <summary>
        /// Initialize adds only this profile to ProfileDto.AvailableProfiles; the other two
        /// profiles below are public but not registered in this class.
        /// </summary>
        public static readonly ProfileDto MinitAtosProfile = new()
        {
            Name = "Minit Atos",
            MinWindingIndex = 0,
            MaxWindingIndex = 2,
            Capabilities =
            [
                new CapabilityDto(0,1,0,0),
                new CapabilityDto(1,0,2,0),
                new CapabilityDto(0,0,4,1)
            ]
        };
        public static readonly ProfileDto TurnsRatioProfile = new()
        {
            Name = "TurnsRatio",
            MinWindingIndex = 0,
            MaxWindingIndex = 2,
            Capabilities =
            [
                new CapabilityDto(0,0,2,0),
                new CapabilityDto(0,0,4,1)
            ]
        };
        public static readonly ProfileDto WindingResistanceProfile = new()
        {
            Name = "WindingResistance",
            MinWindingIndex = 0,
            MaxWindingIndex = 2,
            Capabilities =
            [
                new CapabilityDto(0,1,0,0)
            ]
        };
        /// <summary>
        /// Intersect keeps the input order and drops duplicates and non-activated kinds, e.g.
        /// [TrRatio, MbButterfly, TrRatio] gives [TrRatio].
        /// </summary>
        public static List<MeasurementKind> FilterNotActivatedMeasurements(IEnumerable<MeasurementKind> measurementKinds)
        {
            return measurementKinds.Intersect(ActivatedMeasurements).ToList();
        }

        /// <summary>
        /// Method factory types come first, then test object types.
        /// </summary>
        public static List<Type> GetOpenApiKnownTypes()
        {
            List<Type> types = [];
            types.AddRange(MethodFactory.GetOpenApiKnownTypes());
            types.AddRange(TestObjectFactory.GetOpenApiKnownTypes());
            return types;
        }

        public static void Initialize()
        {
            ProfileDto.AvailableProfiles.Add(MinitAtosProfile);
            MethodFactory.ConfigureMeasurements();
            TestObjectFactory.ConfigureTestObjects();
        }

        public static MeasurementMethodBase? CreateNewMethod(MeasurementKind kind, TestObjectMethodInfo testObjectMethodInfo,ICollection<MeasurementMethod.LicenseOption> validOptions)
        {
            // Returns null rather than throwing, so callers such as CreateTestPlan can skip kinds
            // that are switched off.
            if (!ActivatedMeasurements.Contains(kind) || !ActivatedTestObjects.Contains(testObjectMethodInfo.TestObject.Kind))
            {
                return null;
            }
            // Variant kinds like MbPhaseShift resolve to their base factory; a kind with no
            // factory throws ArgumentOutOfRangeException.
            var methodFactory = MethodFactory.GetMeasurementMethodFactory(kind);
            return methodFactory.CreateNewMethod(testObjectMethodInfo,validOptions);
        }

        public static MeasurementMethod.MeasurementInfo CreateMeasurementInfo(TestObjectModel testObject, InspectionModel inspection, int testPlanIndex, int measurementMethodIndex)
        {
            // The test object info is built for the plan at testPlanIndex, because the offered
            // methods can depend on the plan's winding pair.
            var testPlan = inspection.TestPlans[testPlanIndex];
            var testObjectInfo = TestObjectFactory.CreateTestObjectInfo(testObject,testPlan);
            return new MeasurementMethod.MeasurementInfo(testObjectInfo, inspection, testPlanIndex, measurementMethodIndex);
        }
        internal static List<MeasurementKind> GetMeasurementMethods(TestObjectMethodInfo testObjectMethodInfo, bool onlyDefault)
        {
            if (!ActivatedTestObjects.Contains(testObjectMethodInfo.TestObject.Kind))
            {
                return [];
            }

            // An info type with no case yields an empty list. Example for a phase shifting
            // transformer with onlyDefault false: [MbPhaseShift, MbButterfly, TrRatio] filters to
            // [MbPhaseShift, TrRatio].
            var result = testObjectMethodInfo switch
            {
                PowerTransformerMethodInfo methodInfo => GetPowerTransformerMeasurementMethods(onlyDefault, methodInfo),
                AutoTransformerMethodInfo methodInfo => GetAutoTransformerMeasurementMethods(onlyDefault, methodInfo),
                PhaseShiftingTransformerMethodInfo methodInfo => GetPhaseShiftingTransformerMeasurementMethods(onlyDefault, methodInfo),
                _ => []
            };

            return FilterNotActivatedMeasurements(result);
        }

        private static List<MeasurementKind> GetPowerTransformerMeasurementMethods(bool onlyDefault, PowerTransformerMethodInfo methodInfo)
        {
            List<MeasurementKind> result = [];
            // A phase shift picks the MbPhaseShift variant in place of plain MB, so a plan gets
            // one magnetic balance kind, not both.
            result.Add(methodInfo.HasPhaseShift ? MeasurementKind.MbPhaseShift : MeasurementKind.MB);
            result.Add(MeasurementKind.WindingResistance);
            result.Add(MeasurementKind.TrRatio);

            // The default set is the first three kinds; the full set appends the rest after them.
            if(onlyDefault)
            {
                return result;
            }

            result.Add(MeasurementKind.TrPhaseShift);
            result.Add(MeasurementKind.WrInterval);
            result.Add(MeasurementKind.Demagnetization);
            result.Add(MeasurementKind.FRSL);
            result.Add(MeasurementKind.SciShortCircuitImpedance);
            result.Add(MeasurementKind.HeatRunTest);
            return result;
        }

        private static List<MeasurementKind> GetAutoTransformerMeasurementMethods(bool onlyDefault, AutoTransformerMethodInfo methodInfo)
        {
            List<MeasurementKind> result = [];
            // This one check swaps WindingResistance for WRA and also leaves out TrPhaseShift in
            // the full set.
            bool isAutoTransformerTestPlan = AutoTransformerHelpers.IsAutoTransformerTestPlan(methodInfo);

            result.Add(MeasurementKind.MB);
            result.Add(isAutoTransformerTestPlan ? MeasurementKind.WRA : MeasurementKind.WindingResistance);
            result.Add(MeasurementKind.TrRatio);

            if(onlyDefault)
            {
                return result;
            }

            if(!isAutoTransformerTestPlan)
            {
                result.Add(MeasurementKind.TrPhaseShift);
            }
            result.Add(MeasurementKind.WrInterval);
            result.Add(MeasurementKind.Demagnetization);
            result.Add(MeasurementKind.FRSL);
            return result;
        }

        private static List<MeasurementKind> GetPhaseShiftingTransformerMeasurementMethods(bool onlyDefault, PhaseShiftingTransformerMethodInfo methodInfo)
        {
            List<MeasurementKind> result = [];
            result.Add(MeasurementKind.MbPhaseShift);

            if(onlyDefault)
            {
                return result;
            }

            // MbButterfly is not in ActivatedMeasurements, so the filter in GetMeasurementMethods
            // removes it.
            result.Add(MeasurementKind.MbButterfly);
            result.Add(MeasurementKind.TrRatio);
            return result;
        }
    }
}
