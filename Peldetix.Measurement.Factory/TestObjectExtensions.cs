/*
 * Builds test plans for a test object, pairing winding 0 as the H side with each other winding as
 * the X side. Default plans get the default kind list and full plans the full list. Each kind is
 * created through MeasurementFactory, and kinds that give no method are left out.
 */
using Peldetix.MeasurementMethod;
using Peldetix.Measurement.DbModels;
using Peldetix.TestObject.DbModels;

namespace Peldetix.Measurement.Factory;

public static class TestObjectExtensions
{
    public static ICollection<TestPlan> CreateDefaultTestPlans(this TestObjectModel testObject, ICollection<LicenseOption> validOptions)
    {
        return CreateTestPlans(testObject, true, validOptions);
    }

    public static ICollection<TestPlan> CreateFullTestPlans(this TestObjectModel testObject, ICollection<LicenseOption> validOptions)
    {
        return CreateTestPlans(testObject, false, validOptions);
    }

    private static ICollection<TestPlan> CreateTestPlans(TestObjectModel testObject, bool onlyDefault, ICollection<LicenseOption> validOptions)
    {
        List<TestPlan> testPlans = [];
        // Example: WindingCount 3 gives plans (0,1) and (0,2); a count of 1 or less gives no
        // plans.
        for (int xSideWindingIndex = 1; xSideWindingIndex < testObject.WindingCount(); xSideWindingIndex++)
        {
            TestPlan testPlan = new()
            {
                HSideWindingIndex = 0,
                XSideWindingIndex = xSideWindingIndex
            };
            testPlans.Add(CreateTestPlan(testObject, onlyDefault, testPlan, validOptions));
        }

        return testPlans;
    }

    private static TestPlan CreateTestPlan(TestObjectModel testObject, bool onlyDefault, TestPlan testPlan, ICollection<LicenseOption> validOptions)
    {
        // The info is built per plan because the kind list can depend on the winding pair, as with
        // auto transformers.
        TestObject.TestObjectMethodInfo testObjectMethodInfo = TestObjectFactory.CreateTestObjectInfo(testObject, testPlan);
        List<MeasurementKind> measurementKinds = MeasurementFactory.GetMeasurementMethods(testObjectMethodInfo, onlyDefault);
        foreach (MeasurementKind measurementKind in measurementKinds)
        {
            MeasurementMethodBase? method = MeasurementFactory.CreateNewMethod(measurementKind, testObjectMethodInfo, validOptions);
            // CreateNewMethod returns null for kinds or test objects not activated; those are
            // skipped, so a plan may end up with no measurements.
            if (method != null)
            {
                testPlan.Measurements.Add(method);
            }
        }

        return testPlan;
    }
}
