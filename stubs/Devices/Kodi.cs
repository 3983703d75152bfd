// Stand-in for a Kodi media centre: JSON-RPC over HTTP POST /jsonrpc with Basic credentials. It keeps the player
// (stopped, playing, paused), the window on screen and the selected item, and answers each call from them.
using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Devices
{
    public class Kodi : HttpStandIn
    {
        static readonly string[] HomeMenu = { "Movies", "TV shows", "Music", "Pictures", "Videos", "Settings" };
        const int Columns = 3;

        readonly string user;
        readonly string password;

        public Kodi(int port, string user, string password) : base("kodi", port)
        {
            this.user = user;
            this.password = password;
            Player = "stopped";
            Window = "home";
        }

        public string Player { get; private set; }
        public string Window { get; private set; }
        public int Selected { get; private set; }
        public string NowPlaying { get; private set; }

        /// <summary>The item under the cursor: a home menu entry, or an entry of the open window.</summary>
        public string SelectedItem
        {
            get { return Window == "home" ? HomeMenu[Selected] : Window + " " + (Selected + 1); }
        }

        protected override Tuple<int, string> Answer(HttpListenerRequest request, string body)
        {
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/jsonrpc")
                return Tuple.Create(404, string.Empty);
            if (!Authorized(request, user, password))
            {
                Print("401 for {0}", request.Headers["Authorization"]);
                return Tuple.Create(401, "Unauthorized");
            }
            JObject call;
            try { call = JObject.Parse(body); }
            catch (Exception) { return Tuple.Create(200, Error(null, -32700, "Parse error.")); }
            JToken id = call["id"];
            string method = (string)call["method"];
            // Only method and id are read from the call: params are ignored, so Player.PlayPause
            // and Player.Stop succeed here without the playerid that Kodi requires for them.
            JToken result = Call(method);
            if (result == null) return Tuple.Create(200, Error(id, -32601, "Method not found."));
            Print("{0} -> player {1}, window {2}, selected {3}{4}", method, Player, Window, SelectedItem,
                NowPlaying != null ? ", playing " + NowPlaying : string.Empty);
            return Tuple.Create(200, new JObject { ["id"] = id, ["jsonrpc"] = "2.0", ["result"] = result }.ToString(Newtonsoft.Json.Formatting.None));
        }

        JToken Call(string method)
        {
            switch (method)
            {
                case "Player.PlayPause":
                    if (Player == "playing") Player = "paused";
                    else
                    {
                        if (Player == "stopped") NowPlaying = SelectedItem;
                        Player = "playing";
                    }
                    return new JObject { ["speed"] = Player == "playing" ? 1 : 0 };
                case "Player.Stop":
                    Player = "stopped";
                    NowPlaying = null;
                    return "OK";
                case "Input.Up": return Move(-Columns);
                case "Input.Down": return Move(Columns);
                case "Input.Left": return Move(-1);
                case "Input.Right": return Move(1);
                case "Input.Select":
                    if (Window == "home")
                    {
                        Window = HomeMenu[Selected];
                        Selected = 0;
                    }
                    else
                    {
                        NowPlaying = SelectedItem;
                        Player = "playing";
                    }
                    return "OK";
                case "Input.Back":
                case "Input.Home":
                    if (Window != "home") Selected = Array.IndexOf(HomeMenu, Window);
                    Window = "home";
                    return "OK";
                default:
                    return null;
            }
        }

        JToken Move(int step)
        {
            int count = Window == "home" ? HomeMenu.Length : 12;
            Selected = Math.Max(0, Math.Min(count - 1, Selected + step));
            return "OK";
        }

        static string Error(JToken id, int code, string message)
        {
            return new JObject { ["id"] = id, ["jsonrpc"] = "2.0", ["error"] = new JObject { ["code"] = code, ["message"] = message } }
                .ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
