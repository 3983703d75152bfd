// Stand-in for the Octopus Energy REST API (api.octopus.energy): an account with its meter points, their half-hourly
// consumption and the unit rates of their tariffs, built from Octopus.json with dates relative to now. Requests need
// Basic credentials: the API key as user name and an empty password.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Devices
{
    public class Octopus : HttpStandIn
    {
        public class Data
        {
            public string Account;
            /// <summary>How many days of readings each meter has, up to now.</summary>
            public int Days;
            public MeterPoint[] MeterPoints;
        }

        public class MeterPoint
        {
            public string Fuel, Point, Serial;
            public Agreement[] Agreements;
            /// <summary>Newest first; each rate holds until the next newer one starts.</summary>
            public Rate[] Rates;
            /// <summary>The reading of each half-hour (kWh, gas in m³) by the hour of the day it falls in (UTC).</summary>
            public double[] Hourly;
        }

        public class Agreement
        {
            public string Tariff;
            public int FromDaysAgo;
            public int? ToDaysAgo;
        }

        public class Rate
        {
            public int FromDaysAgo;
            public double Pence;
        }

        readonly string apiKey;

        public Octopus(int port, string apiKey) : base("octopus", port)
        {
            this.apiKey = apiKey;
            using (var reader = new StreamReader(typeof(Octopus).Assembly.GetManifestResourceStream("Devices.Octopus.json")))
                Account = JsonConvert.DeserializeObject<Data>(reader.ReadToEnd());
        }

        public Data Account { get; private set; }

        protected override Tuple<int, string> Answer(HttpListenerRequest request, string body)
        {
            // Every route in this stub needs the API key, while Octopus serves its products and
            // standard-unit-rates endpoints without credentials.
            Tuple<int, string> answer = Authorized(request, apiKey, string.Empty)
                ? Route(request.Url.AbsolutePath.Trim('/').Split('/'), request.QueryString)
                : Tuple.Create(401, "{\"detail\":\"Invalid API key.\"}");
            Print("{0} {1} -> {2}", request.HttpMethod, request.Url.PathAndQuery, answer.Item1);
            return answer;
        }

        Tuple<int, string> Route(string[] path, NameValueCollection query)
        {
            // Only page_size and group_by are read from the query; the real API also filters by
            // period_from and period_to, sorts by order_by and serves later pages through page,
            // which this stub ignores.
            int pageSize = int.Parse(query["page_size"] ?? "100");
            if (path.Length == 3 && path[0] == "v1" && path[1] == "accounts" && path[2] == Account.Account)
                return Tuple.Create(200, AccountJson());
            MeterPoint point;
            if (path.Length == 6 && path[3] == "meters" && path[5] == "consumption"
                && (point = Account.MeterPoints.FirstOrDefault(p => path[1] == p.Fuel + "-meter-points" && path[2] == p.Point && path[4] == p.Serial)) != null)
                return Tuple.Create(200, Consumption(point, query["group_by"] == "day", pageSize));
            if (path.Length == 6 && path[1] == "products" && path[5] == "standard-unit-rates"
                && (point = Account.MeterPoints.FirstOrDefault(p => path[3] == p.Fuel + "-tariffs"
                    && p.Agreements.Any(a => a.Tariff == path[4] && a.Tariff.Contains("-" + path[2] + "-")))) != null)
                return Tuple.Create(200, Page(point.Rates.Select((r, i) => new JObject
                {
                    ["value_exc_vat"] = Math.Round(r.Pence / 1.05, 4),
                    ["value_inc_vat"] = r.Pence,
                    ["valid_from"] = Date(DaysAgo(r.FromDaysAgo)),
                    ["valid_to"] = i == 0 ? null : Date(DaysAgo(point.Rates[i - 1].FromDaysAgo))
                }).ToArray(), pageSize));
            return Tuple.Create(404, "{\"detail\":\"Not found.\"}");
        }

        string AccountJson()
        {
            Func<string, JArray> points = fuel => new JArray(Account.MeterPoints.Where(p => p.Fuel == fuel).Select(p =>
            {
                var json = new JObject
                {
                    [fuel == "gas" ? "mprn" : "mpan"] = p.Point,
                    ["meters"] = new JArray(new JObject { ["serial_number"] = p.Serial }),
                    ["agreements"] = new JArray(p.Agreements.Select(a => new JObject
                    {
                        ["tariff_code"] = a.Tariff,
                        ["valid_from"] = Date(DaysAgo(a.FromDaysAgo)),
                        ["valid_to"] = a.ToDaysAgo == null ? null : Date(DaysAgo(a.ToDaysAgo.Value))
                    }))
                };
                // The yearly use the supplier expects, from the daily profile.
                if (fuel == "electricity") json["consumption_standard"] = (int)(p.Hourly.Sum() * 2 * 365);
                return json;
            }));
            return new JObject
            {
                ["number"] = Account.Account,
                ["properties"] = new JArray(new JObject
                {
                    ["electricity_meter_points"] = points("electricity"),
                    ["gas_meter_points"] = points("gas")
                })
            }.ToString(Formatting.None);
        }

        /// <summary>Half-hourly readings (or their daily sums) up to the last half-hour before now, newest first.</summary>
        string Consumption(MeterPoint point, bool byDay, int pageSize)
        {
            DateTime now = DateTime.UtcNow;
            DateTime end = now.Date.AddMinutes(now.TimeOfDay.TotalMinutes - now.TimeOfDay.TotalMinutes % 30);
            var readings = Enumerable.Range(1, Account.Days * 48).Select(i => end.AddMinutes(-30 * i))
                .Select(start => Tuple.Create(start, start.AddMinutes(30), point.Hourly[start.Hour]));
            // Any group_by other than day gives ungrouped half-hours here, while the real API also
            // groups by week, month and quarter.
            if (byDay)
                readings = readings.GroupBy(r => r.Item1.Date).Select(d => Tuple.Create(d.Key, d.Key.AddDays(1), d.Sum(r => r.Item3)));
            return Page(readings.Select(r => new JObject
            {
                ["consumption"] = Math.Round(r.Item3, 3),
                ["interval_start"] = Date(r.Item1),
                ["interval_end"] = Date(r.Item2)
            }).ToArray(), pageSize);
        }

        static string Page(JObject[] results, int pageSize)
        {
            // A page here carries only count and results, while real Octopus responses also hold
            // next and previous links, null where there is no such page.
            return new JObject { ["count"] = results.Length, ["results"] = new JArray(results.Take(pageSize)) }.ToString(Formatting.None);
        }

        static DateTime DaysAgo(int days)
        {
            return DateTime.UtcNow.Date.AddDays(-days);
        }

        static string Date(DateTime utc)
        {
            return utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }
    }
}
