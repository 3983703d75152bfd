// Stand-in for a CaldeDor shade gateway: HTTP REST under /sgbms/v1. It keeps a few shades (name, room, model,
// presets, position, visibility) and groups of them; a command moves a shade over time (opening or closing, then
// open, closed or stopped). Replies are bare member lists ("name":{...}) that the gateway wraps in braces.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Devices
{
    /// <summary>
    /// Serves the shade gateway's HTTP paths from a fixed set of three shades and two groups. A
    /// path that fails the pattern, or any call other than a matching GET or a POST command, gives
    /// 404 with an empty body. A shade keeps no stored position: Move records where it starts, its
    /// target and the start time, and Position works out progress at 100 points a second. For
    /// example, a move from 40 to 100 reads 70 half a second later. JSON replies lose their outer
    /// braces, and a preset command drops any shade whose preset is missing or zero.
    /// </summary>
    public class CaldeDor : HttpStandIn
    {
        /// <summary>Position points a shade travels per second; 100 is open, 0 closed.</summary>
        const double Speed = 100;

        class Shade
        {
            public int Id;
            public string Name, Room, Model;
            public double[] Presets;
            public bool Visible = true;
            public double From, Target;
            public DateTime Started;
            public string Settled;

            /// <summary>Where the shade is now, and its status: moving, or settled where it stopped.</summary>
            public double Position
            {
                get
                {
                    double travelled = Speed * (DateTime.Now - Started).TotalSeconds;
                    return travelled >= Math.Abs(Target - From) ? Target : From + Math.Sign(Target - From) * travelled;
                }
            }

            public string Status
            {
                get { return Position == Target ? Settled : Target > From ? "opening" : "closing"; }
            }

            /// <summary>Moves to the target, or stops where it is without one.</summary>
            public void Move(double? target)
            {
                From = Position;
                Target = target ?? From;
                Started = DateTime.Now;
                Settled = Target >= 100 ? "open" : Target <= 0 ? "closed" : "stopped";
            }
        }

        readonly List<Shade> shades = new List<Shade>
        {
            new Shade { Id = 1, Name = "Bay window", Room = "Living room", Model = "Roller 40", Presets = new double[] { 0, 25, 0, 80 }, Settled = "closed" },
            new Shade { Id = 2, Name = "Patio door", Room = "Living room", Model = "Roller 40", Presets = new double[] { 50, 0, 0, 0 }, From = 100, Target = 100, Settled = "open" },
            new Shade { Id = 3, Name = "Skylight", Room = "Kitchen", Model = "Skylight 20", Presets = new double[] { 30, 60, 90, 0 }, From = 40, Target = 40, Settled = "stopped" },
        };

        readonly Dictionary<int, Tuple<string, int[]>> groups = new Dictionary<int, Tuple<string, int[]>>
        {
            { 1, Tuple.Create("Living room", new[] { 1, 2 }) },
            { 2, Tuple.Create("Ground floor", new[] { 1, 2, 3 }) },
        };

        public CaldeDor(int port) : base("caldedor", port) { }

        public string Status(int shade) { lock (this) return Find(shade).Status; }

        public double Position(int shade) { lock (this) return Math.Round(Find(shade).Position, 1); }

        /// <summary>Shows or hides a shade in the device list, as the gateway's own app does.</summary>
        public void SetVisible(int shade, bool visible)
        {
            lock (this) Find(shade).Visible = visible;
            Print("shade {0} {1}", shade, visible ? "visible" : "hidden");
        }

        /// <summary>"hide N" and "show N" typed at the console.</summary>
        protected override void Typed(string line)
        {
            Match m = Regex.Match(line, @"^(hide|show) (\d+)$");
            if (m.Success) SetVisible(int.Parse(m.Groups[2].Value), m.Groups[1].Value == "show");
            else Console.WriteLine("type: hide <shade id> | show <shade id>");
        }

        Shade Find(int id) { return shades.FirstOrDefault(s => s.Id == id); }

        protected override Tuple<int, string> Answer(HttpListenerRequest request, string body)
        {
            Match m = Regex.Match(request.Url.AbsolutePath, @"^/sgbms/v1/(gateway|device|group)(?:/(list|\d+)(?:/(status|command))?)?$");
            Tuple<int, string> answer = m.Success ? Answer(request.HttpMethod, m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, body) : null;
            answer = answer ?? Tuple.Create(404, string.Empty);
            Print("{0} {1}{2} -> {3} {4}", request.HttpMethod, request.Url.AbsolutePath, body.Length > 0 ? " " + body : string.Empty, answer.Item1, answer.Item2);
            return answer;
        }

        Tuple<int, string> Answer(string method, string resource, string item, string action, string body)
        {
            int id;
            int.TryParse(item, out id);
            Shade shade = resource == "device" ? Find(id) : null;
            Tuple<string, int[]> group = resource == "group" && groups.ContainsKey(id) ? groups[id] : null;
            JToken reply;
            if (method == "POST" && action == "command" && (shade != null || group != null))
                return Command(group != null ? group.Item2.Select(Find).ToArray() : new[] { shade }, body);
            if (method != "GET") return null;
            if (resource == "gateway" && item == "")
                reply = new JObject { ["gateway"] = new JObject { ["name"] = "CaldeDor", ["serial"] = "SG0001", ["nports"] = 2 } };
            else if (resource == "device" && item == "list")
                reply = new JObject { ["devicelist"] = new JArray(shades.Select(s => new JObject { ["id"] = s.Id, ["visible"] = s.Visible ? 1 : 0 })) };
            else if (resource == "group" && item == "list")
                reply = new JObject { ["grouplist"] = new JArray(groups.Keys) };
            else if (shade != null && action == "")
                reply = new JObject { ["device"] = new JObject { ["id"] = id, ["name"] = shade.Name, ["room"] = shade.Room, ["model"] = shade.Model, ["visible"] = shade.Visible ? 1 : 0, ["presets"] = new JArray(shade.Presets) } };
            else if (shade != null && action == "status")
                reply = new JObject { ["status"] = new JObject { ["id"] = id, ["status"] = shade.Status, ["position"] = Math.Round(shade.Position, 1) } };
            else if (group != null && action == "")
                reply = new JObject { ["group"] = new JObject { ["id"] = id, ["name"] = group.Item1, ["members"] = new JArray(group.Item2) } };
            else if (group != null && action == "status")
                reply = new JObject { ["groupstatus"] = new JObject { ["id"] = id, ["status"] = new JArray(group.Item2.Select(s => Find(s).Status)) } };
            else
                return null;
            string json = reply.ToString(Newtonsoft.Json.Formatting.None);
            return Tuple.Create(200, json.Substring(1, json.Length - 2));
        }

        /// <summary>command={"action":"open"|"close"|"stop"} or {"action":"move","position":P} or {"action":"move","preset":N}.</summary>
        Tuple<int, string> Command(Shade[] targets, string body)
        {
            JObject command;
            try { command = JObject.Parse(body.StartsWith("command=") ? body.Substring(8) : string.Empty); }
            catch (Exception) { return Tuple.Create(400, "bad command"); }
            string action = (string)command["action"];
            int preset = command["preset"] != null ? (int)command["preset"] : 0;
            if (action == "move" && command["preset"] != null)
                targets = targets.Where(s => preset >= 1 && preset <= s.Presets.Length && s.Presets[preset - 1] > 0).ToArray();
            if (targets.Length == 0) return Tuple.Create(400, "no preset " + preset);
            if (action == "open" || action == "close")
                foreach (Shade s in targets) s.Move(action == "open" ? 100 : 0);
            else if (action == "stop")
                foreach (Shade s in targets) s.Move(null);
            else if (action == "move" && command["position"] != null)
                foreach (Shade s in targets) s.Move(Math.Max(0, Math.Min(100, (double)command["position"])));
            else if (action == "move" && command["preset"] != null)
                foreach (Shade s in targets) s.Move(s.Presets[preset - 1]);
            else
                return Tuple.Create(400, "bad command");
            foreach (Shade s in targets) Print("shade {0} {1} from {2:0.#} to {3:0.#}", s.Id, s.Status, s.From, s.Target);
            return Tuple.Create(200, string.Empty);
        }
    }
}
