/*
 * Builds a scenario from a comma-separated text file, runs one simulation with the three CIP
 * customizations loaded and prints each resource's fields and schedule. Main puts a single plant
 * and department into the scenario and hands each non-blank line that does not start with '#' to
 * ReadRecord. It then gives every resource that has no online record one open-ended interval.
 * After loading the customizations it sends one user touch, which makes the scenario simulate, and
 * Print reports what the simulation left on each resource. Exit code 2 means a wrong argument
 * count, 1 a bad record and 0 success.
 */
using PT.Scheduler;
using PT.Scheduler.Simulation.Customizations;
using PT.Transmissions;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TorviMex.Samples.CIP
{
    /// <summary>
    /// Does the host's part: reads a scenario file, loads the CIP package into the scenario,
    /// simulates it once as a user would and prints the schedule.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Parsing uses the invariant culture, so "1.5" means one and a half on any machine; the
        /// user-field printout uses it too.
        /// </summary>
        private static readonly CultureInfo s_invariant = CultureInfo.InvariantCulture;

        public static int Main(string[] a_args)
        {
            if (a_args.Length != 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- <scenario file>");
                return 2;
            }

            ScenarioDetail sd = new ScenarioDetail();
            Department dept = new Department();
            Plant plant = new Plant();
            plant.Departments.Add(dept);
            sd.PlantManager.Add(plant);
            string[] lines = File.ReadAllLines(a_args[0]);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                {
                    continue;
                }

                try
                {
                    // Fields are split on every comma and trimmed. The first record that
                    // ReadRecord rejects ends the run, reported with its 1-based line number.
                    ReadRecord(sd, dept, line.Split(',').Select(f => f.Trim()).ToArray());
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
                {
                    Console.Error.WriteLine($"{a_args[0]}, line {i + 1}: {e.Message}");
                    return 1;
                }
            }

            // The interval runs from the clock as the last clock record set it (the default
            // DateTime if there is none) to DateTime.MaxValue. Without any interval the
            // scheduler's horizon is DateTime.MinValue and every activity would stay unscheduled.
            // This runs after all lines are read, so the clock record may come anywhere in the
            // file.
            foreach (Resource res in dept.Resources.Where(r => r.ResourceCapacityIntervals.Count == 0))
            {
                res.ResourceCapacityIntervals.Add(new ResourceCapacityInterval(sd.Clock, DateTime.MaxValue));
            }

            // LoadCustomizations files each one by its base type and only then initializes those
            // that ask for it, so they can find one another.
            Customization[] package = { new EndOfSimulation(), new CipRequiredCapacity(), new Schedulability() };
            foreach (Customization customization in package)
            {
                Console.WriteLine($"Loaded {customization.Name}: {customization.Description}");
            }

            sd.LoadCustomizations(package);
            sd.Process(new ScenarioTouchT { TransmissionSender = PTTransmissionBase.TransmissionSenderType.User });
            foreach (Resource res in dept.Resources)
            {
                Print(res);
            }

            return 0;
        }

        /// <summary>
        /// Reads one record into the scenario; activities are numbered in file order.
        /// </summary>
        private static void ReadRecord(ScenarioDetail a_sd, Department a_dept, string[] a_fields)
        {
            // The field counts are: clock,date; resource,name; online,resource,start,end;
            // activity,resource,hours,quantity; field,resource,name,type,value.
            int count = a_fields[0] switch
            {
                "clock" or "resource" => 2,
                "online" or "activity" => 4,
                "field" => 5,
                _ => throw new FormatException($"unknown record '{a_fields[0]}'"),
            };
            if (a_fields.Length != count)
            {
                throw new FormatException($"a {a_fields[0]} record has {count} fields, not {a_fields.Length}");
            }

            if (a_fields[0] == "clock")
            {
                a_sd.Clock = DateTime.Parse(a_fields[1], s_invariant);
                return;
            }

            if (a_fields[0] == "resource")
            {
                if (a_dept.Resources.Any(r => r.Name == a_fields[1]))
                {
                    throw new ArgumentException($"resource '{a_fields[1]}' is there already");
                }

                a_dept.Resources.Add(new Resource { Name = a_fields[1] });
                return;
            }

            Resource res = a_dept.Resources.Find(r => r.Name == a_fields[1])
                ?? throw new ArgumentException($"no resource '{a_fields[1]}'");
            switch (a_fields[0])
            {
                case "field":
                    // The type is given without its prefix, so "DOUBLE" becomes TYPE__DOUBLE. An
                    // unknown name makes Enum.Parse throw ArgumentException, which Main reports as
                    // a bad line; FLOAT values are stored as decimal.
                    UserField.UDFTypes type = Enum.Parse<UserField.UDFTypes>("TYPE__" + a_fields[3]);
                    object value = type switch
                    {
                        UserField.UDFTypes.TYPE__BOOLEAN => bool.Parse(a_fields[4]),
                        UserField.UDFTypes.TYPE__DOUBLE => double.Parse(a_fields[4], s_invariant),
                        _ => decimal.Parse(a_fields[4], s_invariant),
                    };
                    res.UserFields ??= new UserFieldList();
                    res.UserFields.Add(new UserField(a_fields[2], value, type));
                    break;
                case "online":
                    res.ResourceCapacityIntervals.Add(new ResourceCapacityInterval(
                        DateTime.Parse(a_fields[2], s_invariant), DateTime.Parse(a_fields[3], s_invariant)));
                    break;
                default:
                    // The id is one more than the number of activities already on all of the
                    // department's resources, so ids run in file order. For example, with two
                    // activities on A and one on B, the next one anywhere gets 4.
                    long id = a_dept.Resources.Sum(r => r.Activities.Count) + 1;
                    res.Activities.Add(new InternalActivity(id,
                        TimeSpan.FromHours(double.Parse(a_fields[2], s_invariant)), decimal.Parse(a_fields[3], s_invariant)));
                    break;
            }
        }

        /// <summary>
        /// Prints the resource's user fields and its activities as the simulation left them.
        /// </summary>
        private static void Print(Resource a_res)
        {
            Console.WriteLine();
            Console.WriteLine(a_res.Name);
            foreach (UserField field in a_res.UserFields)
            {
                Console.WriteLine(string.Format(s_invariant, "  {0} = {1}", field.Name, field.DataValue));
            }

            foreach (InternalActivity act in a_res.Activities)
            {
                if (!act.Scheduled)
                {
                    Console.WriteLine($"  activity {act.Id.Value}: unscheduled");
                    continue;
                }

                // Anything by which the end lies beyond start plus run span is the post-processing
                // span added during placement. For example, a 3 h run from 06:00 that ends at
                // 10:00 prints 60 min of cleaning, and zero prints nothing.
                TimeSpan cleaning = act.ScheduledEndDate - act.ScheduledStartDate - act.ScheduledRunSpan;
                Console.WriteLine($"  activity {act.Id.Value}: {act.ScheduledStartDate:yyyy-MM-dd HH:mm} to {act.ScheduledEndDate:yyyy-MM-dd HH:mm}"
                    + (cleaning > TimeSpan.Zero ? $", then {cleaning.TotalMinutes} min of cleaning" : ""));
            }
        }
    }
}
