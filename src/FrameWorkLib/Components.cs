/*
 * Maps three service interfaces to factory delegates. Resolve<T> looks up exactly typeof(T) and
 * calls its delegate, so each call returns a new instance, and an unregistered type, including a
 * concrete class such as HttpService, throws KeyNotFoundException.
 */
using JalviNo.eShop.FrameWorkLib.IO;
using JalviNo.eShop.FrameWorkLib.Logging;
using JalviNo.eShop.FrameWorkLib.Serializing;
using System;
using System.Collections.Generic;

namespace JalviNo.eShop.FrameWorkLib.Components
{
    /// <summary>
    /// 组件容器：每次Resolve都返回一个新的实现实例
    /// </summary>
    public static class ObjectContainer
    {
        private static readonly Dictionary<Type, Func<object>> factories = new Dictionary<Type, Func<object>>
        {
            { typeof(IHttpService), () => new HttpService() },
            { typeof(IJsonSerializer), () => new NewtonsoftJsonSerializer() },
            { typeof(ILoggerFactory), () => new ConsoleLoggerFactory() },
        };

        public static T Resolve<T>()
        {
            return (T)factories[typeof(T)]();
        }
    }
}
