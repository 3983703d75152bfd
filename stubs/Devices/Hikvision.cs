// Stand-in for a Hikvision NVR: ISAPI over HTTP with XML bodies and Basic credentials. It models an NVR with eight
// cameras and two video outputs, keeps the live layout of each output (the channel in each window) and each camera's
// pan, tilt and zoom motion, and answers each request from them with a <ResponseStatus>.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Devices
{
    public class Hikvision : HttpStandIn
    {
        static readonly XNamespace Isapi = "http://www.isapi.org/ver20/XMLSchema";
        static readonly string[] Outputs = { "HDMI", "VGA" };
        static readonly int[] Frames = { 1, 4, 9 };
        static readonly int[] SwitchTimes = { 0, 5, 10, 20 };
        public const int Channels = 8;

        readonly string user;
        readonly string password;

        public Hikvision(int port, string user, string password) : base("hikvision", port)
        {
            this.user = user;
            this.password = password;
        }

        /// <summary>The live layout of each output: the channel in each window of its frame (0 for none).</summary>
        public readonly ConcurrentDictionary<string, int[]> Layouts = new ConcurrentDictionary<string, int[]>();

        /// <summary>Each camera's motion: pan, tilt and zoom speeds.</summary>
        public readonly ConcurrentDictionary<int, int[]> Motion = new ConcurrentDictionary<int, int[]>();

        protected override string ContentType { get { return "application/xml"; } }

        protected override Tuple<int, string> Answer(HttpListenerRequest request, string body)
        {
            string path = request.Url.AbsolutePath;
            if (!Authorized(request, user, password))
            {
                Print("{0} {1} -> 401", request.HttpMethod, path);
                return Status(401, path, 4, "Invalid Operation");
            }
            string[] parts = path.Split('/');
            try
            {
                if (request.HttpMethod == "GET" && path == "/ISAPI/System/Video/outputs/PreviewSwitch/capabilities")
                {
                    Print("GET {0}", path);
                    return Tuple.Create(200, Capabilities());
                }
                if (request.HttpMethod == "PUT" && path == "/ISAPI/System/Video/outputs/PreviewSwitch")
                    return Switch(path, request.QueryString["groupID"], request.QueryString["videoOutType"], int.Parse(request.QueryString["previewFrameNo"]), XDocument.Parse(body));
                if (request.HttpMethod == "PUT" && parts.Length == 7 && path.StartsWith("/ISAPI/ContentMgmt/PTZCtrlProxy/channels/") && parts[6] == "continuous")
                    return Move(path, int.Parse(parts[5]), XDocument.Parse(body));
            }
            catch (Exception e)
            {
                Print("{0} {1} -> 400 {2}", request.HttpMethod, path, e.Message);
                return Status(400, path, 5, "Invalid XML Format");
            }
            Print("{0} {1} -> 404", request.HttpMethod, path);
            return Status(404, path, 4, "Invalid Operation");
        }

        string Capabilities()
        {
            return new XElement(Isapi + "PreviewSwitchVideoOutCap", new XAttribute("version", "2.0"),
                new XElement(Isapi + "groupNo", new XAttribute("min", 1), new XAttribute("max", 1)),
                new XElement(Isapi + "videoOutType", new XAttribute("opt", string.Join(",", Outputs))),
                new XElement(Isapi + "previewFrameNo", new XAttribute("opt", string.Join(",", Frames))),
                new XElement(Isapi + "switchTime", new XAttribute("opt", string.Join(",", SwitchTimes))),
                new XElement(Isapi + "DisplayWindowList", new XElement(Isapi + "DisplayWindow",
                    new XElement(Isapi + "id", new XAttribute("min", 1), new XAttribute("max", Frames.Max())),
                    new XElement(Isapi + "displayChannelNo", new XAttribute("min", 0), new XAttribute("max", Channels)))))
                .ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Shows the windows' channels on the output, in a frame of that many windows.</summary>
        Tuple<int, string> Switch(string path, string group, string output, int frame, XDocument body)
        {
            var layout = new int[frame];
            string fault = group != "1" ? "no group " + group
                : !Outputs.Contains(output) ? "no output " + output
                : !Frames.Contains(frame) ? "no frame of " + frame + " windows" : null;
            foreach (XElement window in body.Descendants(Isapi + "DisplayWindow"))
            {
                int id = (int)window.Element(Isapi + "id");
                int channel = (int)window.Element(Isapi + "displayChannelNo");
                if (channel == 0) continue;
                if (channel < 0 || channel > Channels) fault = fault ?? "no channel " + channel;
                else if (id < 1 || id > frame) fault = fault ?? "no window " + id;
                else layout[id - 1] = channel;
            }
            if (fault != null)
            {
                Print("PUT {0} -> 400 {1}", path, fault);
                return Status(400, path, 6, "Invalid Content");
            }
            Layouts[output] = layout;
            Print("PUT {0} -> {1} shows {2}", path, output, string.Join(",", layout));
            return Status(200, path, 1, "OK");
        }

        /// <summary>Sets the motion of the camera behind a channel's main stream (channel N is N01).</summary>
        Tuple<int, string> Move(string path, int id, XDocument body)
        {
            int camera = id / 100;
            int[] motion = { (int)body.Root.Element(Isapi + "pan"), (int)body.Root.Element(Isapi + "tilt"), (int)body.Root.Element(Isapi + "zoom") };
            if (id % 100 != 1 || camera < 1 || camera > Channels || motion.Any(m => m < -100 || m > 100))
            {
                Print("PUT {0} -> 400 no camera {1} or speed out of range", path, id);
                return Status(400, path, 6, "Invalid Content");
            }
            Motion[camera] = motion;
            Print("PUT {0} -> camera {1} pan {2}, tilt {3}, zoom {4}", path, camera, motion[0], motion[1], motion[2]);
            return Status(200, path, 1, "OK");
        }

        static Tuple<int, string> Status(int http, string path, int code, string text)
        {
            // The ResponseStatus here holds only requestURL, statusCode and statusString, while a
            // Hikvision device also sends a subStatusCode, such as ok or badXmlFormat, beside
            // them.
            return Tuple.Create(http, new XElement(Isapi + "ResponseStatus", new XAttribute("version", "2.0"),
                new XElement(Isapi + "requestURL", path), new XElement(Isapi + "statusCode", code),
                new XElement(Isapi + "statusString", text)).ToString(SaveOptions.DisableFormatting));
        }
    }
}
