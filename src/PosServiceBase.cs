/*
 * Builds a single request against an ApiService with a fluent chain. Parameters, a JSON body, a
 * timeout and a target are set first, then one Result method sends it. A non-empty controller name
 * makes Result<T> and Result<T>(default) post to the web API. Otherwise they call an asmx web
 * service named by wsName, with the same parameters as a query string. ResultFromString and
 * Result() always post to the web API. ResultFromString expects the reply to be a JSON string,
 * decodes it into T, and turns replies starting with ErrorStringPrefix into thrown exceptions. The
 * overloads that take a default value turn every failure into that value.
 */
using System;
using System.Collections.Generic;

namespace JalviNo.eShop.Pos.ApiServiceClient
{
    public class PosServiceBase
    {
        /// <summary>
        /// Holds the query parameters. Each key keeps the first value given, because AddPrameter
        /// ignores keys that are already present.
        /// </summary>
        Dictionary<string, string> dic;
        string action;
        public static string ErrorStringPrefix
        { get { return JalviNo.eShop.FrameWorkLib.IO.ServiceFactory.ErrorPrefix; } }

        string wsName = "PosServer";
        string postData = "";
        string controllerName = "";
        /// <summary>
        /// Used when no SetTimeout call is made. ApiService.Post may still replace it with its
        /// global default, because IsSetTimeOut stays false.
        /// </summary>
        int timeout = 10000;

        bool useLog;

        /// <summary>
        /// Tells ApiService.Post that timeout was chosen explicitly, so the global default timeout
        /// does not override it.
        /// </summary>
        internal bool IsSetTimeOut;

        ApiService service;

    
        /// <summary>
        /// With this constructor action stays null and controllerName empty, so Result&lt;T&gt;
        /// takes the web service path.
        /// </summary>
        public PosServiceBase(ApiService apiService)
        {
            dic = new Dictionary<string, string>();
            service = apiService;
        }

        /// <summary>
        /// 用于调用RESTful的webapi方法
        /// </summary>
        /// <param name="_action"></param>
        /// <param name="_controllerName">在DownLoad、UpLoad两个webapi时传入对应的名称</param>
        public PosServiceBase(ApiService apiService, string _action, string _wsname = "", string _controllerName = "")
        {
            dic = new Dictionary<string, string>();
            service = apiService;
            action = _action;
            
            // Empty arguments leave the defaults in place: no controller, which means the web
            // service path, and wsName "PosServer".
            if (!string.IsNullOrEmpty(_controllerName))
            {
                controllerName = _controllerName;
            }
            if (!string.IsNullOrEmpty(_wsname))
            {
                wsName = _wsname;
            }
        }

        /// <summary>
        /// 启用日志
        /// </summary>
        /// <returns></returns>
        public PosServiceBase UsingLog()
        {
            useLog = true;
            return this;
        }

        public PosServiceBase AddPrameter(string key, string value)
        {
            // Duplicate keys are ignored, not overwritten. For example, AddPrameter("a","1")
            // followed by AddPrameter("a","2") sends a=1.
            if (!dic.ContainsKey(key))
            {
                dic.Add(key, value);
            }
            return this;
        }

        public PosServiceBase AddPrameter(string key, bool value)
        {
            if (!dic.ContainsKey(key))
            {
                dic.Add(key, value.ToString());
            }
            return this;
        }

        public PosServiceBase AddPrameter(string key, DateTime value)
        {
            if (!dic.ContainsKey(key))
            {
                // Dates are sent as 14 digits: year, month, day, then 24-hour hour, minute and
                // second.
                dic.Add(key, value.ToString("yyyyMMddHHmmss"));
            }
            return this;
        }

        public PosServiceBase AddPrameter(string key, DateTime? value)
        {
            if (!dic.ContainsKey(key))
            {
                // A null value still adds the key with an empty value, which appears as "key=" in
                // the query string.
                dic.Add(key, value == null ? "" : Convert.ToDateTime(value).ToString("yyyyMMddHHmmss"));
            }
            return this;
        }


        public PosServiceBase AddPrameter(string key, int value)
        {
            if (!dic.ContainsKey(key))
            {
                dic.Add(key, value.ToString());
            }
            return this;
        }

        public PosServiceBase AddPrameter(string key, int? value)
        {
            if (!dic.ContainsKey(key))
            {
                dic.Add(key, value == null ? "" : value.ToString());
            }
            return this;
        }

        public PosServiceBase AddPrameter(string key, long value)
        {
            if (!dic.ContainsKey(key))
            {
                dic.Add(key, value.ToString());
            }
            return this;
        }
        public PosServiceBase AddPrameter(string key, long? value)
        {
            if (!dic.ContainsKey(key))
            {
                dic.Add(key, value == null ? "" : value.ToString());
            }
            return this;
        }

        public PosServiceBase AddPrameter(string key, double value)
        {
            if (!dic.ContainsKey(key))
            {
                // Numeric values use ToString() with the current culture, so the decimal separator
                // follows the machine's settings.
                dic.Add(key, value.ToString());
            }
            return this;
        }
        public PosServiceBase AddPrameter(string key, double? value)
        {
            if (!dic.ContainsKey(key))
            {
                dic.Add(key, value == null ? "" : value.ToString());
            }
            return this;
        }
        public PosServiceBase AddPrameter(string key, decimal value)
        {
            if (!dic.ContainsKey(key))
            {
                dic.Add(key, value.ToString());
            }
            return this;
        }

        public PosServiceBase AddPrameter(string key, decimal? value)
        {
            if (!dic.ContainsKey(key))
            {
                dic.Add(key, value == null ? "" : value.ToString());
            }
            return this;
        }

        /// <summary>
        /// 用于POST方式传的基础类型对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public PosServiceBase AddPostData<T>(T obj) where T : class
        {
            // Each call replaces any earlier body, so only the last object passed is sent.
            postData = service.MakePostData(obj);
            return this;
        }

        /// <summary>
        /// 设置超时时间，默认3秒
        /// </summary>
        /// <param name="_timeout"></param>
        /// <returns></returns>
        public PosServiceBase SetTimeout(int _timeout = 3000)
        {
            // Setting the flag together with the value keeps ApiService.Post from replacing it
            // with the global default.
            IsSetTimeOut = true;
            timeout = _timeout;
            return this;
        }

        /// <summary>
        /// 使用web service
        /// </summary>
        /// <param name="webServerName"></param>
        /// <returns></returns>
        public PosServiceBase UseWebService(string webServerName)
        {
            // Only affects calls that go to a web service: Result<T> without a controller name and
            // the WsGetResult methods.
            wsName = webServerName;
            return this;
        }

        /// <summary>
        /// 调用AJAX方式访问
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T Result<T>()
        {
            // Errors from either path propagate to the caller as plain exceptions that were
            // already logged by ApiService.
            if (!string.IsNullOrEmpty(controllerName))
            {
                return service.Post<T>(action, dic, postData, controllerName, timeout, IsSetTimeOut);
            }
            else
            {
                return WsGetResult<T>();
            }
        }
        
        /// <summary>
        /// 默认值T 不需要try catch
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="defaultT"></param>
        /// <returns></returns>
        public T Result<T>(T defaultT)
        {
            try
            {
                if (!string.IsNullOrEmpty(controllerName))
                {
                    return service.Post<T>(action, dic, postData, controllerName, timeout, IsSetTimeOut);
                }
                else
                {
                    return WsGetResult<T>();
                }
            }
            catch (Exception ex)
            {
                // Any failure yields defaultT. ApiService has already logged the error before this
                // point.
                return defaultT;
            }
        }

        /// <summary>
        /// 当Result<T>发生 JSON 异常时使用
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T ResultFromString<T>()
        {
            string readst = string.Empty;
            try
            {
                // The reply is first decoded as a JSON string and then decoded again into T, so
                // the server must return T's JSON wrapped inside a string. An empty controller
                // name falls back to "Pos" in ApiService.Post.
                readst = service.Post<string>(action, dic, postData, controllerName, timeout, IsSetTimeOut);
                return service.Deserialize<T>(readst);
            }
            catch (Exception ex)
            {
                // A reply that starts with the prefix carries a serialized exception after it. It
                // is logged with its inner message and stack trace, then thrown in place of the
                // decoding error. Any other failure is rethrown as it is.
                if (readst.StartsWith(ErrorStringPrefix))
                {
                    try
                    {
                        var err = readst.Substring(ErrorStringPrefix.Length);
                        var exp = service.Deserialize<Exception>(err);

                        service.WriteErrorLog(string.Format("服务器错误:Msg:{0},InnerMsg:{1},StackTrace:{2}",
                            exp.Message, exp.InnerException == null ? "" : exp.InnerException.Message, exp.StackTrace));
                        throw exp;
                    }
                    catch (Exception ex1)
                    {
                        throw ex1;
                    }
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 当Result<T>发生 JSON 异常时使用
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T ResultFromString<T>(T defaultT)
        {
            try
            {
                return ResultFromString<T>();
            }
            catch (Exception ex)
            {
                // Any failure, including a server exception rebuilt above, yields defaultT.
                return defaultT;
            }
        }

        /// <summary>
        /// 只调用不返回值的业务，各调用方须使用ApiCompleted进行记录
        /// </summary>
        public void Result()
        {
            // Posts to the web API and discards the reply. Failures propagate after ApiService has
            // logged them.
            service.Post<string>(action, dic, postData, controllerName, timeout, IsSetTimeOut);
        }

        /// <summary>
        /// 调用web 服务
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T WsGetResult<T>()
        {
            // Sends only the query parameters. Any body set by AddPostData is not used on this
            // path.
            return service.WsGet<T>(action, wsName, dic, timeout);
        }

        public string WsGetResult()
        {
            return service.WsGet(action, wsName, dic, timeout);
        }
    }
}
