// Stand-in for a Zappiti media player: HTTP GET /remoteCmd?command=<code>, one remote key per request. It keeps
// the screen (home or library), the cursor on it and the player (stopped, playing, paused), and answers from them.
using System;
using System.Net;

namespace Devices
{
    public class Zappiti : HttpStandIn
    {
        static readonly string[] HomeMenu = { "Movies", "TV shows", "Music", "Settings" };
        const int Columns = 2, LibraryItems = 8;

        readonly string[] lacking;

        /// <summary>A player whose firmware lacks the codes given (it answers them as unknown).</summary>
        public Zappiti(int port, params string[] lacking) : base("zappiti", port)
        {
            this.lacking = lacking;
            Player = "stopped";
            Screen = "home";
        }

        public string Player { get; private set; }
        public string Screen { get; private set; }
        public int Cursor { get; private set; }
        public string NowPlaying { get; private set; }

        string Selected
        {
            get { return Screen == "home" ? HomeMenu[Cursor] : Screen + " " + (Cursor + 1); }
        }

        protected override Tuple<int, string> Answer(HttpListenerRequest request, string body)
        {
            if (request.HttpMethod != "GET" || request.Url.AbsolutePath != "/remoteCmd")
                return Tuple.Create(404, "{\"status\":\"error\",\"message\":\"not found\"}");
            string code = request.QueryString["command"];
            if (Array.IndexOf(lacking, code) >= 0 || !Press(code))
            {
                Print("{0} -> unknown code", code);
                return Tuple.Create(400, "{\"status\":\"error\",\"message\":\"unknown command\"}");
            }
            Print("{0} -> player {1}, screen {2}, selected {3}{4}", code, Player, Screen, Selected,
                NowPlaying != null ? ", playing " + NowPlaying : string.Empty);
            return Tuple.Create(200, string.Format("{{\"status\":\"ok\",\"player\":\"{0}\",\"screen\":\"{1}\",\"cursor\":{2}}}", Player, Screen, Cursor));
        }

        bool Press(string code)
        {
            switch (code)
            {
                case "playpause":
                    if (Player == "playing") Player = "paused";
                    else
                    {
                        if (Player == "stopped") NowPlaying = Selected;
                        Player = "playing";
                    }
                    return true;
                case "stop":
                    Player = "stopped";
                    NowPlaying = null;
                    return true;
                case "up": return Move(-Columns);
                case "down": return Move(Columns);
                case "left": return Move(-1);
                case "right": return Move(1);
                case "ok":
                    if (Screen == "home")
                    {
                        Screen = HomeMenu[Cursor];
                        Cursor = 0;
                    }
                    else
                    {
                        NowPlaying = Selected;
                        Player = "playing";
                    }
                    return true;
                case "back":
                case "home":
                    Cursor = Screen == "home" || code == "home" ? 0 : Array.IndexOf(HomeMenu, Screen);
                    Screen = "home";
                    return true;
                default:
                    return false;
            }
        }

        bool Move(int step)
        {
            int count = Screen == "home" ? HomeMenu.Length : LibraryItems;
            Cursor = Math.Max(0, Math.Min(count - 1, Cursor + step));
            return true;
        }
    }
}
