/*
 * Bundles the context of one measurement: the test object info, the inspection, and the test plan
 * and measurement method picked by index. It also offers shortcuts to their properties. The
 * constructor checks both indices and then keeps the selected plan and method objects, so the
 * indices only need to be valid at that moment. Attachment access depends on
 * InitializeAttachments. Until it runs, AttachmentProvider throws. AttachmentsId throws whenever
 * the measurement method has no attachments id.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;

namespace Peldetix.MeasurementMethod
{
    public class MeasurementInfo
    {
        public MeasurementInfo(TestObjectMethodInfo testObjectMethodInfo, InspectionModel inspection, int testPlanIndex, int measurementMethodIndex)
        {
            TestObjectMethodInfo = testObjectMethodInfo ?? throw new ArgumentNullException(nameof(testObjectMethodInfo));
            Inspection = inspection ?? throw new ArgumentNullException(nameof(inspection));

            // The index must lie within TestPlans. With two plans, 0 and 1 pass and 2 throws.
            if (testPlanIndex < 0 || testPlanIndex >= Inspection.TestPlans.Length) {
                throw new ArgumentOutOfRangeException(nameof(testPlanIndex));
            }

            TestPlanIndex = testPlanIndex;
            TestPlan = Inspection.TestPlans[testPlanIndex];

            // The same range rule applies to the chosen plan's Measurements. With three
            // measurements, indices 0 to 2 pass.
            if (measurementMethodIndex < 0 || measurementMethodIndex >= TestPlan.Measurements.Count) {
                throw new ArgumentOutOfRangeException(nameof(measurementMethodIndex));
            }

            MeasurementMethodIndex = measurementMethodIndex;
            MeasurementMethod = TestPlan.Measurements[measurementMethodIndex];
        }

        public TestObjectMethodInfo TestObjectMethodInfo { get; init; }
        public TestObjectModel TestObject => TestObjectMethodInfo.TestObject;
        public InspectionModel Inspection { get; init; }
        public int TestPlanIndex { get; init; }
        public TestPlan TestPlan { get; init; }
        public int MeasurementMethodIndex { get; init; }
        public MeasurementMethodBase MeasurementMethod { get; init; }
        public MeasurementKind MeasurementKind => MeasurementMethod.Kind;
        public int HSideWindingIndex => TestPlan.HSideWindingIndex;
        public int XSideWindingIndex => TestPlan.XSideWindingIndex;
        /// <summary>
        /// This throws instead of returning null, so callers need the id to have been set
        /// beforehand. InitializeAttachments sets it when a results id exists.
        /// </summary>
        public string AttachmentsId => MeasurementMethod.AttachmentsId ?? throw new InvalidOperationException("Attachment Id has not been set.");
        public IAttachmentProvider AttachmentProvider => _attachmentProvider ?? throw new InvalidOperationException("Attachment provider has not been initialized.");
        private IAttachmentProvider? _attachmentProvider;

        /// <summary>
        /// Call this before using AttachmentProvider. It writes into the shared MeasurementMethod,
        /// deriving an attachments id from ResultsId only when a results id exists and no
        /// attachments id does. An existing attachments id is kept, and calling this again replaces
        /// the provider.
        /// </summary>
        public void InitializeAttachments(IAttachmentProvider attachmentProvider)
        {
            _attachmentProvider = attachmentProvider;
            if (!string.IsNullOrWhiteSpace(MeasurementMethod.ResultsId) && string.IsNullOrWhiteSpace(MeasurementMethod.AttachmentsId)) {
                MeasurementMethod.AttachmentsId = ResultProviderBase.CreateAttachmentsDocumentId(MeasurementMethod.ResultsId);
            }
        }
    }
}
