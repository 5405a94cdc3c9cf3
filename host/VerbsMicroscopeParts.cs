// Jobs of part 026 on the subsystems of the simulated microscope beside optics, stage and cameras: the vacuum and
// the pillar parts (energy filter, monochromator, probe corrector, distortion correction, projection and beam
// alignments, screen, vibration isolation, CMOS protector, EDX detectors, health monitoring). Each verb creates the
// instrument as the host application does, runs its job through the OMP interface and prints what the driver returns.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.Types;

namespace Host
{
    public static class VerbsMicroscopeParts
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static double D(string s) => double.Parse(s, NumberStyles.Float, Inv);
        private static string F(double v) => v.ToString("G6", Inv);
        private static double[] Pair(string v) => v.Split(',').Select(D).ToArray();
        private static string P(double x, double y) => $"{F(x)},{F(y)}";

        /// <summary>KEY=VALUE arguments in their order; null when one is not of that form.</summary>
        private static List<KeyValuePair<string, string>> Options(IEnumerable<string> args)
        {
            var options = new List<KeyValuePair<string, string>>();
            foreach (var arg in args)
            {
                var kv = arg.Split(new[] { '=' }, 2);
                if (kv.Length != 2)
                {
                    Console.WriteLine($"not key=value: {arg}");
                    return null;
                }
                options.Add(new KeyValuePair<string, string>(kv[0].ToLowerInvariant(), kv[1]));
            }
            return options;
        }

        [Verb("tem-vacuum", "[valves=open|closed] [cycle=column|autoloader]...  set the column valves, run buffer cycles, print the vacuum state, gauges and buffer cycles")]
        static int TemVacuum(string[] args)
        {
            var options = Options(args);
            if (options == null) return 2;
            return VerbsMicroscope.WithInstrument(instrument =>
            {
                var vacuum = instrument.Vacuum;
                foreach (var option in options)
                {
                    switch (option.Key)
                    {
                        case "valves":
                            vacuum.ColumnValves = option.Value.StartsWith("open", StringComparison.OrdinalIgnoreCase) ? ValveState.Open : ValveState.Close;
                            break;
                        case "cycle" when option.Value == "column":
                            vacuum.ColumnBufferCycle.StartBufferCycle();
                            Console.WriteLine("column buffer cycle run");
                            break;
                        case "cycle" when option.Value == "autoloader":
                            vacuum.AutoLoaderBufferCycle.StartBufferCycle();
                            Console.WriteLine("autoloader buffer cycle run");
                            break;
                        default:
                            Console.WriteLine($"unknown option: {option.Key}={option.Value}");
                            return 2;
                    }
                }
                Console.WriteLine($"vacuum: {vacuum.Status}  column valves: {vacuum.ColumnValves}  airlock TMP: {vacuum.AirlockTMPState}");
                foreach (var gauge in vacuum.Gauges)
                {
                    Console.WriteLine($"  gauge {gauge.Name}: {gauge.State}, {F(gauge.Pressure)} mbar{(gauge.IsUnderflow ? " (underflow)" : "")}{(gauge.IsOverflow ? " (overflow)" : "")}, trip {gauge.TripInterval}");
                }
                Console.WriteLine($"buffer cycles: column {vacuum.ColumnBufferCycle.BufferCycleState}, autoloader {vacuum.AutoLoaderBufferCycle.BufferCycleState}");
                return 0;
            });
        }
    }
}
