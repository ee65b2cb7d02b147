/*
 * Checks the CIP customizations end to end by building resources directly, simulating once and
 * reading back their fields and schedules. Res makes a resource that is online from the shared
 * clock onward, with one activity for each (hours, quantity) pair. Its activity ids come from a
 * per-instance counter, which restarts for each test because xUnit creates a new instance per
 * test. Fields picks each field's type from its value's runtime type, and Run places all resources
 * in one department and sends one user touch. CleaningMinutes measures each activity's time beyond
 * its run span.
 */
using PT.Scheduler;
using PT.Transmissions;
using System;
using System.Linq;
using Xunit;

namespace TorviMex.Samples.CIP.Tests
{
    /// <summary>
    /// Each test builds a scenario through the stand-in, loads the three customizations and starts
    /// one simulation as a user would, as the example does.
    /// </summary>
    public class CipTests
    {
        private static readonly DateTime s_clock = new DateTime(2026, 1, 5, 6, 0, 0);
        /// <summary>
        /// Sixty minutes, stored as a double so that Fields gives it the DOUBLE type.
        /// </summary>
        private static readonly (string, object) s_hourOfCleaning = ("CIP Duration Minutes", 60d);
        private long m_nextActivityId = 1;

        private Resource Res(UserFieldList a_fields, params (double Hours, decimal Qty)[] a_activities)
        {
            Resource res = new Resource { UserFields = a_fields };
            res.ResourceCapacityIntervals.Add(new ResourceCapacityInterval(s_clock, DateTime.MaxValue));
            foreach ((double hours, decimal qty) in a_activities)
            {
                res.Activities.Add(new InternalActivity(m_nextActivityId++, TimeSpan.FromHours(hours), qty));
            }

            return res;
        }

        private static UserFieldList Fields(params (string Name, object Value)[] a_fields)
        {
            UserFieldList fields = new UserFieldList();
            foreach ((string name, object value) in a_fields)
            {
                // bool becomes BOOLEAN, double becomes DOUBLE, and anything else, such as the
                // decimals used for quantities, becomes FLOAT.
                fields.Add(new UserField(name, value, value is bool ? UserField.UDFTypes.TYPE__BOOLEAN
                    : value is double ? UserField.UDFTypes.TYPE__DOUBLE : UserField.UDFTypes.TYPE__FLOAT));
            }

            return fields;
        }

        private static void Run(params Resource[] a_resources)
        {
            ScenarioDetail sd = new ScenarioDetail { Clock = s_clock };
            Department dept = new Department();
            dept.Resources.AddRange(a_resources);
            Plant plant = new Plant();
            plant.Departments.Add(dept);
            sd.PlantManager.Add(plant);
            sd.LoadCustomizations(new EndOfSimulation(), new CipRequiredCapacity(), new Schedulability());
            sd.Process(new ScenarioTouchT { TransmissionSender = PTTransmissionBase.TransmissionSenderType.User });
        }

        private static double[] CleaningMinutes(Resource a_res)
        {
            // Placement ends an activity at its start plus run span plus any post-processing span,
            // so this difference is the cleaning added after each activity, in minutes.
            return a_res.Activities.Select(a => (a.ScheduledEndDate - a.ScheduledStartDate - a.ScheduledRunSpan).TotalMinutes).ToArray();
        }

        [Fact]
        public void SimulationGivesEveryResourceTheSixCipFields()
        {
            // bare starts with no field list at all, while set has one field whose value the
            // simulation must keep.
            Resource bare = Res(null, (1, 1));
            Resource set = Res(Fields(("CIP After Quantity", 5m)), (1, 1));
            Run(bare, set);
            (string, object)[] defaults =
            {
                ("CIP After Quantity", 0m), ("CIP After Run Hours", 0d), ("Qty Since Last CIP", 0m),
                ("Hrs Run Since Last CIP", 0d), ("CIP Duration Minutes", 0d), ("Enable CIP", false),
            };
            // The expected pairs fix the six names, their order and their value types: quantities
            // as decimals, hours and minutes as doubles, and the switch as false.
            Assert.Equal(defaults, bare.UserFields.Select(f => (f.Name, f.DataValue)));
            // The existing field keeps its place and its value, and the other five follow in the
            // default order.
            Assert.Equal(defaults.Skip(1).Prepend(("CIP After Quantity", 5m)), set.UserFields.Select(f => (f.Name, f.DataValue)));
        }

        [Fact]
        public void RunHoursCipCleansAfterTheBlockWhoseNextPassesTheLimit()
        {
            // 4 h carried: 7 h, then 5 h more would pass 10 h; restarted: 5 + 4 = 9 h, then 12 h more
            // would; the last block passes the limit alone but has no next block.
            Resource res = Res(Fields(("Enable CIP", true), ("CIP After Run Hours", 10d), ("Hrs Run Since Last CIP", 4d), s_hourOfCleaning),
                (3, 1), (5, 1), (4, 1), (12, 1));
            Run(res);
            // Cleaning, sixty minutes from s_hourOfCleaning, follows only the first and third
            // blocks.
            Assert.Equal(new double[] { 60, 0, 60, 0 }, CleaningMinutes(res));
        }

        [Fact]
        public void QuantityCipCleansAfterTheBlockWhoseNextPassesTheLimit()
        {
            // 30 carried: 80, then 40 more would pass 100; restarted: 40 + 60 reaches 100 without
            // passing it, 150 more would.
            Resource res = Res(Fields(("Enable CIP", true), ("CIP After Quantity", 100m), ("Qty Since Last CIP", 30m), ("CIP Duration Minutes", 30d)),
                (1, 50), (1, 40), (1, 60), (1, 150));
            Run(res);
            Assert.Equal(new double[] { 30, 0, 30, 0 }, CleaningMinutes(res));
        }

        [Fact]
        public void ActivityNeedingCleaningWaitsForIdleCapacityAcrossAnOfflineGap()
        {
            Resource byHours = Res(Fields(("Enable CIP", true), ("CIP After Run Hours", 2d), s_hourOfCleaning), (3, 1), (1, 1), (1, 1));
            Resource byQty = Res(Fields(("Enable CIP", true), ("CIP After Quantity", 10m), s_hourOfCleaning), (3, 8), (1, 5), (1, 5));
            foreach (Resource res in new[] { byHours, byQty })
            {
                // Each resource's open interval is replaced by two, leaving it offline for the
                // half hour from 4 h to 4.5 h.
                res.ResourceCapacityIntervals.Clear();
                res.ResourceCapacityIntervals.Add(new ResourceCapacityInterval(s_clock, s_clock.AddHours(4)));
                res.ResourceCapacityIntervals.Add(new ResourceCapacityInterval(s_clock.AddHours(4.5), DateTime.MaxValue));
            }

            // Both resources clean for an hour after the first job: by hours, 3 h and then 1 h
            // would pass 2 h; by quantity, 8 and then 5 would pass 10.
            Run(byHours, byQty);
            foreach (Resource res in new[] { byHours, byQty })
            {
                // The first job and its cleaning end at 4 h. Asked then, no capacity: retry an hour
                // later, where the half hour offline leaves a half hour short; retried after it. The
                // count restarts after that cleaning, so the third job reaches the limit without
                // passing it and follows at once.
                Assert.Equal(s_clock.AddHours(4), res.Activities[0].ScheduledEndDate);
                Assert.Equal(s_clock.AddHours(5.5), res.Activities[1].ScheduledStartDate);
                Assert.Equal(res.Activities[1].ScheduledEndDate, res.Activities[2].ScheduledStartDate);
            }
        }

        [Fact]
        public void CipStaysOffWithoutEnableOrExactlyOneThresholdOfItsType()
        {
            // Every resource has two 2 h jobs of 5 units each and an hour of cleaning. In turn,
            // the resources have the switch off, no switch, both thresholds, no threshold, and a
            // run-hours threshold given as a decimal, which Fields types as FLOAT.
            Resource[] resources =
            {
                Res(Fields(("Enable CIP", false), ("CIP After Run Hours", 1d), s_hourOfCleaning), (2, 5), (2, 5)),
                Res(Fields(("CIP After Run Hours", 1d), s_hourOfCleaning), (2, 5), (2, 5)),
                Res(Fields(("Enable CIP", true), ("CIP After Run Hours", 1d), ("CIP After Quantity", 1m), s_hourOfCleaning), (2, 5), (2, 5)),
                Res(Fields(("Enable CIP", true), s_hourOfCleaning), (2, 5), (2, 5)),
                Res(Fields(("Enable CIP", true), ("CIP After Run Hours", 1m), s_hourOfCleaning), (2, 5), (2, 5)),
            };
            Run(resources);
            foreach (Resource res in resources)
            {
                Assert.Equal(new double[] { 0, 0 }, CleaningMinutes(res));
                // Back-to-back starts show that nothing, not even a schedulability wait, delayed
                // the second job.
                Assert.Equal(res.Activities[0].ScheduledEndDate, res.Activities[1].ScheduledStartDate);
            }
        }
    }
}
