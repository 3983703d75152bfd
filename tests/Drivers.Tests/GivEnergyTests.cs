using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Host;
using midaLio;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Drivers.Tests
{
    public sealed class GivEnergyTests : IDisposable
    {
        const string Key = "givenergy-test-key", Inverter = "/v1/inverter/CE2234G123/";
        // One API stand-in for the class, its clock set by each test; the driver's host name is pointed at it.
        static readonly Devices.GivEnergyCloud Api = StartApi();
        readonly List<string> requests = new List<string>();
        readonly Captured captured = new Captured();
        DriverHost host;

        public GivEnergyTests()
        {
            Api.Printed += OnPrinted;
        }

        public void Dispose()
        {
            // Disposes the driver device, if one was started, before the handler and capture are
            // removed.
            if (host != null) ((IDisposable)host.Device).Dispose();
            Api.Printed -= OnPrinted;
            captured.Dispose();
        }

        void OnPrinted(string line)
        {
            lock (requests) requests.Add(line);
        }

        static Devices.GivEnergyCloud StartApi()
        {
            var api = new Devices.GivEnergyCloud(Devices.StandIn.FreePort(), Key);
            api.Start();
            // Runs after Start so the port is known; adds an api.givenergy.cloud entry to
            // CRESTRON_HOSTS.
            Captured.PointHost("api.givenergy.cloud", api.Port);
            return api;
        }

        /// <summary>
        /// This driver exposes DeviceProtocol rather than Protocol.
        /// </summary>
        GivEnergyDriver Protocol { get { return (GivEnergyDriver)((GivEnergy.GivEnergy)host.Device).DeviceProtocol; } }

        /// <summary>Starts the driver at an hour of the stand-in's day; its poll timer is stopped, Poll stands in for it.</summary>
        void Start(int hour, params string[] attributes)
        {
            Api.Now = () => DateTime.Today.AddHours(hour);
            host = DriverHost.Start("GivEnergy", null, 0, attributes);
            // With the timer stopped, only Poll makes requests, so counts after it are exact.
            Protocol.StopPolling();
        }

        /// <summary>The poll timer's callback, fired now instead of 5 s after the API key.</summary>
        void Poll()
        {
            // OnPollTimer is private, so it is invoked by reflection with a null state; tests
            // assert right after it, relying on its requests being done when Invoke returns.
            typeof(GivEnergyDriver).GetMethod("OnPollTimer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Protocol, new object[] { null });
        }

        object Last(string name)
        {
            return captured.Values(host.Device, name).LastOrDefault();
        }

        List<object> Events(string name)
        {
            // Event feedback whose value equals the name, one entry per time it was raised.
            return captured.Values(host.Device, "Event").Where(e => (string)e == name).ToList();
        }

        /// <summary>What the API answers now (straight from the stand-in).</summary>
        static JToken Data(string path, string body = null)
        {
            using (var client = new HttpClient())
            {
                // GET without a body and POST with one, sending the same bearer key as the driver.
                var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, "http://127.0.0.1:" + Api.Port + Inverter + path);
                request.Headers.Add("Authorization", "Bearer " + Key);
                if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                // Returns the response's "data" member, read synchronously.
                return JObject.Parse(client.Send(request).Content.ReadAsStringAsync().Result)["data"];
            }
        }

        [Fact]
        public void WithoutALicenceKeyNothingIsRequestedAndAnEmptyKeyGivesTheTrialHour()
        {
            // No LicKey attribute, so the poll sends nothing although the API key is set.
            Start(13, "ApiKey=" + Key);
            Poll();
            Assert.Empty(requests);

            host.Run("LicKey=");
            Assert.True(captured.Logged("GivEnergy - Init: Licence verification failed []"));
            Poll();
            // The empty key starts the trial, and one poll makes four requests.
            Assert.Equal(4, requests.Count);

            // Ends the licence directly; the list is cleared so the poll after it must add
            // nothing.
            Protocol.ExpireLicence(null);
            requests.Clear();
            Poll();
            Assert.Empty(requests);
        }

        [Fact]
        public void TheApiKeyStartsPollingAndTheLiveFiguresShow()
        {
            Api.Now = () => DateTime.Today.AddHours(13);
            // Not Start: the timer is left running so the first poll comes from it, hence the 15 s
            // wait below.
            host = DriverHost.Start("GivEnergy", null, 0, new[] { "LicKey=WRONG-KEY", "ApiKey=" + Key });
            // The poll's last step (today's flows) done, so no other request is under way.
            Assert.True(Captured.Within(() => Last("BatteryToGrid") != null, 15000));

            JToken live = Data("system-data/latest");
            int solar = (int)live["solar"]["power"], grid = (int)live["grid"]["power"];
            // The solar fill is capped at 4000 while the label keeps the full figure, e.g. 3456 W
            // shows "3.46 kW".
            Assert.Equal(Math.Min(solar, 4000), Last("SolarPower"));
            Assert.Equal($"{solar / 1000.0:0.##} kW", Last("SolarPowerLabel"));
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal($"{(double)live["solar"]["arrays"][i]["voltage"]} V", Last("SolarArrayVoltage" + (i + 1)));
                Assert.Equal($"{(double)live["solar"]["arrays"][i]["current"]} A", Last("SolarArrayCurrent" + (i + 1)));
                Assert.Equal(true, Last("SolarArrayVisible" + (i + 1)));
            }
            Assert.Equal($"{live["consumption"]} W", Last("ConsumingPowerLabel"));
            Assert.Equal($"{live["battery"]["percent"]}%", Last("BatteryPercentage"));
            Assert.Equal($"{live["battery"]["temperature"]}°C", Last("BatteryTemp"));
            Assert.Equal("Exporting", Last("GridLabel"));
            Assert.Equal(grid.ToString(), Last("GridPower"));
            Assert.Equal($"{(double)live["grid"]["current"]} A, {(double)live["grid"]["voltage"]} V", Last("GridStatus"));
            Assert.Empty(captured.Values(host.Device, "Event"));

            // At night the battery charges from the grid.
            Api.Now = () => DateTime.Today.AddHours(3);
            Poll();
            live = Data("system-data/latest");
            Assert.Equal("Importing", Last("GridLabel"));
            // At hour 3 the battery and grid figures are negative and shown negated, e.g. a grid
            // power of −1500 shows "1500".
            Assert.Equal($"{-(int)live["battery"]["power"]} Charging", Last("BatteryPower"));
            Assert.Equal((-(int)live["grid"]["power"]).ToString(), Last("GridPower"));
        }

        [Fact]
        public void MeterTotalsAndTodaysEnergyFlowsShow()
        {
            Start(21, "LicKey=WRONG-KEY", "ApiKey=" + Key);
            Poll();

            JToken meter = Data("meter-data/latest");
            foreach (string period in new[] { "Today", "Total" })
            {
                // The period's lower-cased name is the meter-data key, and the name itself is the
                // feedback suffix.
                JToken m = meter[period.ToLowerInvariant()];
                Assert.Equal($"{(double)m["solar"]} kWh", Last("SolarMeter" + period));
                Assert.Equal($"{(double)m["consumption"]} kWh", Last("Consuming" + period));
                Assert.Equal($"{(double)m["grid"]["import"]} kWh", Last("GridImport" + period));
                Assert.Equal($"{(double)m["grid"]["export"]} kWh", Last("GridExport" + period));
                Assert.Equal($"{(double)m["battery"]["charge"]} kWh", Last("BatteryCharge" + period));
                Assert.Equal($"{(double)m["battery"]["discharge"]} kWh", Last("BatteryDischarge" + period));
            }
            // Today to tomorrow with grouping 4; entry "0" holds the flows under keys "0" to "6".
            JToken flows = Data("energy-flows", $"{{\"start_time\":\"{DateTime.Today:yyyy-MM-dd}\",\"end_time\":\"{DateTime.Today.AddDays(1):yyyy-MM-dd}\",\"grouping\":4}}")["0"]["data"];
            string[] names = { "SolarToHome", "SolarToBattery", "SolarToGrid", "GridToHome", "GridToBattery", "BatteryToHome", "BatteryToGrid" };
            for (int i = 0; i < names.Length; i++)
                Assert.Equal($"{(double)flows[i.ToString()]:0.##} kWh", Last(names[i]));
        }

        [Fact]
        public void TheBatteryThresholdRaisesOneEventPerCrossingAndNoGridCurrentRaisesItsEvent()
        {
            // In the evening the battery covers the home: no grid current.
            Start(21, "LicKey=WRONG-KEY", "ApiKey=" + Key);
            Poll();
            // Reads the percent back from its "NN%" label.
            int percent = int.Parse(((string)Last("BatteryPercentage")).TrimEnd('%'));
            Assert.Equal("icSun", Last("TitleIcon"));

            // One above the current percent puts the battery below the threshold; the second poll
            // stays below, so the event is raised once.
            host.Run("LowBatteryThreshold=" + (percent + 1));
            Poll();
            Poll();
            Assert.Single(Events("BelowBatteryThreshold"));
            Assert.Equal("icBatteryLow", Last("TitleIcon"));

            // A threshold equal to the percent counts as above, raising one AboveBatteryThreshold
            // and no further Below event.
            host.Run("LowBatteryThreshold=" + percent);
            Poll();
            Poll();
            Assert.Single(Events("AboveBatteryThreshold"));
            Assert.Single(Events("BelowBatteryThreshold"));
            Assert.Equal("icSun", Last("TitleIcon"));
            // Five polls ran and each raised NoCurrent, since in the evening there is no grid
            // current.
            Assert.Equal(5, Events("NoCurrent").Count);
        }

        [Fact]
        public void TheDisplayRangesClampTheFillsButNotTheLabels()
        {
            // Upper bounds of 1000 W for solar and consumption and 300 W for the grid.
            Start(18, "LicKey=WRONG-KEY", "GenerateUpperBound=1000", "ConsumptionUpperBound=1000", "GridUpperBound=300", "ApiKey=" + Key);
            Poll();

            JToken live = Data("system-data/latest");
            int solar = (int)live["solar"]["power"], home = (int)live["consumption"], grid = (int)live["grid"]["power"];
            Assert.True(solar > 1000 && home > 1000 && grid > 300);
            Assert.Equal(1000, Last("SolarPower"));
            Assert.Equal($"{solar / 1000.0:0.##} kW", Last("SolarPowerLabel"));
            Assert.Equal(1000, Last("ConsumingRadialFill"));
            Assert.Equal($"{home / 1000.0:0.##} kW", Last("ConsumingPowerLabel"));
            // The grid fill stops at 300 while GridPower keeps the full figure.
            Assert.Equal(300, Last("GridRadialFill"));
            Assert.Equal(grid.ToString(), Last("GridPower"));
        }

        [Fact]
        public void AWrongApiKeyIsRefusedAndTheChainStopsUntilTheNextPoll()
        {
            Start(13, "LicKey=WRONG-KEY", "ApiKey=wrong");
            Poll();

            // The 401 ends the chain after its first request, so no figures are reported.
            Assert.True(captured.Logged("GivEnergy - Send Method: Response code = 401"));
            Assert.Equal(new[] { "givenergy: GET /v1/communication-device -> 401 {\"message\":\"Unauthenticated.\"}" }, requests);
            Assert.Null(Last("GridStatus"));

            host.Run("ApiKey=" + Key);
            // As in the test above, setting the API key starts the timer again, so it is stopped
            // before the manual poll.
            Protocol.StopPolling();
            Poll();
            // One refused request plus the four of a full poll.
            Assert.Equal(5, requests.Count);
            Assert.NotNull(Last("GridStatus"));
        }
    }
}
