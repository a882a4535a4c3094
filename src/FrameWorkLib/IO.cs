/*
 * Sends HTTP requests through HttpWebRequest and returns the response body as a UTF-8 string.
 * ServiceFactory holds the marker that the server puts before a serialized exception in an error
 * answer. HttpService keeps content type, headers and timeout as instance state, and CreateRequest
 * copies that state into every new request. The setters must therefore run before HttpPost or
 * HttpGet, and they apply to all later calls on that instance. HttpPost writes the body and then
 * shares ReadResponse with HttpGet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace JalviNo.eShop.FrameWorkLib.IO
{
    public interface IHttpService
    {
        void SetContentType(string contentType);

        void AddHeader(string name, string value);

        void SetTimeOut(int timeout);

        string HttpPost(string url, string postData);

        string HttpGet(string url);
    }

    public static class ServiceFactory
    {
        /// <summary>
        /// 服务端在错误应答中放在序列化异常之前的标记
        /// </summary>
        public static readonly string ErrorPrefix = "#ServerError#";
    }

    /// <summary>
    /// 基于HttpWebRequest的HTTP访问，内容类型、头信息与超时对之后的每个请求有效
    /// </summary>
    public class HttpService : IHttpService
    {
        /// <summary>
        /// Keys ignore case, so AddHeader("Token", …) after AddHeader("token", …) replaces the
        /// value instead of sending both.
        /// </summary>
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string contentType;
        /// <summary>
        /// In milliseconds; 100000 is 100 seconds, the same as HttpWebRequest's own default.
        /// </summary>
        private int timeout = 100000;

        public void SetContentType(string contentType)
        {
            this.contentType = contentType;
        }

        public void AddHeader(string name, string value)
        {
            headers[name] = value;
        }

        public void SetTimeOut(int timeout)
        {
            this.timeout = timeout;
        }

        public string HttpPost(string url, string postData)
        {
            var request = CreateRequest(url, "POST");
            // A null body is sent as an empty one, with ContentLength 0.
            var bytes = Encoding.UTF8.GetBytes(postData ?? "");
            // HttpWebRequest needs ContentLength set before GetRequestStream is called.
            request.ContentLength = bytes.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            return ReadResponse(request);
        }

        public string HttpGet(string url)
        {
            return ReadResponse(CreateRequest(url, "GET"));
        }

        private HttpWebRequest CreateRequest(string url, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.ContentType = contentType;
            request.Timeout = timeout;
            foreach (var header in headers)
            {
                request.Headers[header.Key] = header.Value;
            }
            return request;
        }

        private static string ReadResponse(HttpWebRequest request)
        {
            // GetResponse throws WebException for 4xx and 5xx statuses, so an error body never
            // comes back as a normal result here.
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
