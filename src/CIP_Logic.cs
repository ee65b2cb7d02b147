/*
 * Inserts CIP time on resources whose user fields enable it, triggered either by a run-hours limit
 * or by a produced-quantity limit. At the end of a simulation, EndOfSimulation walks each
 * resource's scheduled blocks and records which activities cross the limit, together with the CIP
 * duration. It then queues a ScenarioTouchT transmission, and a flag makes the following
 * end-of-simulation call clear that record instead of rebuilding it. CipRequiredCapacity holds the
 * same dictionary by reference after RestoreReferences and turns each recorded entry into a
 * post-processing span. Schedulability separately holds back an activity that would cross the
 * limit until enough idle capacity precedes it to fit the CIP.
 */
using PT.Scheduler;
using PT.SchedulerDefinitions;
using PT.Transmissions;
using System;
using System.Collections.Generic;

namespace TorviMex.Samples.CIP
{
    /// <summary>
    /// End-of-simulation hook that builds the per-activity CIP map shared with CipRequiredCapacity
    /// and alternates between building and clearing it on successive calls.
    /// </summary>
    public class EndOfSimulation : PT.Scheduler.Simulation.Customizations.EndOfSimulationCustomization,
        ICustomizationRequiresInitialization
    {
        static string CampaignAttributeName = "Setup";

        public override string Name => "CIP Processing";
        public override string Description => "Part of the CIP Package.";

        /// <summary>
        /// Reads the code and setup span of the operation attribute named by CampaignAttributeName
        /// and pairs them in a tuple.
        /// </summary>
        internal static System.Tuple<string, TimeSpan> GetCampaignAttributes(InternalActivity a_act)
        {
            PTAttribute attr = a_act.Operation.Attributes.Find(CampaignAttributeName);
            return new Tuple<string, TimeSpan>(attr.Code, attr.SetupSpan);
        }

        private void BroadcastTimeAdjustment(ScenarioDetail a_sd, ScenarioBaseT a_t)
        {
            // The transmission is marked unsequenced and sent as PTSystem, then queued through
            // AddTransmissionsToProcess with a count of 1; the scenario and transmission
            // parameters are not read.
            ScenarioTouchT stT = new ScenarioTouchT();
            stT.sequenced = false;
            stT.TransmissionSender = PTTransmissionBase.TransmissionSenderType.PTSystem;
            AddTransmissionsToProcess(1, stT);
        }

        protected override void SimulationInitialization(ScenarioDetail a_sd,
            ScenarioDetail.SimulationType a_simulationType, ScenarioBaseT a_transmission)
        {
            // Runs before each simulation so every resource has all six CIP user fields before the
            // scheduling hooks read them.
            Utilities.InitializeUDFs(a_sd);
            CleanTransmissionsProcess();
        }

        private void DetermineActivityPostProcessing(Resource a_res)
        {
            // Only resources with CIP switched on and exactly one threshold set get any entries;
            // the type check below picks the counting mode.
            if (!Utilities.IsCipEnabled(a_res)) return;
            Utilities.ECipType type = Utilities.GetCipType(a_res);
            switch (type)
            {
                case Utilities.ECipType.Duration:
                    AddCipDurationProcessing(a_res);
                    break;
                case Utilities.ECipType.Qty:
                    AddCipQtyProcessing(a_res);
                    break;
                default:
                    break;
            }
        }

        private void AddCipDurationProcessing(Resource a_res)
        {
            // Starts the counter from the hours already run before the clock, taken from a user
            // field, so a CIP can fall before the limit is reached inside this schedule alone.
            ResourceBlockList.Node currentBlock = a_res.Blocks.First;
            TimeSpan hrsRun = Utilities.GetHrsRunBeforeClock(a_res);
            TimeSpan cipHrs = Utilities.GetCipHrs(a_res);
            TimeSpan cipDuration = Utilities.GetCipDuration(a_res);
            while (currentBlock != null)
            {
                InternalActivity current = currentBlock.Data.Batch.FirstActivity;
                hrsRun += current.ScheduledRunSpan;
                ResourceBlockList.Node nextBlock = currentBlock.Next;
                if (nextBlock != null)
                {
                    InternalActivity next = nextBlock.Data.Batch.FirstActivity;
                    // A CIP is placed after the current block when the next block would push the
                    // total past the limit. Example: start 2h, limit 8h, three 3h blocks: after
                    // block 1 the total is 5h and 5+3 is not above 8; after block 2 it is 8h and
                    // 8+3 = 11 exceeds 8, so block 2's activity gets the CIP and the count
                    // restarts; block 3 then counts 3h.
                    if (hrsRun + next.ScheduledRunSpan > cipHrs)
                    {
                        // Dictionary.Add throws if the id is already a key, so each activity may
                        // be recorded at most once per build; the map is cleared before each
                        // build.
                        m_activityPostProcessing.Add(current.Id, cipDuration);
                        // Resetting to zero means the next block's hours start a fresh interval,
                        // because the loop adds them on its next pass.
                        hrsRun = TimeSpan.Zero;
                    }
                }

                currentBlock = nextBlock;
            }
        }

        /// <summary>
        /// Same walk as AddCipDurationProcessing, counting RemainingQty of each block's first
        /// activity against the quantity limit instead of run hours.
        /// </summary>
        private void AddCipQtyProcessing(Resource a_res)
        {
            ResourceBlockList.Node currentBlock = a_res.Blocks.First;
            decimal qtyRun = Utilities.GetQtyProducedBeforeClock(a_res);
            decimal cipQty = Utilities.GetCipQty(a_res);
            TimeSpan cipDuration = Utilities.GetCipDuration(a_res);
            while (currentBlock != null)
            {
                InternalActivity current = currentBlock.Data.Batch.FirstActivity;
                qtyRun += current.RemainingQty;
                ResourceBlockList.Node nextBlock = currentBlock.Next;
                if (nextBlock != null)
                {
                    InternalActivity next = nextBlock.Data.Batch.FirstActivity;
                    // Strictly greater than: a next block that brings the total exactly to the
                    // limit does not trigger a CIP.
                    if (qtyRun + next.RemainingQty > cipQty)
                    {
                        m_activityPostProcessing.Add(current.Id, cipDuration);
                        qtyRun = 0.0m;
                    }
                }

                currentBlock = nextBlock;
            }
        }

        private void DetermineActivityPostProcessing(ScenarioDetail a_sd)
        {
            // Clear instead of a new dictionary keeps the instance that RestoreReferences handed
            // to CipRequiredCapacity valid.
            m_activityPostProcessing.Clear();
            foreach (Plant plant in a_sd.PlantManager)
            {
                foreach (Department dept in plant.Departments)
                {
                    foreach (Resource res in dept.Resources)
                    {
                        DetermineActivityPostProcessing(res);
                    }
                }
            }
        }

        protected override void EndOfSimulationCleanup(ScenarioDetail.SimulationType a_simType,
            ScenarioBaseT a_t, ScenarioDetail a_sd)
        {
            // The flag alternates: a call with it false builds the map and queues the touch
            // transmission, and the next call resets it and empties the map.
            if (!m_sendingTimeAdjustment)
            {
                m_sendingTimeAdjustment = true;

                DetermineActivityPostProcessing(a_sd);
                BroadcastTimeAdjustment(a_sd, a_t);
            }
            else
            {
                m_sendingTimeAdjustment = false;
                m_activityPostProcessing.Clear();
            }
        }

        /// <summary>
        /// Required by ICustomizationRequiresInitialization; no work is needed after creation.
        /// </summary>
        public void InitializeAfterCreation(ScenarioDetail a_sd)
        { }

        public void RestoreReferences(ScenarioDetail a_sd)
        {
            // Links to the scheduler customization only when it is a CipRequiredCapacity;
            // otherwise the map built here is not used for post-processing.
            if (a_sd.CustomizationInstances.SchedulerCustomization is CipRequiredCapacity sc)
            {
                m_requiredCapacityCust = sc;
                // Passes the dictionary by reference, so later Clear and Add calls here are seen
                // directly by CipRequiredCapacity.
                m_requiredCapacityCust.SetActivityPostProcessing(m_activityPostProcessing);
            }
        }

        /// <summary>
        /// True between the build pass and the clear pass of EndOfSimulationCleanup.
        /// </summary>
        private bool m_sendingTimeAdjustment = false;
        private CipRequiredCapacity m_requiredCapacityCust = null;

        /// <summary>
        /// Keyed by activity id; the value is the CIP duration applied as post-processing after
        /// that activity.
        /// </summary>
        private Dictionary<BaseId, TimeSpan> m_activityPostProcessing = new Dictionary<BaseId, TimeSpan>();
    }

    /// <summary>
    /// Names of the resource user fields that configure CIP, plus typed readers that fall back to
    /// zero when a field is missing or holds another type.
    /// </summary>
    class Utilities
    {
        internal static string EnableCipUdf = "Enable CIP";
        internal static string CipAfterQtyUdf = "CIP After Quantity";
        internal static string CipAfterRunHrsUdf = "CIP After Run Hours";
        internal static string CipDurationMinutesUdf = "CIP Duration Minutes";
        internal static string QtyProducedSinceLastCipUdf = "Qty Since Last CIP";
        internal static string HrsRunSinceLastCipUdf = "Hrs Run Since Last CIP";

        internal enum ECipType
        {
            Duration,
            Qty,
            Invalid,
        }

        /// <summary>
        /// Adds only missing fields, so values already set on a resource are kept. Defaults leave
        /// CIP disabled and both thresholds zero, which GetCipType reports as Invalid.
        /// </summary>
        internal static void InitializeUDFs(ScenarioDetail a_sd)
        {
            foreach (Resource res in a_sd.PlantManager.GetResourceList())
            {
                if (res.UserFields == null)
                {
                    res.UserFields = new UserFieldList();
                }
                if (res.UserFields.Find(CipAfterQtyUdf) == null)
                {
                    // Quantity fields are stored as decimal and hour or minute fields as double;
                    // the readers below match on exactly these types.
                    res.UserFields.Add(new UserField(CipAfterQtyUdf, decimal.Zero, UserField.UDFTypes.TYPE__FLOAT));
                }
                if (res.UserFields.Find(CipAfterRunHrsUdf) == null)
                {
                    res.UserFields.Add(new UserField(CipAfterRunHrsUdf, 0d, UserField.UDFTypes.TYPE__DOUBLE));
                }
                if (res.UserFields.Find(QtyProducedSinceLastCipUdf) == null)
                {
                    res.UserFields.Add(new UserField(QtyProducedSinceLastCipUdf, decimal.Zero, UserField.UDFTypes.TYPE__FLOAT));
                }
                if (res.UserFields.Find(HrsRunSinceLastCipUdf) == null)
                {
                    res.UserFields.Add(new UserField(HrsRunSinceLastCipUdf, 0d, UserField.UDFTypes.TYPE__DOUBLE));
                }
                if (res.UserFields.Find(CipDurationMinutesUdf) == null)
                {
                    res.UserFields.Add(new UserField(CipDurationMinutesUdf, 0d, UserField.UDFTypes.TYPE__DOUBLE));
                }
                if (res.UserFields.Find(EnableCipUdf) == null)
                {
                    res.UserFields.Add(new UserField(EnableCipUdf, false, UserField.UDFTypes.TYPE__BOOLEAN));
                }
            }
        }

        internal static bool IsCipEnabled(BaseResource a_res)
        {
            object val = a_res.UserFields?.Find(EnableCipUdf)?.DataValue;
            // Enabled needs both the flag set to true and a valid threshold setup; a missing field
            // or a non-bool value counts as disabled.
            if (val is bool b && b)
            {
                ECipType cipType = GetCipType(a_res);
                if (cipType != ECipType.Invalid)
                {
                    return true;
                }
            }

            return false;
        }

        internal static TimeSpan GetCipDuration(BaseResource a_res)
        {
            object val = a_res.UserFields?.Find(CipDurationMinutesUdf)?.DataValue;
            // A missing field or a value that is not a double yields zero, which gives a CIP of no
            // length.
            if (val is double d)
            {
                return TimeSpan.FromMinutes(d);
            }

            return TimeSpan.Zero;
        }

        internal static decimal GetCipQty(BaseResource a_res)
        {
            object val = a_res.UserFields?.Find(CipAfterQtyUdf)?.DataValue;
            if (val is decimal d)
            {
                return d;
            }

            return 0.0m;
        }

        internal static TimeSpan GetCipHrs(BaseResource a_res)
        {
            object val = a_res.UserFields?.Find(CipAfterRunHrsUdf)?.DataValue;
            if (val is double d)
            {
                return TimeSpan.FromHours(d);
            }

            return TimeSpan.Zero;
        }

        public static ECipType GetCipType(BaseResource a_res)
        {
            // Exactly one threshold must be non-zero: both set or both zero is Invalid, a quantity
            // alone gives Qty, and hours alone gives Duration. Negative values count as set.
            decimal cipQty = GetCipQty(a_res);
            TimeSpan cipHrs = GetCipHrs(a_res);
            if (cipQty != 0 && cipHrs != TimeSpan.Zero)
            {
                return ECipType.Invalid;
            }
            else if (cipQty == 0 && cipHrs == TimeSpan.Zero)
            {
                return ECipType.Invalid;
            }
            else if (cipQty != 0)
            {
                return ECipType.Qty;
            }

            return ECipType.Duration;
        }

        public static decimal GetQtyProducedBeforeClock(BaseResource a_res)
        {
            object val = a_res.UserFields?.Find(QtyProducedSinceLastCipUdf)?.DataValue;
            if (val is decimal d)
            {
                return d;
            }

            return 0.0m;
        }

        public static TimeSpan GetHrsRunBeforeClock(BaseResource a_res)
        {
            object val = a_res.UserFields?.Find(HrsRunSinceLastCipUdf)?.DataValue;
            if (val is double d)
            {
                return TimeSpan.FromHours(d);
            }

            return TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Applies the CIP span recorded by EndOfSimulation as the post-processing span of matching
    /// activities during capacity calculation.
    /// </summary>
    public class CipRequiredCapacity : PT.Scheduler.Simulation.Customizations.RequiredCapacityCustomization
    {
        /// <summary>
        /// Empty until SetActivityPostProcessing replaces it with EndOfSimulation's shared
        /// dictionary; until then no activity is changed.
        /// </summary>
        private Dictionary<BaseId, TimeSpan> m_activityPostProcessing = new Dictionary<BaseId, TimeSpan>();

        public override string Name => "CIP Package";

        public override string Description => "Enables CIP based on time or quantity of production.";

        protected override void AfterRequiredCapacityCalculation(BaseActivity a_activity, BaseResource a_resource, PT.Scheduler.Simulation.Customizations.RequiredCapacityChangeHelper a_rc, long a_startTicks)
        {
            base.AfterRequiredCapacityCalculation(a_activity, a_resource, a_rc, a_startTicks);
            // Activities not in the map keep whatever post-processing the base calculation
            // produced.
            if (m_activityPostProcessing.TryGetValue(a_activity.Id, out TimeSpan postProcSpan))
            {
                a_rc.RequiredCapacityChanger.PostProcessingSpan = new PT.Scheduler.Simulation.RequiredSpan(postProcSpan.Ticks, false);
            }
        }

        internal void SetActivityPostProcessing(Dictionary<BaseId, TimeSpan> a_activityPostProcessing)
        {
            m_activityPostProcessing = a_activityPostProcessing;
        }
    }

    /// <summary>
    /// Delays an activity that would push a CIP-enabled resource past its limit until the idle time
    /// since the last scheduled block can hold the CIP.
    /// </summary>
    public class Schedulability : PT.Scheduler.Simulation.Customizations.SchedulabilityCustomization
    {
        public override string Name => "CIP Scheduling";
        public override string Description => "Part of the CIP Package.";

        private InternalActivity GetLastScheduledActivity(Resource a_res)
        {
            // Returns null when the resource has no blocks yet.
            return a_res.Blocks.Last?.Data.Batch.FirstActivity;
        }

        protected override bool IsSchedulable(PT.Scheduler.ScenarioDetail a_sd,
            PT.Scheduler.ScenarioDetail.SimulationType a_simType, long a_clock,
            long a_simulationClock, BaseResource a_res,
            BaseActivity a_activity, PT.Scheduler.SchedulableInfo a_schedulableInfo,
            out long o_postEventTime)
        {
            // -1 is the output whenever the activity is accepted; only a rejection sets a real
            // time.
            o_postEventTime = -1;
            InternalActivity act = a_activity as InternalActivity;
            Resource res = a_res as Resource;
            InternalActivity lastAct = GetLastScheduledActivity(res);
            // With nothing scheduled yet there is no gap to check, and the Verify methods rely on
            // this early return for a non-null last activity.
            if (lastAct == null)
            {
                return true;
            }

            if (!Utilities.IsCipEnabled(res))
            {
                return true;
            }

            switch (Utilities.GetCipType(res))
            {
                case Utilities.ECipType.Duration:
                    return VerifyDurationCip(res, act, a_simulationClock, out o_postEventTime);
                case Utilities.ECipType.Qty:
                    return VerifyQtyCip(res, act, a_simulationClock, out o_postEventTime);
                default:
                    break;
            }

            return true;
        }

        /// <summary>
        /// Replays the AddCipDurationProcessing walk without recording, so hrsRun ends as the hours
        /// since the last CIP point at the end of the current schedule.
        /// </summary>
        private bool VerifyDurationCip(Resource a_res, InternalActivity a_act, long a_simulationClock, out long o_postEventTime)
        {
            o_postEventTime = -1;
            ResourceBlockList.Node currentBlock = a_res.Blocks.First;
            TimeSpan hrsRun = Utilities.GetHrsRunBeforeClock(a_res);
            TimeSpan cipHrs = Utilities.GetCipHrs(a_res);
            TimeSpan cipDuration = Utilities.GetCipDuration(a_res);
            while (currentBlock != null)
            {
                InternalActivity current = currentBlock.Data.Batch.FirstActivity;
                hrsRun += current.ScheduledRunSpan;
                ResourceBlockList.Node nextBlock = currentBlock.Next;
                if (nextBlock != null)
                {
                    InternalActivity next = nextBlock.Data.Batch.FirstActivity;
                    if (hrsRun + next.ScheduledRunSpan > cipHrs)
                    {
                        hrsRun = TimeSpan.Zero;
                    }
                }
                currentBlock = nextBlock;
            }

            // When the candidate would cross the limit, a CIP must fit between the last block's
            // end and the simulation clock, whose ticks are read as a DateTime.
            if (hrsRun + a_act.ScheduledRunSpan > cipHrs)
            {
                InternalActivity lastAct = GetLastScheduledActivity(a_res);
                TimeSpan availCap = a_res.ResourceCapacityIntervals
                    .GetTotalSchedulableCapacityBetweenDates(lastAct.ScheduledEndDate, new DateTime(a_simulationClock));
                if (availCap >= cipDuration)
                {
                    return true;
                }
                else
                {
                    // Rejects and reports the clock moved by the shortfall. Example: a 60 minute
                    // CIP with 20 minutes of schedulable capacity gives the clock plus 40 minutes
                    // in ticks.
                    o_postEventTime = a_simulationClock + (cipDuration - availCap).Ticks;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Quantity form of VerifyDurationCip: identical replay and gap test, with RemainingQty in
        /// place of ScheduledRunSpan and the quantity limit in place of hours.
        /// </summary>
        private bool VerifyQtyCip(Resource a_res, InternalActivity a_act, long a_simulationClock, out long o_postEventTime)
        {
            o_postEventTime = -1;
            ResourceBlockList.Node currentBlock = a_res.Blocks.First;
            decimal qtyRun = Utilities.GetQtyProducedBeforeClock(a_res);
            decimal cipQty = Utilities.GetCipQty(a_res);
            TimeSpan cipDuration = Utilities.GetCipDuration(a_res);
            while (currentBlock != null)
            {
                InternalActivity current = currentBlock.Data.Batch.FirstActivity;
                qtyRun += current.RemainingQty;

                ResourceBlockList.Node nextBlock = currentBlock.Next;
                if (nextBlock != null)
                {
                    InternalActivity next = nextBlock.Data.Batch.FirstActivity;
                    if (qtyRun + next.RemainingQty > cipQty)
                    {
                        qtyRun = 0.0m;
                    }
                }

                currentBlock = nextBlock;
            }

            if (qtyRun + a_act.RemainingQty > cipQty)
            {
                InternalActivity lastAct = GetLastScheduledActivity(a_res);
                TimeSpan availCap = a_res.ResourceCapacityIntervals
                    .GetTotalSchedulableCapacityBetweenDates(lastAct.ScheduledEndDate, new DateTime(a_simulationClock));
                // Accepted when the available gap is at least the CIP duration, including a zero
                // duration when that field is unset.
                if (availCap >= cipDuration)
                {
                    return true;
                }
                else
                {
                    o_postEventTime = a_simulationClock + (cipDuration - availCap).Ticks;
                    return false;
                }
            }

            return true;
        }
    }
}
