// Plain stand-in for the scheduler host's assemblies, written from what src/ calls: the bases that
// a package's customizations derive from, with the hooks that ScenarioDetail calls.
using PT.Scheduler;
using PT.Transmissions;
using System.Collections.Generic;

namespace PT.Scheduler.Simulation
{
    public class RequiredSpan
    {
        /// <summary>
        /// The flag is taken for the call's signature; the stand-in does not read it.
        /// </summary>
        public RequiredSpan(long a_timeSpanTicks, bool a_flag)
        {
            TimeSpanTicks = a_timeSpanTicks;
        }

        public long TimeSpanTicks { get; }
    }
}

namespace PT.Scheduler.Simulation.Customizations
{
    public abstract class Customization
    {
        public abstract string Name { get; }
        public abstract string Description { get; }
    }

    /// <summary>
    /// Called before and after each simulation; transmissions it queues are processed once the
    /// simulation has ended.
    /// </summary>
    public abstract class EndOfSimulationCustomization : Customization
    {
        private readonly List<ScenarioBaseT> m_transmissions = new List<ScenarioBaseT>();

        protected internal virtual void SimulationInitialization(ScenarioDetail a_sd,
            ScenarioDetail.SimulationType a_simulationType, ScenarioBaseT a_transmission)
        {
        }

        protected internal virtual void EndOfSimulationCleanup(ScenarioDetail.SimulationType a_simType,
            ScenarioBaseT a_t, ScenarioDetail a_sd)
        {
        }

        /// <summary>
        /// The number is taken for the call's signature; the stand-in does not read it.
        /// </summary>
        protected void AddTransmissionsToProcess(int a_number, ScenarioBaseT a_t)
        {
            m_transmissions.Add(a_t);
        }

        protected void CleanTransmissionsProcess()
        {
            m_transmissions.Clear();
        }

        /// <summary>
        /// A copy of the queue, since processing it starts simulations that empty the queue.
        /// </summary>
        internal List<ScenarioBaseT> TakeTransmissions()
        {
            return new List<ScenarioBaseT>(m_transmissions);
        }
    }

    public class RequiredCapacityChanger
    {
        public RequiredSpan PostProcessingSpan { get; set; } = new RequiredSpan(0, false);
    }

    public class RequiredCapacityChangeHelper
    {
        public RequiredCapacityChanger RequiredCapacityChanger { get; } = new RequiredCapacityChanger();
    }

    public abstract class RequiredCapacityCustomization : Customization
    {
        /// <summary>
        /// Called once an activity's required capacity is set; it may change it through a_rc.
        /// </summary>
        protected internal virtual void AfterRequiredCapacityCalculation(BaseActivity a_activity,
            BaseResource a_resource, RequiredCapacityChangeHelper a_rc, long a_startTicks)
        {
        }
    }

    public abstract class SchedulabilityCustomization : Customization
    {
        /// <summary>
        /// Whether the activity may start on the resource at a_simulationClock; when not,
        /// o_postEventTime is when to ask again, and a time not after a_simulationClock gives up.
        /// </summary>
        protected internal abstract bool IsSchedulable(ScenarioDetail a_sd, ScenarioDetail.SimulationType a_simType,
            long a_clock, long a_simulationClock, BaseResource a_res, BaseActivity a_activity,
            SchedulableInfo a_schedulableInfo, out long o_postEventTime);
    }
}
