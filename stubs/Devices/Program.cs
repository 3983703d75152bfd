// Console front of the device stand-ins: dotnet run --project stubs/Devices -- <device> <port> [options]
using System;
using System.Linq;
using System.Threading;

namespace Devices
{
    public static class Program
    {
        const string Usage = "usage: <device> <port> [options]\n" +
            "  kodi <port> [user] [password]      (default user kodi, password kodi)\n" +
            "  hikvision <port> [user] [password] (default user admin, password admin)\n" +
            "  kramer <port> [inputs] [outputs]   (default 4 4)\n" +
            "  zappiti <port> [code ...]          (codes its firmware lacks, answered as unknown)\n" +
            "  audioflow <port> [zones]           (default 4)\n" +
            "  moon <port>\n" +
            "  octopus <port> [apiKey]            (default key sk_test_octopus; account and meters from Octopus.json)\n" +
            "  jvc <port> [password] [idle-ms]    (no network password by default; closes a link idle for idle-ms, 0 never)\n" +
            "  caldedor <port>                    (then type hide <shade id> or show <shade id>)\n" +
            "  aurora <port> [receivers]          (default 4; receiver M listens at 127.0.0.M)\n" +
            "  justaddpower <port> [receivers]    (default 4; receiver M listens at 127.0.0.M)\n" +
            "  turtleav <port> [encoders] [decoders] (default 4 4; encoders 001.., decoders 101..)\n" +
            "  futureautomation <port>            (then type a key of the unit's keypad: out, in, stop, a ... f, ...)\n" +
            "  skyq <port> [http-port] [on]       (remote port; status API on 9006 by default; starts in standby unless on)\n" +
            "  givenergy <port> [apiKey]          (default key givenergy-test-key; then type time hh:mm or time now)";

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            int port = int.Parse(args[1]);
            StandIn device;
            switch (args[0].ToLowerInvariant())
            {
                case "kodi":
                    device = new Kodi(port, Arg(args, 2, "kodi"), Arg(args, 3, "kodi"));
                    break;
                case "hikvision":
                    device = new Hikvision(port, Arg(args, 2, "admin"), Arg(args, 3, "admin"));
                    break;
                case "kramer":
                    device = new Kramer(port, int.Parse(Arg(args, 2, "4")), int.Parse(Arg(args, 3, "4")));
                    break;
                case "zappiti":
                    device = new Zappiti(port, args.Skip(2).ToArray());
                    break;
                case "audioflow":
                    device = new Audioflow(port, int.Parse(Arg(args, 2, "4")));
                    break;
                case "moon":
                    device = new Moon(port);
                    break;
                case "octopus":
                    device = new Octopus(port, Arg(args, 2, "sk_test_octopus"));
                    break;
                case "jvc":
                    device = new Jvc(port, Arg(args, 2, ""), int.Parse(Arg(args, 3, "0")));
                    break;
                case "caldedor":
                    device = new CaldeDor(port);
                    break;
                case "aurora":
                    device = new Aurora(port, int.Parse(Arg(args, 2, "4")));
                    break;
                case "justaddpower":
                    device = new JustAddPower(port, int.Parse(Arg(args, 2, "4")));
                    break;
                case "turtleav":
                    device = new TurtleAv(port, int.Parse(Arg(args, 2, "4")), int.Parse(Arg(args, 3, "4")));
                    break;
                case "futureautomation":
                    device = new FutureAutomation(port);
                    break;
                case "skyq":
                    device = new Sky(port, int.Parse(Arg(args, 2, "9006")), Arg(args, 3, "standby") != "on");
                    break;
                case "givenergy":
                    device = new GivEnergyCloud(port, Arg(args, 2, "givenergy-test-key"));
                    break;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
            device.Start();
            device.ControlledBy(Console.In);
            Console.WriteLine("{0} stand-in listening on port {1}; Ctrl+C ends it.", device.Name, port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static string Arg(string[] args, int index, string fallback)
        {
            return args.Length > index ? args[index] : fallback;
        }
    }
}
