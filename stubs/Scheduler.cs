// Plain stand-in for the scheduler host's assemblies, written from what src/ calls. It is not the
// host: it holds a scenario's resources and activities and places them one after another.
using PT.Scheduler.Simulation.Customizations;
using PT.SchedulerDefinitions;
using PT.Transmissions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PT.SchedulerDefinitions
{
    /// <summary>
    /// Identifies an object; ids of equal value are equal.
    /// </summary>
    public readonly record struct BaseId(long Value);
}

namespace PT.Transmissions
{
    public class PTTransmissionBase
    {
        public enum TransmissionSenderType
        {
            PTSystem,
            User,
        }

        public TransmissionSenderType TransmissionSender { get; set; }
    }

    public class ScenarioBaseT : PTTransmissionBase
    {
    }

    /// <summary>
    /// Asks the scenario to simulate again.
    /// </summary>
    public class ScenarioTouchT : ScenarioBaseT
    {
        public bool sequenced;
    }
}

namespace PT.Scheduler
{
    public class UserField
    {
        public enum UDFTypes
        {
            TYPE__FLOAT,
            TYPE__DOUBLE,
            TYPE__BOOLEAN,
        }

        public UserField(string a_name, object a_dataValue, UDFTypes a_udfType)
        {
            Name = a_name;
            DataValue = a_dataValue;
            UDFType = a_udfType;
        }

        public string Name { get; }
        public object DataValue { get; }
        public UDFTypes UDFType { get; }
    }

    public class UserFieldList : List<UserField>
    {
        /// <summary>
        /// The field of that name, or null.
        /// </summary>
        public UserField Find(string a_name) => Find(f => f.Name == a_name);
    }

    public record PTAttribute(string Name, string Code, TimeSpan SetupSpan);

    public class AttributeList : List<PTAttribute>
    {
        /// <summary>
        /// The attribute of that name, or null.
        /// </summary>
        public PTAttribute Find(string a_name) => Find(a => a.Name == a_name);
    }

    public class InternalOperation
    {
        public AttributeList Attributes { get; } = new AttributeList();
    }

    public class BaseActivity
    {
        public BaseId Id { get; protected set; }
    }

    public class InternalActivity : BaseActivity
    {
        public InternalActivity(long a_id, TimeSpan a_runSpan, decimal a_qty)
        {
            Id = new BaseId(a_id);
            ScheduledRunSpan = a_runSpan;
            RemainingQty = a_qty;
        }

        public InternalOperation Operation { get; } = new InternalOperation();
        public TimeSpan ScheduledRunSpan { get; }
        public decimal RemainingQty { get; }
        public bool Scheduled { get; internal set; }
        public DateTime ScheduledStartDate { get; internal set; }
        public DateTime ScheduledEndDate { get; internal set; }
    }

    public class Batch
    {
        internal Batch(InternalActivity a_activity)
        {
            FirstActivity = a_activity;
        }

        public InternalActivity FirstActivity { get; }
    }

    public class ResourceBlock
    {
        internal ResourceBlock(InternalActivity a_activity)
        {
            Batch = new Batch(a_activity);
        }

        public Batch Batch { get; }
    }

    /// <summary>
    /// The blocks scheduled on a resource, in time order.
    /// </summary>
    public class ResourceBlockList
    {
        public class Node
        {
            public ResourceBlock Data { get; internal set; }
            public Node Next { get; internal set; }
        }

        public Node First { get; private set; }
        public Node Last { get; private set; }

        internal void Add(ResourceBlock a_block)
        {
            Node node = new Node { Data = a_block };
            if (Last == null)
            {
                First = node;
            }
            else
            {
                Last.Next = node;
            }

            Last = node;
        }

        internal void Clear()
        {
            First = null;
            Last = null;
        }
    }

    public record ResourceCapacityInterval(DateTime Start, DateTime End);

    /// <summary>
    /// A resource's online intervals, in time order.
    /// </summary>
    public class ResourceCapacityIntervalList : List<ResourceCapacityInterval>
    {
        /// <summary>
        /// The online time that falls between the two dates; zero when the end is not after the start.
        /// </summary>
        public TimeSpan GetTotalSchedulableCapacityBetweenDates(DateTime a_start, DateTime a_end)
        {
            TimeSpan total = TimeSpan.Zero;
            foreach (ResourceCapacityInterval interval in this)
            {
                DateTime from = interval.Start > a_start ? interval.Start : a_start;
                DateTime to = interval.End < a_end ? interval.End : a_end;
                if (to > from)
                {
                    total += to - from;
                }
            }

            return total;
        }
    }

    public class BaseResource
    {
        public string Name { get; set; }
        public UserFieldList UserFields { get; set; }
    }

    public class Resource : BaseResource
    {
        public ResourceBlockList Blocks { get; } = new ResourceBlockList();
        public ResourceCapacityIntervalList ResourceCapacityIntervals { get; } = new ResourceCapacityIntervalList();

        /// <summary>
        /// The activities the scenario lists for this resource, in the order they are placed.
        /// </summary>
        public List<InternalActivity> Activities { get; } = new List<InternalActivity>();
    }

    public class Department
    {
        public List<Resource> Resources { get; } = new List<Resource>();
    }

    public class Plant
    {
        public List<Department> Departments { get; } = new List<Department>();
    }

    public class PlantManager : List<Plant>
    {
        public IEnumerable<Resource> GetResourceList()
        {
            return this.SelectMany(p => p.Departments).SelectMany(d => d.Resources);
        }
    }

    public interface ICustomizationRequiresInitialization
    {
        void InitializeAfterCreation(ScenarioDetail a_sd);
        void RestoreReferences(ScenarioDetail a_sd);
    }

    public class SchedulableInfo
    {
    }

    public class CustomizationInstances
    {
        /// <summary>
        /// The loaded required-capacity customization.
        /// </summary>
        public RequiredCapacityCustomization SchedulerCustomization { get; internal set; }

        internal EndOfSimulationCustomization EndOfSimulation;
        internal SchedulabilityCustomization Schedulability;
    }

    /// <summary>
    /// A scenario: its clock, its plants and the customizations handed to it. A simulation places
    /// each resource's activities one after another in continuous time.
    /// </summary>
    public class ScenarioDetail
    {
        public enum SimulationType
        {
            TimeAdjustment,
        }

        public DateTime Clock { get; set; }
        public PlantManager PlantManager { get; } = new PlantManager();
        public CustomizationInstances CustomizationInstances { get; } = new CustomizationInstances();

        /// <summary>
        /// Puts each customization in its place, then initializes those that ask for it, so that
        /// they can find each other.
        /// </summary>
        public void LoadCustomizations(params Customization[] a_customizations)
        {
            foreach (Customization customization in a_customizations)
            {
                switch (customization)
                {
                    case EndOfSimulationCustomization eos:
                        CustomizationInstances.EndOfSimulation = eos;
                        break;
                    case RequiredCapacityCustomization rc:
                        CustomizationInstances.SchedulerCustomization = rc;
                        break;
                    case SchedulabilityCustomization sc:
                        CustomizationInstances.Schedulability = sc;
                        break;
                }
            }

            foreach (ICustomizationRequiresInitialization customization in a_customizations.OfType<ICustomizationRequiresInitialization>())
            {
                customization.InitializeAfterCreation(this);
                customization.RestoreReferences(this);
            }
        }

        /// <summary>
        /// A touch simulates the scenario; other transmissions change nothing here.
        /// </summary>
        public void Process(ScenarioBaseT a_t)
        {
            if (a_t is ScenarioTouchT)
            {
                Simulate(SimulationType.TimeAdjustment, a_t);
            }
        }

        /// <summary>
        /// Places every resource's activities, then processes what the end-of-simulation
        /// customization queued.
        /// </summary>
        private void Simulate(SimulationType a_simType, ScenarioBaseT a_t)
        {
            EndOfSimulationCustomization eos = CustomizationInstances.EndOfSimulation;
            eos?.SimulationInitialization(this, a_simType, a_t);
            foreach (Resource res in PlantManager.GetResourceList())
            {
                res.Blocks.Clear();
                foreach (InternalActivity act in res.Activities)
                {
                    Place(a_simType, res, act);
                }
            }

            if (eos != null)
            {
                eos.EndOfSimulationCleanup(a_simType, a_t, this);
                foreach (ScenarioBaseT t in eos.TakeTransmissions())
                {
                    Process(t);
                }
            }
        }

        /// <summary>
        /// Starts the activity at the later of the clock and the previous block's end, or later
        /// where the schedulability customization asks; it stays unscheduled when it is given no
        /// later time or its start passes the resource's last online interval.
        /// </summary>
        private void Place(SimulationType a_simType, Resource a_res, InternalActivity a_act)
        {
            a_act.Scheduled = false;
            DateTime start = a_res.Blocks.Last?.Data.Batch.FirstActivity.ScheduledEndDate ?? Clock;
            if (start < Clock)
            {
                start = Clock;
            }

            DateTime horizon = a_res.ResourceCapacityIntervals.LastOrDefault()?.End ?? DateTime.MinValue;
            SchedulabilityCustomization sc = CustomizationInstances.Schedulability;
            while (true)
            {
                if (start > horizon)
                {
                    return;
                }

                if (sc == null || sc.IsSchedulable(this, a_simType, Clock.Ticks, start.Ticks, a_res, a_act, new SchedulableInfo(), out long postEventTime))
                {
                    break;
                }

                if (postEventTime <= start.Ticks)
                {
                    return;
                }

                start = new DateTime(postEventTime);
            }

            RequiredCapacityChangeHelper helper = new RequiredCapacityChangeHelper();
            CustomizationInstances.SchedulerCustomization?.AfterRequiredCapacityCalculation(a_act, a_res, helper, start.Ticks);
            a_act.ScheduledStartDate = start;
            a_act.ScheduledEndDate = start + a_act.ScheduledRunSpan + TimeSpan.FromTicks(helper.RequiredCapacityChanger.PostProcessingSpan.TimeSpanTicks);
            a_act.Scheduled = true;
            a_res.Blocks.Add(new ResourceBlock(a_act));
        }
    }
}
