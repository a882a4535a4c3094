/*
 * Sends a POS client's requests to a web API or to asmx web services and turns the replies into
 * typed objects. ApiService extends BaseService. Its Post picks a timeout, builds the
 * "/controller/action" path and query string, and times the call. On failure it logs through the
 * class logger and the caller's delegate, then rethrows a plain Exception. Its Create methods hand
 * out PosServiceBase builders bound to this instance, and they call back into Post or WsGet.
 * ApiServiceFactoryBase is an abstract front end whose SendRequest methods build those builders
 * with a service name parameter and an optional JSON body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalviNo.eShop.FrameWorkLib.Components;
using JalviNo.eShop.FrameWorkLib.IO;
using JalviNo.eShop.FrameWorkLib.Logging;
using JalviNo.eShop.FrameWorkLib.Serializing;

namespace JalviNo.eShop.Pos.ApiServiceClient
{
    /// <summary>
    /// Holds the POS id, server address, optional MAC and extra headers through BaseService. Every
    /// request it makes ends in BaseService.Post for the web API or in BaseService.WSGet for web
    /// services.
    /// </summary>
    public class ApiService : BaseService
    {
        /// <summary>
        /// API连接的写日志方式
        /// </summary>
        Action<string> _WriteErrorLog;

        /// <summary>
        /// Writes the message to the "WebApi" logger and then to the delegate passed to the
        /// constructor. The delegate is invoked directly, so any instance whose error paths can be
        /// reached needs a non-null delegate.
        /// </summary>
        public void WriteErrorLog(string message)
        {
            logger.Error(message);
            _WriteErrorLog(message);
        }


        /// <summary>
        /// 网络访问方法
        /// </summary>
        /// <param name="serverAddress">请求的服务器地址</param>
        /// <param name="posId">要访问的收银机ID</param>
        /// <param name="Log">写日志的方法</param>
        public ApiService(string serverAddress, string posId, Action<string> Log)
        {
            ServerAddress = serverAddress;
            PosId = posId;
            _WriteErrorLog = Log;
        }

        /// <summary>
        /// When localMac is not empty, it is sent as the "localmac" header on every web API post
        /// from this instance.
        /// </summary>
        public ApiService(string serverAddress, string posId, string localMac, Action<string> Log)
            : this(serverAddress, posId, Log)
        {
            this.localMac = localMac;
        }

        /// <summary>
        /// Copies every entry of headers into headerDic, which is still empty at this point. A null
        /// or empty dictionary adds nothing. These headers go out with every BaseService.Post but
        /// not with WSGet.
        /// </summary>
        public ApiService(string serverAddress, string posId, Dictionary<string, string> headers, Action<string> Log)
            : this(serverAddress, posId, Log)
        {
            if (headers != null)
            {
                var keys = headers.Keys.ToList();
                if (keys.Count > 0)
                {
                    keys.ForEach(x =>
                    {
                        if (!headerDic.ContainsKey(x))
                        {
                            headerDic.Add(x, headers[x]);
                        }
                    });
                }
            }
        }

        public static void ApiCompleted()
        {
        }

        /// <summary>
        /// 默认的TIMEOUT过期时间，时间长短须根据当前POS与MIS之间的网络及数据库性能多做测试后进行调整
        /// </summary>
        /// <param name="timeOut"></param>
        public void SetApiDefaultTimeOut(int timeOut)
        {
            // After this call, Post replaces its timeout argument with this value unless the
            // caller passes isSetTimeOut = true. PosServiceBase sets that flag only through
            // SetTimeout, which includes the 5-minute upload builders.
            isSetGlobalDefaultTimeOut = true;
            defaultTimeOut = timeOut;
        }

        /// <summary>
        /// 通用Post访问，并把相应的内容直接转化伟XML对象
        /// API的访问须至最小范围（此条没有必要做）
        /// </summary>
        /// <typeparam name="T">返回的类型</typeparam>
        /// <param name="action"></param>
        /// <param name="parameter"></param>
        /// <param name="postData"></param>
        /// <param name="_controllerName"></param>
        /// <returns></returns>
        public T Post<T>(string action, Dictionary<string, string> parameter = null, string postData = "",
            string _controllerName = "", int timeout = 15000, bool isSetTimeOut = false)
        {
            // -1 marks "timing never started". If anything throws before PrePost runs, st stays -1
            // and AfterPost writes no timing line.
            int st = -1;
            string url = "", param = "";
            bool isError = false;
            // Example: after SetApiDefaultTimeOut(8000), a call with timeout 10000 and
            // isSetTimeOut false runs with 8000, while the same call with isSetTimeOut true keeps
            // 10000. In debug mode BaseService.Post uses its debug timeout instead.
            if (!isSetTimeOut)
            {
                if (isSetGlobalDefaultTimeOut)
                {
                    timeout = defaultTimeOut;
                }
            }
            try
            {
                // techo 之类的交易没有MIS端处理过程，所以不取ControlerName为空时则使用默认的ControllerName
                var cName = string.IsNullOrEmpty(_controllerName) ? ControllerName : _controllerName;
                param = parameter == null ? "" : MakeParameters(parameter);
                // An empty _controllerName falls back to the ControllerName property, "Pos". With
                // action "GetItems" this gives "/Pos/GetItems", which GetWebUrl places after
                // "{ServerAddress}/api/".
                url = string.Format("/{0}/{1}", cName, action);
                st = PrePost(action);
                var result = this.Post<T>(url, postData, param, timeout);
                return result;
            }
            catch (ApiException aex)
            {
                // BaseService.Post wraps both transport and deserialization failures in
                // ApiException. This branch logs the URL, the body sent and the server's error
                // response text, but rethrows only the short message.
                isError = true;
                var message = string.Format("Api连接{0}方法异常：{1}", action, aex.Message);
                var detailMsg = string.Format("Api连接{0}方法异常：{1},地址：{2},PostData【{3}】,详细信息:{4}", action, aex.Message, aex.Url, postData, aex.extMessage);
                WriteErrorLog(detailMsg);
                throw new Exception(message);
            }
            catch (Exception ex)
            {
                // Catches failures raised outside BaseService.Post, such as building the parameter
                // string. Only the short message is logged here.
                isError = true;
                var message = string.Format("Api连接{0}方法异常：{1}", action, ex.Message);
                WriteErrorLog(message);
                throw new Exception(message);
            }
            finally
            {
                // Runs on both success and failure, before any exception leaves the method.
                // AfterPost itself logs only successful calls.
                AfterPost(action, st, isError, timeout, param, postData);
            }
        }


        /// <summary>
        /// 用Json将对象转化为POST数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public string MakePostData<T>(T obj)
            where T : class
        {
            // Shares the instance's JSON serializer with Deserialize. PosServiceBase.AddPostData
            // uses it to build the request body.
            var result = serizer.Serialize(obj);
            return result;
        }
       
        /// <summary>
        /// 新的WEBAPI 调用方式
        /// </summary>
        /// <param name="action"></param>
        /// <param name="controllerName"></param>
        /// <returns></returns>
        public PosServiceBase Create(string action, string controllerName = "Pos")
        {
            // Passing an empty wsName keeps the builder's "PosServer" default. A non-empty
            // controller name makes the builder's Result methods use the web API path.
            return new PosServiceBase(this, action, "", controllerName);
        }

        public PosServiceBase CreateDownLoadApiService(string action)
        {
            return Create(action, "DownLoad");
        }

        public PosServiceBase CreateUpLoadApiService(string action)
        {
            // SetTimeout also marks the timeout as explicit, so a global default from
            // SetApiDefaultTimeOut does not shorten uploads. Debug mode still substitutes its own
            // timeout.
            PosServiceBase psb = Create(action, "UpLoad");
            // UpLoad的WEB SERVICE超时设置为5分钟
            psb.SetTimeout(300000);
            return psb;
        }

        public PosServiceBase CreateLicenseServiceUsingWS(string action)
        {
            // The empty controller name makes Result<T> on this builder go through WsGet to the
            // "LicenseService" asmx endpoint. ResultFromString and Result() still post to the web
            // API with the "Pos" controller.
            return new PosServiceBase(this, action, "LicenseService", "");
        }

       

        public PosServiceBase CreatePosServiceUsingWS(string action)
        {
            return new PosServiceBase(this, action, "PosServer", "");
        }

        public T WsGet<T>(string action, string wsName, Dictionary<string, string> parameter = null, int timeout = 60000)
        {
            // The parameters become the GET query string of the asmx URL. Unlike Post, no POS id
            // or extra headers are added.
            var param = parameter == null ? "" : MakeParameters(parameter);
            try
            {
                var resultXmlStr = this.WSGet(action, wsName, param, timeout);
                var xmlDoc = new System.Xml.XmlDocument();
                // With a null resolver, LoadXml does not fetch any external DTD or entity that the
                // reply refers to.
                xmlDoc.XmlResolver = null;
                //从字符串读取XML
                xmlDoc.LoadXml(resultXmlStr);
                // Selecting "/" returns the document node, and its InnerText joins all text in the
                // reply. For a reply such as <string>{"a":1}</string>, jsonTxt is {"a":1}, which
                // is then deserialized into T.
                var xnl = xmlDoc.SelectNodes("/");
                var root = xnl[0];
                var jsonTxt = root.InnerText;
                var result = this.Deserialize<T>(jsonTxt);
                return result;
            }
            catch (ApiException aex)
            {
                // An empty or non-XML reply fails in LoadXml and reaches the general catch below.
                // Only HTTP failures from WSGet arrive here as ApiException with the URL.
                var message = string.Format("WebService连接{0}方法异常：{1}", action, aex.Message);
                var messageDetail = string.Format("WebService连接{0}方法异常：{1},地址:{2}", action, aex.Message, aex.Url);
                WriteErrorLog(messageDetail);
                throw new Exception(message);
            }
            catch (Exception ex)
            {
                var message = string.Format("WebService连接{0}方法异常：{1}", action, ex.Message);
                WriteErrorLog(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Same request and unwrapping as WsGet&lt;T&gt;, but it returns the text content of the
        /// XML reply without deserializing it.
        /// </summary>
        public string WsGet(string action, string wsName, Dictionary<string, string> parameter = null, int timeout = 60000)
        {
            var param = parameter == null ? "" : MakeParameters(parameter);
            try
            {
                var resultXmlStr = this.WSGet(action, wsName, param, timeout);
                var xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.XmlResolver = null;
                //从字符串读取XML
                xmlDoc.LoadXml(resultXmlStr);
                var xnl = xmlDoc.SelectNodes("/");
                var root = xnl[0];
                return root.InnerText;
            }
            catch (ApiException aex)
            {
                var message = string.Format("WebService连接{0}方法异常：{1}", action, aex.Message);
                var messageDetail = string.Format("WebService连接{0}方法异常：{1},地址:{2}", action, aex.Message, aex.Url);
                WriteErrorLog(messageDetail);
                throw new Exception(message);
            }
            catch (Exception ex)
            {
                var message = string.Format("WebService连接{0}方法异常：{1}", action, ex.Message);
                WriteErrorLog(message);
                throw new Exception(message);
            }
        }


        private int PrePost(string action)
        {
            // The action argument is not used. The start time is the millisecond tick count, and
            // AfterPost subtracts it.
            return Environment.TickCount;
        }

        private void AfterPost(string action, int startTime, bool isError, int timeout, string p, string postData)
        {
            // startTime为-1时，不必记录Post日志，否则会被认定为有实际系统访问
            if (startTime != -1 && !isError)
            {
                var endTime = Environment.TickCount;
                // Example: a start of 1000 and an end of 1250 logs a delay of 250 ms. The int
                // subtraction still gives the right difference if TickCount wraps past
                // int.MaxValue during the call.
                var delay = endTime - startTime;
                logger.Info(string.Format("> [{0}]:{1}|timeout:{2},paras:{3},postData:{4}", action, delay, timeout, p, postData));
            }
        }
    }

    /// <summary>
    /// 基于WEB API的WEBCLIENT基础业务类
    /// </summary>
    public abstract class ApiServiceFactoryBase : IApiServiceFactoryBase
    {
        
        /// <summary>
        /// These fields cache the values from the virtual SerivceKeyName and LoggerName. An
        /// override that returns an empty string is simply called again on the next access.
        /// </summary>
        private string _SerivceKeyName;
        private string _LoggerName;

        /// <summary>
        /// Created on first use through the abstract ApiService() and then reused. All requests
        /// from this factory therefore share one instance, with its headers, debug state and
        /// default timeout.
        /// </summary>
        private ApiService _ApiService;

        /// <summary>
        /// 返回当前WebApi的API SERVICE
        /// </summary>
        /// <returns></returns>
        public abstract ApiService ApiService();

        /// <summary>
        ///  返回当前WEBAPI工厂类的对应控制器名
        /// </summary>
        /// <returns></returns>
        public abstract string ControllerName();

        /// <summary>
        /// 返回控制器中访问的Action名
        /// </summary>
        /// <returns></returns>
        public abstract string ActionName();

        private string mSerivceKeyName
        {
            get
            {
                if (string.IsNullOrEmpty(_SerivceKeyName))
                {
                    _SerivceKeyName = SerivceKeyName();
                }
                return _SerivceKeyName;
            }
        }

        private string mLoggerName
        {
            get
            {
                if (string.IsNullOrEmpty(_LoggerName))
                {
                    _LoggerName = LoggerName();
                }
                return _LoggerName;
            }
        }

        public virtual ILogger WebApiServiceLogger
        {
            get
            {
                // Nothing is cached here: each access resolves the logger factory from the
                // container and asks it for a logger under mLoggerName.
                return ObjectContainer.Resolve<ILoggerFactory>().Create(mLoggerName);
            }
        }
       

       

        public IJsonSerializer Serializer
        {
            get
            {
                // Resolved from the container on each access, independent of the serializer held
                // by the ApiService.
                return ObjectContainer.Resolve<IJsonSerializer>();
            }
        }

        protected virtual string LoggerName()
        {
            return "WebApiService";
        }

        protected virtual string SerivceKeyName()
        {
            // This is the query parameter key that carries the service name. With the default key,
            // SendRequest("GetStock") adds "service_name=GetStock" to the URL.
            return "service_name";
        }

        private ApiService Api
        {
            get
            {
                if (_ApiService == null)
                {
                    _ApiService = this.ApiService();
                }
                return _ApiService;
            }
        }


        /// <summary>
        /// 基础SERVICE创建方法
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        private PosServiceBase ServiceBuilder(string serviceName)
        {
            //定义服务对象            
            PosServiceBase ws = Api.Create(ActionName(), ControllerName()).AddPrameter(mSerivceKeyName, serviceName);
            // Every request from one factory targets the same ActionName on the same
            // ControllerName. Only the service-name parameter, and an optional body, tell requests
            // apart.
            return ws;
        }


        /// <summary>
        /// 基础SERVICE创建方法
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        private PosServiceBase ServiceBuilder<R>(string serviceName, R paramsInfo)
            where R : class
        {
            //定义服务对象
            PosServiceBase ws = ServiceBuilder(serviceName);
            // With a null paramsInfo no body is set, and the builder posts an empty string.
            if (paramsInfo != null)
            {
                ws.AddPostData<R>(paramsInfo);
            }
            return ws;
        }

        /// <summary>
        /// 对应WEBAPI请求方发，无参数
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public T SendRequest<T>(string serviceName)
            where T : class
        {
            // DataTable and DataSet replies are sent through Result<T>, which lets exceptions
            // propagate. Every other T goes through ResultFromString with a null default, so any
            // failure there returns null after it has been logged.
            if (typeof(T) == typeof(System.Data.DataTable))
            {
                return SendRequestReturnDt(serviceName) as T;
            }

            if (typeof(T) == typeof(System.Data.DataSet))
            {
                return SendRequestReturnDs(serviceName) as T;
            }

            var result = ServiceBuilder(serviceName).ResultFromString<T>(default(T));
            return result;
        }

        /// <summary>
        /// 对应WEBAPI请求方法： UPLOAD,SENDPOSLOG等
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="R"></typeparam>
        /// <param name="serviceName"></param>
        /// <param name="paramsInfo"></param>
        /// <returns></returns>
        public T SendRequest<T, R>(string serviceName, R paramsInfo)
            where T : class
            where R : class
        {
            // Same type dispatch as the parameterless SendRequest. paramsInfo is serialized to
            // JSON as the POST body.
            if (typeof(T) == typeof(System.Data.DataTable))
            {
                return SendRequestReturnDt(serviceName, paramsInfo) as T;
            }

            if (typeof(T) == typeof(System.Data.DataSet))
            {
                return SendRequestReturnDs(serviceName, paramsInfo) as T;
            }

            var result = ServiceBuilder<R>(serviceName, paramsInfo).ResultFromString<T>(default(T));
            return result;
        }

        /// <summary>
        /// 接收直接返回DataTable的方法
        /// </summary>
        /// <typeparam name="R"></typeparam>
        /// <param name="serviceName"></param>
        /// <param name="paramsInfo"></param>
        /// <returns></returns>
        protected System.Data.DataTable SendRequestReturnDt<R>(string serviceName, R paramsInfo)
         where R : class
        {
            // Uses Result<T> without a default, so network, server and decoding errors reach the
            // caller as exceptions.
            return ServiceBuilder<R>(serviceName, paramsInfo).Result<System.Data.DataTable>();
        }

        protected System.Data.DataSet SendRequestReturnDs<R>(string serviceName, R paramsInfo)
           where R : class
        {
            return ServiceBuilder<R>(serviceName, paramsInfo).Result<System.Data.DataSet>();
        }


        protected System.Data.DataTable SendRequestReturnDt(string serviceName)
        {
            // Same as the overload above but with no body.
            return ServiceBuilder(serviceName).Result<System.Data.DataTable>();
        }

        protected System.Data.DataSet SendRequestReturnDs(string serviceName)
        {
            return ServiceBuilder(serviceName).Result<System.Data.DataSet>();
        }
    }
}
