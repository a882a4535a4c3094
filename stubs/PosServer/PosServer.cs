// A stand-in for the point-of-sale back end (its Web API and its ASMX web services), not the back end:
// it computes each answer from the request so that the client library can be run and tested here.
using JalviNo.eShop.FrameWorkLib.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace JalviNo.eShop.Pos.Stubs
{
    public class PosServer
    {
        private static readonly string[] controllers = { "Pos", "DownLoad", "UpLoad" };

        private readonly HttpListener listener = new HttpListener();

        public PosServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            Console.WriteLine("{0} {1} posId={2} localmac={3}", request.HttpMethod, request.Url.PathAndQuery,
                request.Headers["posId"], request.Headers["localmac"]);
            var segments = request.Url.AbsolutePath.Trim('/').Split('/');
            if (request.HttpMethod == "POST" && segments.Length == 3 && segments[0] == "api"
                && controllers.Contains(segments[1], StringComparer.OrdinalIgnoreCase))
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                Answer(context, 200, "application/json", WebApiAnswer(request, segments[1], body));
            }
            else if (request.HttpMethod == "GET" && segments.Length == 4 && segments[0] == "procode" && segments[1] == "rtm"
                && segments[2].EndsWith(".asmx", StringComparison.OrdinalIgnoreCase))
            {
                if (segments[2].Equals("LicenseService.asmx", StringComparison.OrdinalIgnoreCase))
                {
                    Answer(context, 403, "text/plain", "licence refused");
                    return;
                }
                var json = JsonConvert.SerializeObject(ToDictionary(request.QueryString));
                var xml = new XElement(XName.Get("string", "http://tempuri.org/"), json);
                Answer(context, 200, "text/xml", xml.ToString());
            }
            else
            {
                Answer(context, 404, "text/plain", "no such resource: " + request.Url.AbsolutePath);
            }
        }

        private static string WebApiAnswer(HttpListenerRequest request, string controller, string body)
        {
            try
            {
                if (body.Length == 0)
                {
                    var echo = new { query = ToDictionary(request.QueryString), headers = ToDictionary(request.Headers) };
                    return JsonConvert.SerializeObject(JsonConvert.SerializeObject(echo));
                }
                var token = JToken.Parse(body);
                if (!controller.Equals("DownLoad", StringComparison.OrdinalIgnoreCase))
                {
                    return body;
                }
                object table = token.Type == JTokenType.Array ? (object)token.ToObject<DataTable>() : token.ToObject<DataSet>();
                using (var stream = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(stream, table);
                    return JsonConvert.SerializeObject(Convert.ToBase64String(stream.ToArray()));
                }
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(ServiceFactory.ErrorPrefix + JsonConvert.SerializeObject(ex));
            }
        }

        private static Dictionary<string, string> ToDictionary(System.Collections.Specialized.NameValueCollection values)
        {
            return values.AllKeys.Where(k => k != null).ToDictionary(k => k, k => values[k]);
        }

        private static void Answer(HttpListenerContext context, int status, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public static void Main(string[] args)
        {
            new PosServer(args[0]).Start();
            Console.WriteLine("listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
