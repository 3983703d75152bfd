// Stand-in for an Audioflow speaker switcher: HTTP, PUT /zones/{id} with body 1 or 0 switches a zone on or off,
// GET /zones lists the zones. It keeps each zone's state.
using System;
using System.Linq;
using System.Net;

namespace Devices
{
    public class Audioflow : HttpStandIn
    {
        public Audioflow(int port, int zones) : base("audioflow", port)
        {
            States = Enumerable.Repeat("off", zones).ToArray();
        }

        /// <summary>The state of each zone (index id - 1): "on" or "off".</summary>
        public string[] States { get; private set; }

        protected override Tuple<int, string> Answer(HttpListenerRequest request, string body)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (request.HttpMethod == "GET" && path == "/zones")
            {
                Print("GET /zones -> {0}", Table());
                return Tuple.Create(200, "{\"zones\":[" + string.Join(",", States.Select((s, i) => Zone(i + 1))) + "]}");
            }
            int id;
            if (!path.StartsWith("/zones/") || !int.TryParse(path.Substring(7), out id) || id < 1 || id > States.Length)
            {
                Print("{0} {1} -> 404", request.HttpMethod, path);
                return Tuple.Create(404, "{\"error\":\"no such zone\"}");
            }
            if (request.HttpMethod != "PUT" || (body != "0" && body != "1"))
            {
                Print("{0} {1} {2} -> 400", request.HttpMethod, path, body);
                return Tuple.Create(400, "{\"error\":\"body must be 0 or 1\"}");
            }
            States[id - 1] = body == "1" ? "on" : "off";
            Print("PUT {0} {1} -> {2}", path, body, Table());
            return Tuple.Create(200, Zone(id));
        }

        string Zone(int id)
        {
            return string.Format("{{\"id\":{0},\"name\":\"Zone {0}\",\"enabled\":1,\"state\":\"{1}\"}}", id, States[id - 1]);
        }

        string Table()
        {
            return string.Join(" ", States.Select((s, i) => "zone" + (i + 1) + " " + s));
        }
    }
}
