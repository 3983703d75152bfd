// dotnet run --project host -- <Driver> [<ip> <port>] [Attribute=Value ...], then one call a line on stdin.
using System;
using System.Linq;
using Crestron.SimplSharp;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: <Driver> [<ip> <port>] [Attribute=Value ...]");
                return 2;
            }
            System.Net.IPAddress ip;
            // TCP only when there are three or more arguments and the second parses as an address;
            // "Driver Volume=5" has tcp false, so its attributes start at index 1.
            bool tcp = args.Length >= 3 && System.Net.IPAddress.TryParse(args[1], out ip);
            // Subscribed before Start so that feedback raised while the driver starts is printed
            // too.
            Processor.Feedback += (source, name, value) => Console.WriteLine("[{0}] {1} = {2}", Label(source), name, value);

            // The port and start-up run outside any catch, so a bad port or a failing start ends
            // the process.
            DriverHost host = DriverHost.Start(args[0], tcp ? args[1] : null, tcp ? int.Parse(args[2]) : 0, args.Skip(tcp ? 3 : 1));
            Console.WriteLine("{0} started; type <Method> [args], @<id> <Method> [args], Name=Value or wait <ms>.", host.Device.GetType().FullName);
            string line;
            // Reads until stdin ends, so piped input closes the session; a failing line prints "!"
            // and its message, and the loop goes on.
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    object result = host.Run(line);
                    if (result != null) Console.WriteLine("> {0}", result);
                }
                catch (Exception e)
                {
                    Console.WriteLine("! {0}", e.Message);
                }
            }
            return 0;
        }

        /// <summary>A paired device or sub-device shows as it is called, @id; anything else by its type.</summary>
        static string Label(object source)
        {
            // Matching uses reference equality; a source with no paired entry shows by its type
            // name.
            return Processor.Devices.Where(d => d.Value == source).Select(d => "@" + d.Key).FirstOrDefault() ?? source.GetType().Name;
        }
    }
}
