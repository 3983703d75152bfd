/*
 * Holds the JSON shapes that Newtonsoft.Json fills from the API's consumption and tariff-rate
 * replies; each property maps to a snake_case field via JsonProperty. A field absent from the JSON
 * keeps its default, so Count reads 0 and Results stays null.
 */
namespace midaLio
{
    /// <summary>
    /// One meter reading: the amount used, and its start and end as API date strings that
    /// OctoCommon parses.
    /// </summary>
    internal sealed class ConsumptionInterval
    {
        public ConsumptionInterval()
        {
        }

        private double _consumption;
        private string _interval_start;
        private string _interval_end;
        [Newtonsoft.Json.JsonProperty("consumption")]
        public double Consumption
        {
            get => _consumption;
            set
            {
                _consumption = value;
            }
        }

        [Newtonsoft.Json.JsonProperty("interval_start")]
        public string IntervalStart
        {
            get => _interval_start;
            set
            {
                _interval_start = value;
            }
        }

        [Newtonsoft.Json.JsonProperty("interval_end")]
        public string IntervalEnd
        {
            get => _interval_end;
            set
            {
                _interval_end = value;
            }
        }
    }
    /// <summary>
    /// A page of readings; the meter checks Count for zero before it indexes into Results.
    /// </summary>
    internal sealed class ConsumptionResponse
    {
        public ConsumptionResponse()
        {
        }

        private int _count;
        private ConsumptionInterval[] _results;

        [Newtonsoft.Json.JsonProperty("count")]
        public int Count
        {
            get => _count;
            set
            {
                _count = value;
            }
        }

        [Newtonsoft.Json.JsonProperty("results")]
        public ConsumptionInterval[] Results
        {
            get => _results;
            set
            {
                _results = value;
            }
        }
    }
    /// <summary>
    /// A page of rate windows that GetRatePricing scans in order, returning the first window that
    /// fully contains an interval.
    /// </summary>
    internal sealed class TariffRateResponse
    {
        public TariffRateResponse()
        {
        }

        private int _count;
        private TariffRate[] _results;
        [Newtonsoft.Json.JsonProperty("count")]
        public int Count
        {
            get => _count;
            set
            {
                _count = value;
            }
        }

        [Newtonsoft.Json.JsonProperty("results")]
        public TariffRate[] Results
        {
            get => _results;
            set
            {
                _results = value;
            }
        }
    }
}
