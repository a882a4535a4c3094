/*
 * Performs the HTTP work shared by the POS API client. It builds web API and asmx URLs from the
 * server address and POS id, adds headers, and sends posts and gets through the IHttpService
 * resolved from ObjectContainer. It decodes replies with the JSON serializer from the same
 * container, or through a type-restricted BinaryFormatter for DataTable and DataSet. One service
 * object and one serializer live for the whole instance, so content type, timeout and debug
 * settings carry across calls. Each request method sets the content type and timeout again before
 * sending. Failures leave as ApiException carrying the URL and any error response body.
 */
using JalviNo.eShop.FrameWorkLib.Components;
using JalviNo.eShop.FrameWorkLib.IO;
using JalviNo.eShop.FrameWorkLib.Logging;
using JalviNo.eShop.FrameWorkLib.Serializing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JalviNo.eShop.Pos.ApiServiceClient
{
    /// <summary>
    /// Carries the failing request's URL in Url and the server's error response body in extMessage,
    /// so ApiService.Post can log them.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(string message, string url, string _extMsg = "")
            : base(message)
        {
            // This Message property hides Exception.Message. It is given the same text the base
            // constructor receives.
            Message = message;
            Url = url;
            extMessage = _extMsg;
        }

        public string Url
        {
            get;
            set;
        }

        public string Message
        {
            get;
            set;
        }

        public string poseData
        {
            get;
            set;
        }

        public string extMessage
        {
            get;
            set;
        }
    }

    public class BaseService
    {
        /// <summary>
        /// Resolved once per instance and used by every request. Headers, content type and timeout
        /// set on it persist between calls.
        /// </summary>
        protected IHttpService service;
        protected IJsonSerializer serizer;

        private bool isDebug;

        /// <summary>
        /// When true, ApiService.Post uses defaultTimeOut in place of timeouts that the caller did
        /// not mark as explicit.
        /// </summary>
        protected bool isSetGlobalDefaultTimeOut;

        public string ServerAddress
        {
            get;
            set;
        }

        public string PosId
        {
            get;
            set;
        }

        public string localMac
        {
            get;
            set;
        }

        /// <summary>
        /// 设置/获取 客户端日志记录
        /// </summary>
        protected ILogger logger = ObjectContainer.Resolve<ILoggerFactory>().Create("WebApi");

        /// <summary>
        /// 调试时的TIME OUT
        /// </summary>
        private int debugTimeout = 60000;
        /// <summary>
        /// 调试状态下指向本地的WEB API 地址
        /// </summary>
        private string webApiAddressForDebug = "http://localhost:56789/";
        /// <summary>
        /// 调试状态下，指向本地的WEB SERVICE 地址
        /// </summary>
        private string webServiceAddressForDebug = "http://localhost:60098";

        /// <summary>
        /// 不对外公开的默认TIMEOUT时间
        /// 2秒在本机性能好的情况下能把本机的交易数据收到
        /// </summary>
        protected int defaultTimeOut = 3000;

        /// <summary>
        /// 传输过程中外加的http header
        /// </summary>
        internal Dictionary<string, string> headerDic = new Dictionary<string, string>();

        /// <summary>
        /// 设置http头信息，已存在则覆盖，避免web端做过多处理
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void AddOrUpdateHeader(string key, string value)
        {
            // For an existing key the value is replaced, so the last call wins. This differs from
            // the ApiService constructor, which only adds keys.
            if (headerDic.ContainsKey(key))
            {
                headerDic[key] = value;
                return;
            }
            try
            {
                headerDic.Add(key, value);
            }
            catch (Exception ex1)
            {
                // A failure while adding is logged as a warning and not thrown.
                logger.Warn($"添加头信息错误：{ex1.Message}");
            }

        }

        public BaseService()
        {
            service = ObjectContainer.Resolve<IHttpService>();
            serizer = ObjectContainer.Resolve<IJsonSerializer>();

            // Post sets this content type again before each request because WSGet switches the
            // shared service to form encoding.
            service.SetContentType("application/json;charset=utf-8 ");
        }

        /// <summary>
        ///设置本地调试状态(调试说明：使用SetEnvironmentForLocalDebug，设置好调试的web api地址，照常各个请求webapi中的方法即可)
        /// </summary>
        public void SetEnvironmentForLocalDebug(string apiUrl = "http://localhost:56789/", string wsUrl = "http://localhost:60098", int _debugTimeout = 60000)
        {
            webApiAddressForDebug = apiUrl;
            webServiceAddressForDebug = wsUrl;
            // Nothing in this class clears the flag, so debug addresses and the debug timeout stay
            // in force for the rest of the instance's life.
            isDebug = true;
            debugTimeout = _debugTimeout;
        }


        /// <summary>
        /// 不同系统下需要重写该值，
        /// 返回某一系统下的对应的controller name
        /// </summary>
        protected virtual string ControllerName
        {
            get { return "Pos"; }
        }



        /// <summary>
        /// 拼接所有的请求参数
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        protected string MakeParameters(Dictionary<string, string> p)
        {
            // Keys are used as given and values are URL-encoded. For example {"a":"x y","b":"1"}
            // gives "a=x+y&b=1". A null dictionary is not handled here, and callers check for null
            // first.
            if (p.Keys.Count == 0)
                return "";

            StringBuilder sb = new StringBuilder();
            foreach (var i in p)
            {
                sb.Append(string.Format("{0}={1}&", i.Key, System.Net.WebUtility.UrlEncode(i.Value)));
            }

            return sb.ToString().TrimEnd('&');
        }

        /// <summary>
        /// 获取webapi的url
        /// </summary>
        /// <param name="webPath"></param>
        /// <returns></returns>
        protected string GetWebUrl(string webPath, string parameters = "")
        {
            // In debug mode the ServerAddress property itself is overwritten, so the debug address
            // remains visible to other members afterward.
            if (isDebug)
            {
                ServerAddress = webApiAddressForDebug;
            }

            if (!string.IsNullOrEmpty(parameters))
            {
                return string.Format("{0}/api/{1}?{2}&pid={3}", 
                                     ServerAddress.TrimEnd('/'), 
                                     webPath.TrimStart('/'), 
                                     parameters,
                                     PosId).Trim();
            }
            return string.Format("{0}/api/{1}?posId={2}", ServerAddress.TrimEnd('/'), webPath.TrimStart('/'), PosId).Trim();
        }

        /// <summary>
        /// 获取POS服务WebService的url
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        protected string GetPosWsUrl(string action, string WsName = "PosService", string parameters = "")
        {
            // This overwrites ServerAddress with the debug web service address, just as GetWebUrl
            // does with the debug API address.
            if (isDebug)
            {
                ServerAddress = webServiceAddressForDebug;
            }

            if (!string.IsNullOrEmpty(parameters))
            {
                return string.Format("{0}/procode/rtm/{1}.asmx/{2}?{3}", ServerAddress.TrimEnd('/'), WsName, action, parameters);
            }

            return string.Format("{0}/procode/rtm/{1}.asmx/{2}", ServerAddress.TrimEnd('/'), WsName, action);
        }

        internal T Post<T>(string _url, string postData = "", string param = "", int timeout = 30000)
        {
            service.SetContentType("application/json;charset=utf-8 ");
            service.AddHeader("posId", PosId);
            if (!string.IsNullOrEmpty(localMac))
            {
                service.AddHeader("localmac", localMac);
            }
            // Extra headers from headerDic are added after posId and localmac, on every post.
            if (headerDic.Keys.Count() > 0)
            {
                var keys = headerDic.Keys.ToList();
                keys.ForEach(x =>
                {
                    service.AddHeader(x, headerDic[x]);
                });
            }
            // 每次请求都加上客户端时间的TICK值,用于防止REQUEST出现缓存
            service.AddHeader("timetick", DateTime.Now.Ticks.ToString());

            // Debug mode ignores the requested timeout and uses debugTimeout.
            if (isDebug)
            {
                service.SetTimeOut(debugTimeout);
            }
            else
            {
                service.SetTimeOut(timeout);
            }
            string url = GetWebUrl(_url, param);
            try
            {
                var result = service.HttpPost(url, postData);
                // An empty or null response body returns default(T) without trying to deserialize
                // it.
                if (string.IsNullOrEmpty(result)) return default(T);
                return Deserialize<T>(result);
            }
            catch (Exception ex)
            {
                string extMsg = string.Empty;
                if (ex is System.Net.WebException)
                {
                    System.Net.WebException webEx = ex as System.Net.WebException;
                    extMsg = GetErrorResponseContent(webEx);
                }
                // Deserialization errors are also wrapped, because Deserialize runs inside this
                // try. For a WebException the server's error body goes along as extMessage.
                throw new ApiException(ex.Message, url, extMsg);
            }
        }

        private string GetErrorResponseContent(System.Net.WebException e)
        {
            try
            {
                // Reads the error response body as UTF-8. If there is no response or it cannot be
                // read, the result is an empty string.
                using (var s = e.Response.GetResponseStream())
                {

                    using (var reader = new System.IO.StreamReader(s, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch
            {
                return "";
            }
        }


        public T Deserialize<T>(string rst)
        {
            try
            {
                // For DataTable and DataSet the reply is a JSON string that holds Base64 text. An
                // empty inner string yields default(T). If this branch throws, the empty catch
                // lets execution fall through to a plain JSON deserialization of the whole reply
                // into T.
                if (typeof(T) == typeof(System.Data.DataTable) || typeof(T) == typeof(System.Data.DataSet))
                {
                    var reStr = this.Deserialize<string>(rst);
                    if (string.IsNullOrEmpty(reStr)) return default(T);
                    return DeserializeUsingBinary<T>(reStr);
                }
            }
            catch (Exception ex1) { }
            // All other types are deserialized directly by the container's JSON serializer.
            return (T)serizer.Deserialize(rst, typeof(T));

        }


        public T DeserializeUsingBinary<T>(string rst)
        {
            if (typeof(T) == typeof(System.Data.DataTable) || typeof(T) == typeof(System.Data.DataSet))
            {
                byte[] bytes = Convert.FromBase64String(rst);
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // The binder allows only the types in TableSerializationBinder's list. Any other
                // type named in the stream stops deserialization with a SerializationException.
                formatter.Binder = new TableSerializationBinder();
                using (System.IO.Stream ms = new System.IO.MemoryStream(bytes))
                {
                    return (T)formatter.Deserialize(ms);
                }
            }
            // For any other T the Base64 text is ignored and default(T) is returned.
            return default(T);
        }

        public string WSGet(string action, string wsName = "PosServer", string param = "", int timeout = 60000)
        {
            // Switches the shared service to form encoding. The next Post switches it back to
            // JSON.
            service.SetContentType("application/x-www-form-urlencoded ");
            service.SetTimeOut(timeout);

            var url = GetPosWsUrl(action, wsName, param);
            try
            {
                var result = service.HttpGet(url);
                // A null or empty reply is returned as an empty string, which makes the XML
                // parsing in WsGet fail.
                if (string.IsNullOrEmpty(result)) return "";
                return result;
            }
            catch (Exception ex)
            {
                // The action name is put in front of the message, and the request URL travels with
                // the exception.
                throw new ApiException(string.Format("api:{0}请求:{1}", action, ex.Message), url);
            }
        }

    }

    /// <summary>
    /// 只允许DataTable/DataSet自身序列化时写入的类型，应答中其他类型一律拒绝，不予创建
    /// </summary>
    internal class TableSerializationBinder : System.Runtime.Serialization.SerializationBinder
    {
        /// <summary>
        /// Lists the types a DataTable or DataSet stream may name. Anything else in the reply is
        /// refused.
        /// </summary>
        private static readonly Type[] allowedTypes =
        {
            typeof(System.Data.DataTable), typeof(System.Data.DataSet), typeof(System.Data.SerializationFormat),
            typeof(System.Data.SchemaSerializationMode), typeof(System.Data.MappingType), typeof(System.Data.DataSetDateTime),
            typeof(System.Data.PropertyCollection), typeof(Version), typeof(System.Collections.ArrayList),
            typeof(System.Collections.BitArray), typeof(System.Collections.Hashtable), typeof(Guid), typeof(DateTimeOffset),
            typeof(object).Assembly.GetType("System.UnitySerializationHolder"),
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            // Matching uses only the full type name, ignores the assembly name, and returns the
            // first entry whose FullName equals typeName.
            var type = allowedTypes.FirstOrDefault(t => t.FullName == typeName);
            if (type == null)
            {
                throw new System.Runtime.Serialization.SerializationException(string.Format("应答中不允许的类型：{0}", typeName));
            }
            return type;
        }
    }
}
