namespace JalviNo.eShop.Pos.ApiServiceClient
{
    /// <summary>
    /// WEB API基类接口
    /// </summary>
    public interface IApiServiceFactoryBase
    {
        /// <summary>
        /// 对应WEBAPI请求方法： UPLOAD,SENDPOSLOG等
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="R"></typeparam>
        /// <param name="serviceName"></param>
        /// <param name="paramsInfo"></param>
        /// <returns></returns>
        T SendRequest<T, R>(string serviceName, R paramsInfo) where T : class where R : class;

        /// <summary>
        /// 对应WEBAPI请求方发，无参数
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        T SendRequest<T>(string serviceName) where T : class;
    }
}
