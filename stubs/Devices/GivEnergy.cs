// Stand-in for the GivEnergy cloud REST API (api.givenergy.cloud): one inverter with its solar arrays and battery,
// modelled from GivEnergy.json through the day (5-minute steps from midnight up to the stand-in's clock), so that
// the live figures, today's and lifetime meter totals and the energy flows all add up. Requests need the Bearer key.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Devices
{
    public class GivEnergyCloud : HttpStandIn
    {
        public class Data
        {
            public string CommunicationDevice, Serial;
            /// <summary>The system's age in days: the lifetime totals count that many whole days before today.</summary>
            public int Days;
            public double Sunrise, Sunset;
            public SolarArray[] Arrays;
            /// <summary>The home's draw (W) by hour of the day.</summary>
            public int[] Home;
            /// <summary>Battery: capacity (Wh), most power in or out (W), percent kept back, percent at midnight, °C.</summary>
            public int Capacity, MaxPower, Temperature;
            public double Reserve, Midnight;
            /// <summary>The hours in which the battery charges from the grid, and at what power (W).</summary>
            public int GridChargeFrom, GridChargeTo, GridChargePower;
            public double GridVoltage;
        }

        public class SolarArray
        {
            public int Peak;
            public double Voltage;
        }

        const double StepMinutes = 5;
        readonly string apiKey;
        readonly Data inverter;

        public GivEnergyCloud(int port, string apiKey) : base("givenergy", port)
        {
            this.apiKey = apiKey;
            using (var reader = new StreamReader(typeof(GivEnergyCloud).Assembly.GetManifestResourceStream("Devices.GivEnergy.json")))
                inverter = JsonConvert.DeserializeObject<Data>(reader.ReadToEnd());
        }

        /// <summary>The stand-in's clock (local time); set it to show a given time of day.</summary>
        public Func<DateTime> Now = () => DateTime.Now;

        /// <summary>Lines on the console: "time hh:mm" fixes the time of day, "time now" follows the clock again.</summary>
        protected override void Typed(string line)
        {
            TimeSpan time;
            if (line == "time now") Now = () => DateTime.Now;
            else if (line.StartsWith("time ") && TimeSpan.TryParse(line.Substring(5), CultureInfo.InvariantCulture, out time))
                Now = () => DateTime.Today + time;
            else Console.WriteLine("type: time hh:mm | time now");
        }

        protected override Tuple<int, string> Answer(HttpListenerRequest request, string body)
        {
            Tuple<int, string> answer = request.Headers["Authorization"] == "Bearer " + apiKey
                ? Route(request.HttpMethod, request.Url.AbsolutePath, body)
                : Tuple.Create(401, "{\"message\":\"Unauthenticated.\"}");
            Print("{0} {1}{2} -> {3} {4}", request.HttpMethod, request.Url.AbsolutePath,
                body.Length > 0 ? " " + Regex.Replace(body, @"\s+", string.Empty) : string.Empty, answer.Item1, answer.Item2);
            return answer;
        }

        Tuple<int, string> Route(string method, string path, string body)
        {
            DateTime now = Now();
            if (method == "GET" && path == "/v1/communication-device")
                return Ok(new JArray(new JObject
                {
                    ["serial_number"] = inverter.CommunicationDevice,
                    ["inverter"] = new JObject { ["serial"] = inverter.Serial }
                }));
            Match m = Regex.Match(path, @"^/v1/inverter/([^/]+)/(system-data/latest|meter-data/latest|energy-flows)$");
            if (!m.Success || m.Groups[1].Value != inverter.Serial || (method == "POST") != (m.Groups[2].Value == "energy-flows"))
                return Tuple.Create(404, "{\"message\":\"Not Found\"}");
            if (m.Groups[2].Value == "system-data/latest") return Ok(SystemData(now));
            if (m.Groups[2].Value == "meter-data/latest")
                return Ok(new JObject
                {
                    ["time"] = now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                    ["today"] = Meter(Simulate(now.TimeOfDay.TotalMinutes).Item1),
                    ["total"] = Meter(Total(now))
                });
            JObject request;
            try { request = JObject.Parse(body); }
            catch (JsonException) { return Tuple.Create(400, "{\"message\":\"The body is not JSON.\"}"); }
            if ((int?)request["grouping"] != 4) return Tuple.Create(422, "{\"message\":\"Only grouping 4 (total) is served here.\"}");
            DateTime start = Day(request["start_time"]), end = Day(request["end_time"]);
            var kwh = new double[7];
            for (DateTime day = start; day < end && day <= now.Date; day = day.AddDays(1))
                if (day > now.Date.AddDays(-inverter.Days - 1))
                    Add(kwh, Simulate(day == now.Date ? now.TimeOfDay.TotalMinutes : 1440).Item1);
            return Ok(new JObject
            {
                ["0"] = new JObject
                {
                    ["start_time"] = start.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    ["end_time"] = end.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    ["data"] = new JObject(kwh.Select((v, i) => new JProperty(i.ToString(), Math.Round(v, 2))))
                }
            });
        }

        static Tuple<int, string> Ok(JToken data)
        {
            return Tuple.Create(200, new JObject { ["data"] = data }.ToString(Formatting.None));
        }

        static DateTime Day(JToken text)
        {
            return DateTime.ParseExact((string)text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        JObject SystemData(DateTime now)
        {
            double hour = now.TimeOfDay.TotalHours;
            var simulated = Simulate(now.TimeOfDay.TotalMinutes);
            int[] f = Flows(hour, simulated.Item2);
            int[] arrays = inverter.Arrays.Select(a => (int)(a.Peak * Sun(hour))).ToArray();
            int grid = f[2] + f[6] - f[3] - f[4];
            return new JObject
            {
                ["time"] = now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                ["solar"] = new JObject
                {
                    ["power"] = arrays.Sum(),
                    ["arrays"] = new JArray(inverter.Arrays.Select((a, i) => new JObject
                    {
                        ["array"] = i + 1,
                        ["voltage"] = arrays[i] > 0 ? a.Voltage : 0,
                        ["current"] = arrays[i] > 0 ? Math.Round(arrays[i] / a.Voltage, 2) : 0,
                        ["power"] = arrays[i]
                    }))
                },
                ["grid"] = new JObject
                {
                    ["voltage"] = inverter.GridVoltage,
                    ["current"] = Math.Round(Math.Abs(grid) / inverter.GridVoltage, 2),
                    ["power"] = grid
                },
                ["battery"] = new JObject
                {
                    ["percent"] = (int)Math.Round(simulated.Item2),
                    ["power"] = f[5] + f[6] - f[1] - f[4],
                    ["temperature"] = inverter.Temperature
                },
                ["consumption"] = f[0] + f[3] + f[5]
            };
        }

        /// <summary>Meter totals (kWh) from the flows (kWh, in the order of the API's flow keys).</summary>
        static JObject Meter(double[] f)
        {
            Func<double, double> r = v => Math.Round(v, 1);
            return new JObject
            {
                ["solar"] = r(f[0] + f[1] + f[2]),
                ["grid"] = new JObject { ["import"] = r(f[3] + f[4]), ["export"] = r(f[2] + f[6]) },
                ["battery"] = new JObject { ["charge"] = r(f[1] + f[4]), ["discharge"] = r(f[5] + f[6]) },
                ["consumption"] = r(f[0] + f[3] + f[5])
            };
        }

        /// <summary>The flows (kWh) of every whole day of the system's life before today, and of today so far.</summary>
        double[] Total(DateTime now)
        {
            double[] total = Simulate(1440).Item1.Select(v => v * inverter.Days).ToArray();
            Add(total, Simulate(now.TimeOfDay.TotalMinutes).Item1);
            return total;
        }

        static void Add(double[] sum, double[] more)
        {
            for (int i = 0; i < sum.Length; i++) sum[i] += more[i];
        }

        /// <summary>The day from midnight up to a minute of it: each flow in kWh, and the battery's charge (%) then.</summary>
        Tuple<double[], double> Simulate(double minutes)
        {
            var kwh = new double[7];
            double charge = inverter.Midnight;
            for (double m = 0; m < minutes; m += StepMinutes)
            {
                double length = Math.Min(StepMinutes, minutes - m);
                int[] f = Flows(m / 60, charge);
                for (int i = 0; i < 7; i++) kwh[i] += f[i] * length / 60000;
                charge += (f[1] + f[4] - f[5] - f[6]) * length / 60 / inverter.Capacity * 100;
            }
            return Tuple.Create(kwh, charge);
        }

        /// <summary>
        /// The flows (W) at an hour of the day with the battery at a charge (%), in the order of the API's flow keys:
        /// solar to home, battery, grid; grid to home, battery; battery to home, grid. Solar serves the home first and
        /// its surplus charges the battery, the rest is exported; the battery covers what the home lacks except in the
        /// grid-charge hours; the grid covers the rest.
        /// </summary>
        int[] Flows(double hour, double charge)
        {
            int solar = inverter.Arrays.Sum(a => (int)(a.Peak * Sun(hour)));
            int home = inverter.Home[(int)hour % 24];
            int room = Math.Min(inverter.MaxPower, (int)Math.Max(0, (100 - charge) / 100 * inverter.Capacity * 60 / StepMinutes));
            int stock = Math.Min(inverter.MaxPower, (int)Math.Max(0, (charge - inverter.Reserve) / 100 * inverter.Capacity * 60 / StepMinutes));
            bool gridCharge = hour >= inverter.GridChargeFrom && hour < inverter.GridChargeTo;
            var f = new int[7];
            f[0] = Math.Min(solar, home);
            f[1] = Math.Min(solar - f[0], room);
            f[2] = solar - f[0] - f[1];
            f[4] = gridCharge ? Math.Min(inverter.GridChargePower, room - f[1]) : 0;
            f[5] = gridCharge ? 0 : Math.Min(home - f[0], stock);
            f[3] = home - f[0] - f[5];
            return f;
        }

        /// <summary>The share of its peak that an array gives at an hour of the day.</summary>
        double Sun(double hour)
        {
            if (hour <= inverter.Sunrise || hour >= inverter.Sunset) return 0;
            return Math.Sin(Math.PI * (hour - inverter.Sunrise) / (inverter.Sunset - inverter.Sunrise));
        }
    }
}
