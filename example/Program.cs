/*
 * Runs a demonstration client. Main takes the server address from the first command-line argument,
 * and none gives IndexOutOfRangeException. It builds one ApiService with a POS id, a MAC string
 * and a callback that prints log messages, and reuses it for every call. It posts a goods list to
 * UploadGoods and prints the list read back, sends the same list through GoodsDownLoad and prints
 * the rows of the DataTable it gets, then calls two web-service methods. Only the licence call is
 * wrapped, so a failure there is printed while any other failure ends the program.
 */
using JalviNo.eShop.Pos.ApiServiceClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace JalviNo.eShop.Pos.Example
{
    public class Goods
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>
    /// 下载商品的WEBAPI工厂类
    /// </summary>
    public class GoodsDownLoad : ApiServiceFactoryBase
    {
        private readonly ApiService api;

        public GoodsDownLoad(ApiService api)
        {
            this.api = api;
        }

        /// <summary>
        /// These overrides give the service, controller and action that the inherited SendRequest
        /// calls use.
        /// </summary>
        public override ApiService ApiService() { return api; }
        public override string ControllerName() { return "DownLoad"; }
        public override string ActionName() { return "GetData"; }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var api = new ApiService(args[0], "POS01", "00-1A-2B-3C-4D-5E", message => Console.WriteLine("log: " + message));
            api.AddOrUpdateHeader("shopId", "S001");
            var goods = new List<Goods>
            {
                new Goods { Code = "6901", Name = "Green tea", Price = 3.5m },
                new Goods { Code = "6902", Name = "Rice cake", Price = 12m },
            };

            // Per the tests, a DateTime parameter is sent as fourteen digits in yyyyMMddHHmmss
            // form.
            var echoed = api.Create("UploadGoods").AddPrameter("saleDate", DateTime.Now).AddPrameter("count", goods.Count)
                .AddPostData(goods).Result<List<Goods>>();
            echoed.ForEach(g => Console.WriteLine("goods: {0} {1} {2}", g.Code, g.Name, g.Price));

            var table = new GoodsDownLoad(api).SendRequest<DataTable, List<Goods>>("goods", goods);
            foreach (DataRow row in table.Rows)
            {
                Console.WriteLine("row: {0}", string.Join(" | ", row.ItemArray));
            }

            Console.WriteLine("web service: " + api.CreatePosServiceUsingWS("GetPosInfo").AddPrameter("posNo", 1).WsGetResult());

            try
            {
                Console.WriteLine("licence: " + api.CreateLicenseServiceUsingWS("CheckLicense").WsGetResult());
            }
            catch (Exception ex)
            {
                Console.WriteLine("licence refused: " + ex.Message);
            }
        }
    }
}
