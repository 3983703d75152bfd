/*
 * Runs the OctopusEnergy driver and its meter sub-devices against a Devices.Octopus API server
 * shared by the whole class, with api.octopus.energy pointed at its port. No key verifies, so the
 * driver's own requests stop at the licence gate; tests fire the private PollingHandler by
 * reflection, fetch the account JSON themselves through Get and pass it to DataHandler, and
 * replace a meter's Send with Get so its refreshes reach the API. Expected values are computed
 * from the readings the API returns rather than fixed numbers. Each instance subscribes to
 * Api.Printed in the constructor and unsubscribes in Dispose, which also disposes the driver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Https;
using Host;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenvatix.Oblavo.OctopusEnergy;
using Zenvatix.Oblavo.OctopusMeter;

namespace Drivers.Tests
{
    public sealed class OctopusEnergyTests : IDisposable
    {
        /// <summary>
        /// The API key the server accepts; Get sends it as the HTTPS client's user name.
        /// </summary>
        const string Key = "sk_test_octopus";
        const string Elec = "21E1234567", Gas = "G4P1234567";
        /// <summary>
        /// Day-grouped readings for the gas meter; index 0 is the newest day, as the scrolling test
        /// relies on.
        /// </summary>
        const string GasDays = "/v1/gas-meter-points/9012345678/meters/G4P1234567/consumption/?page_size=50&group_by=day";
        // One API stand-in for the class; the driver's host name is pointed at it, should a request pass the gate.
        static readonly Devices.Octopus Api = StartApi();
        readonly List<string> requests = new List<string>();
        readonly Captured captured = new Captured();
        /// <summary>
        /// Kept so Dispose can dispose the driver; stays null if a test never starts one.
        /// </summary>
        DriverHost host;

        public OctopusEnergyTests()
        {
            // The server outlives each test, so each instance attaches its own handler and removes
            // it in Dispose to stop later lines reaching an old list.
            Api.Printed += OnPrinted;
        }

        public void Dispose()
        {
            if (host != null) ((IDisposable)host.Device).Dispose();
            Api.Printed -= OnPrinted;
            captured.Dispose();
        }

        void OnPrinted(string line)
        {
            lock (requests) requests.Add(line);
        }

        static Devices.Octopus StartApi()
        {
            var api = new Devices.Octopus(Devices.StandIn.FreePort(), Key);
            api.Start();
            // Points the API's host name at this port, so any request the driver does send lands
            // on the local server.
            Captured.PointHost("api.octopus.energy", api.Port);
            return api;
        }

        OctopusEnergy Start(params string[] lines)
        {
            // No address or port; the driver is set up by the config pages passed as lines.
            host = DriverHost.Start("OctopusEnergy", null, 0, lines);
            return (OctopusEnergy)host.Device;
        }

        /// <summary>The account poll's timer callback, fired now instead of after 10 s.</summary>
        static void Poll(OctopusEnergy driver)
        {
            // Found by name and invoked with a null state, so renaming PollingHandler or changing
            // its parameters breaks this helper.
            typeof(OctopusEnergy).GetMethod("PollingHandler", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(driver, new object[] { null });
        }

        /// <summary>The request ApiTransport sends once past its licence gate (here straight to the stand-in).</summary>
        static HttpsClientResponse Get(string url)
        {
            using (var client = new HttpsClient { UserName = Key })
                return client.Dispatch(new HttpsClientRequest { RequestType = RequestType.Get, Url = new Crestron.SimplSharp.Net.Http.UrlParser("http://127.0.0.1:" + Api.Port + url) });
        }

        /// <summary>
        /// No key verifies here, so the account poll stops at the gate; the account answer is then handed to the
        /// driver's public DataHandler, which is where a licensed poll delivers it.
        /// </summary>
        OctopusEnergy WithMeters()
        {
            // Gauge ranges are 0.5 for electricity and 5 for gas; the meter poll test scales its
            // expected gauge by the 0.5.
            OctopusEnergy driver = Start("config Licence licKey=WRONG-KEY", "config Ui elecGaugeRange=0.5 gasGaugeRange=5",
                "config Api apiKey=" + Key + " accountNum=A-1B2C3D4E");
            Poll(driver);
            // Handing the account JSON to DataHandler is what creates the meters, one per meter
            // point.
            driver.DataHandler(Get("/v1/accounts/A-1B2C3D4E/").ContentString);
            return driver;
        }

        /// <summary>A meter whose requests go out as the transport's would once licensed.</summary>
        static MeterSubDevice Meter(string serial)
        {
            // Processor.Devices is keyed by meter serial, so this needs WithMeters to have run.
            var meter = (MeterSubDevice)Processor.Devices[serial];
            // Replacing Send sends the meter's requests through Get, past the licence gate.
            meter.Send = Get;
            return meter;
        }

        object Last(object source, string name)
        {
            // The latest recorded value of a property; Last throws if none was recorded.
            return captured.Values(source, name).Last();
        }

        static JToken Readings(string url)
        {
            return JObject.Parse(Get(url).ContentString)["results"];
        }

        [Fact]
        public void ConfigurationPagesValidateThenApplyAndABadGaugeRangeIsRefused()
        {
            Start();

            // A page missing accountNum returns ConfigurationItemErrors naming that field, and
            // polling does not start.
            var missing = (ConfigurationItemErrors)host.Run("config Api apiKey=" + Key);
            Assert.Equal("A value is required.", missing.FieldErrors["accountNum"]);
            Assert.False(captured.Logged("Starting to poll"));
            // -1 is refused for elecGaugeRange alone, while the non-numeric "lots" gets its own
            // message.
            var bad = (ConfigurationItemErrors)host.Run("config Ui elecGaugeRange=-1 gasGaugeRange=5");
            Assert.Equal(new[] { "elecGaugeRange" }, bad.FieldErrors.Keys);
            bad = (ConfigurationItemErrors)host.Run("config Ui elecGaugeRange=1 gasGaugeRange=lots");
            Assert.Equal("Invalid number entered.", bad.FieldErrors["gasGaugeRange"]);

            // Valid pages return null, and the complete Api page starts the poll.
            Assert.Null(host.Run("config Ui elecGaugeRange=1 gasGaugeRange=5"));
            Assert.Null(host.Run("config Api apiKey=" + Key + " accountNum=A-1B2C3D4E"));
            Assert.True(captured.Logged("Starting to poll"));
        }

        [Fact]
        public void WithoutAValidKeyEveryRequestIsSkippedAndNoMeterAppears()
        {
            OctopusEnergy driver = Start("config Licence licKey=WRONG-KEY", "config Api apiKey=" + Key + " accountNum=A-1B2C3D4E");
            // The poll is fired by hand; the failed key skips it, so the server sees nothing and
            // no meter device exists.
            Poll(driver);

            Assert.False(driver.IsLicenced);
            Assert.True(captured.Logged("Skipping request, unlicenced"));
            Assert.Empty(requests);
            Assert.Empty(driver.ManagedDevices);
            Assert.False(Processor.Devices.ContainsKey(Elec));
        }

        [Fact]
        public void TheAccountAnswerCreatesOneMeterPerMeterPoint()
        {
            OctopusEnergy driver = WithMeters();

            // Meters are added electricity then gas; the keys are sorted so the check does not
            // depend on dictionary order.
            Assert.Equal(new[] { "added " + Elec, "added " + Gas }, captured.Values(driver, "platform:managedDevices").Select(v => v.ToString()));
            Assert.Equal(new[] { Elec, Gas }, driver.Meters.Keys.OrderBy(k => k));
            object elec = Processor.Devices[Elec], gas = Processor.Devices[Gas];
            Assert.Equal("E-1R-VAR-22-11-01-C", Last(elec, "tariffName"));
            Assert.Equal(new object[] { "1200023456789" }, captured.Values(elec, "mpan"));
            Assert.Equal(new object[] { "9012345678" }, captured.Values(gas, "mpan"));
            Assert.Equal("icFireOn", Last(gas, "titleIcon"));

            // The meters' own requests stop at the same gate.
            requests.Clear();
            // Send is left unreplaced here, so the refresh stops at the gate, gets no response and
            // logs it.
            host.Run("@" + Gas + " OnRefresh");
            Assert.True(captured.Logged("Response was null!"));
            Assert.Empty(requests);
        }

        [Fact]
        public void AMeterPollShowsConsumptionCostUnitPriceAndGauge()
        {
            WithMeters();
            MeterSubDevice meter = Meter(Elec);

            host.Run("@" + Elec + " OnRefresh");

            // Expectations come from the same feed the meter reads: readings[0] is the current
            // value and daily sums every reading sharing its date.
            JToken readings = Readings("/v1/electricity-meter-points/1200023456789/meters/21E1234567/consumption/?page_size=1500");
            double now = (double)readings[0]["consumption"];
            DateTime today = ((DateTime)readings[0]["interval_start"]).Date;
            double daily = readings.Where(r => ((DateTime)r["interval_start"]).Date == today).Sum(r => (double)r["consumption"]);
            Assert.Equal($"{now:0.###} kWh", Last(meter, "currentConsumption"));
            // Pricing is consumption times 24.5p, so 0.3 kWh gives 7.35p.
            Assert.Equal($"{now * 24.5:0.###}p", Last(meter, "pricing"));
            Assert.Equal("24.5p per kWh", Last(meter, "currentPriceLabel"));
            // The gauge is consumption over the 0.5 range, capped at 1: 0.3 kWh gives 0.6 and 0.7
            // gives 1.
            Assert.Equal(Math.Min(1, now / 0.5), (double)Last(meter, "gaugeValue"), 6);
            Assert.Equal($"{daily:0.###} kWh", Last(meter, "consumptionDaily"));
            Assert.Equal(true, Last(meter, "gaugeVisibility"));

            // A Ui page applied after the meters exist changes their gauge's range.
            host.Run("config Ui elecGaugeRange=1000 gasGaugeRange=5");
            // With range 1000 the gauge becomes consumption/1000, showing the new range reaches
            // meters that already exist.
            host.Run("@" + Elec + " OnRefresh");
            Assert.Equal(now / 1000, (double)Last(meter, "gaugeValue"), 6);
        }

        [Fact]
        public void ScrollingGoesToOlderAndNewerReadingsAndAnEarlierMonthKeepsItsTotals()
        {
            WithMeters();
            MeterSubDevice meter = Meter(Gas);
            host.Run("@" + Gas + " OnRefresh");
            JToken days = Readings(GasDays);
            int month = ((DateTime)days[0]["interval_start"]).Month;
            // A week into the month before, so the newest reading is in another week as well.
            int earlier = days.TakeWhile(d => ((DateTime)d["interval_start"]).Month == month).Count() + 7;

            // Each ScrollLeft steps one day older, so after these steps the meter shows
            // days[earlier] as both current and daily, and the monthly total is not zero.
            for (int i = 0; i < earlier; i++) host.Run("@" + Gas + " ScrollLeft");
            double day = (double)days[earlier]["consumption"];
            Assert.Equal($"{day:0.###} kWh", Last(meter, "currentConsumption"));
            Assert.Equal($"{day:0.###} kWh", Last(meter, "consumptionDaily"));
            Assert.NotEqual("0 kWh", Last(meter, "consumptionMonthly"));

            // ScrollRight steps one day newer to days[earlier - 1], and OnRefresh returns to the
            // newest day.
            host.Run("@" + Gas + " ScrollRight");
            Assert.Equal($"{(double)days[earlier - 1]["consumption"]:0.###}", Last(meter, "gaugeLabel"));
            host.Run("@" + Gas + " OnRefresh");
            Assert.Equal($"{(double)days[0]["consumption"]:0.###} kWh", Last(meter, "currentConsumption"));
        }

        [Fact]
        public void SmetsModeAndCalorificValueConvertGasVolumes()
        {
            WithMeters();
            MeterSubDevice meter = Meter(Gas);
            host.Run("@" + Gas + " OnRefresh");
            double today = (double)Readings(GasDays)[0]["consumption"];

            host.Run("@" + Gas + " SelectSmets");
            Assert.Equal("Mode: SMETS2", Last(meter, "smetsLabel"));
            // SMETS2 converts volume to kWh as volume × calorific value × 1.02264 / 3.6, starting
            // from 40; a volume of 2 gives about 22.725 kWh.
            Assert.Equal($"{today * 40 * 1.02264 / 3.6:0.###} kWh", Last(meter, "currentConsumption"));

            // Setting 41.0 replaces the 40 in that formula for the values shown afterwards.
            host.Run("@" + Gas + " SetCalorificValue 41.0");
            Assert.Equal($"{today * 41 * 1.02264 / 3.6:0.###} kWh", Last(meter, "consumptionDaily"));
        }

        [Fact]
        public void RemovingAMeterDeletesIt()
        {
            OctopusEnergy driver = WithMeters();

            // Removal records a "deleted" entry, drops the serial from Processor.Devices and
            // leaves only the gas meter managed.
            host.Run("RemoveDevice " + Elec);

            Assert.Equal("deleted " + Elec, Last(driver, "platform:managedDevices").ToString());
            Assert.False(Processor.Devices.ContainsKey(Elec));
            Assert.Equal(new[] { Gas }, driver.ManagedDevices.Keys);
        }
    }
}
