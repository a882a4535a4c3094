/*
 * xUnit tests that run ApiService against a PosServer started once for the class, and check what
 * reaches the server and what comes back. xUnit builds a new test-class instance for each test, so
 * the log list starts empty every time. Each ApiService logs into that list, and log.Single()
 * therefore checks that exactly one message was logged during the test. Unreachable names loopback
 * port 1 to make connections fail.
 */
using JalviNo.eShop.Pos.ApiServiceClient;
using JalviNo.eShop.Pos.Stubs;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace JalviNo.eShop.Pos.ApiServiceClient.Tests
{
    public sealed class PosServerFixture : IDisposable
    {
        public string Url { get; }
        private readonly PosServer server;

        public PosServerFixture()
        {
            // Binding port 0 makes the system pick a free port; the probe reads the port and
            // releases it for the server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            server = new PosServer(Url);
            server.Start();
        }

        public void Dispose()
        {
            // Runs once, after every test in the class.
            server.Stop();
        }
    }

    public class Goods
    {
        public string Code { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>
    /// 后端对无POST数据请求的应答：请求的查询参数与头信息
    /// </summary>
    public class Echo
    {
        /// <summary>
        /// Lower-case names match the keys of the anonymous echo object that PosServer serializes.
        /// </summary>
        public Dictionary<string, string> query { get; set; }
        public Dictionary<string, string> headers { get; set; }
    }

    /// <summary>
    /// 应答中不是表的类型：记下它是否被创建
    /// </summary>
    [Serializable]
    public class NotATable
    {
        /// <summary>
        /// Counts every NotATable that finishes deserializing; a test expects it to stay 0.
        /// </summary>
        public static int Built;

        [OnDeserialized]
        private void Mark(StreamingContext context)
        {
            Built++;
        }
    }

    public class TestFactory : ApiServiceFactoryBase
    {
        private readonly ApiService api;
        private readonly string controller;

        public TestFactory(ApiService api, string controller)
        {
            this.api = api;
            this.controller = controller;
        }

        public override ApiService ApiService() { return api; }
        /// <summary>
        /// The controller picks PosServer's behaviour: DownLoad returns binary tables, and the
        /// other registered names echo the body.
        /// </summary>
        public override string ControllerName() { return controller; }
        public override string ActionName() { return "GetData"; }
    }

    public class ApiServiceTests : IClassFixture<PosServerFixture>
    {
        private const string Unreachable = "http://127.0.0.1:1/";
        private readonly string url;
        private readonly List<string> log = new List<string>();
        private readonly List<Goods> goods = new List<Goods>
        {
            new Goods { Code = "6901", Price = 3.5m },
            new Goods { Code = "6902", Price = 12m },
        };

        public ApiServiceTests(PosServerFixture server)
        {
            url = server.Url;
        }

        private ApiService NewApi(string address = null)
        {
            // This overload takes no MAC, so no localmac header is expected.
            return new ApiService(address ?? url, "P1", log.Add);
        }

        [Fact]
        public void WebApiCallPostsDataAndFormatsParameters()
        {
            var api = NewApi();
            // With post data, PosServer returns the body unchanged, so the same list comes back.
            var back = api.Create("Upload").AddPostData(goods).Result<List<Goods>>();
            Assert.Equal(new[] { "6901", "6902" }, back.Select(g => g.Code));
            Assert.Equal(12m, back[1].Price);

            var echo = api.Create("Upload").AddPrameter("day", new DateTime(2026, 12, 13, 8, 9, 10))
                .AddPrameter("n", (int?)null).AddPrameter("n", 5).ResultFromString<Echo>();
            Assert.Equal("20261213080910", echo.query["day"]);
            Assert.Equal("", echo.query["n"]);
            // pid carries the constructor's POS id without any AddPrameter call.
            Assert.Equal("P1", echo.query["pid"]);
        }

        [Fact]
        public void HeadersReachTheServer()
        {
            var withMac = new ApiService(url, "P2", "AA-BB", log.Add);
            var echo = withMac.Create("Who").ResultFromString<Echo>();
            Assert.Equal("P2", echo.headers["posId"]);
            Assert.Equal("AA-BB", echo.headers["localmac"]);
            // Only the presence of timetick is checked.
            Assert.True(echo.headers.ContainsKey("timetick"));

            var headers = new Dictionary<string, string> { { "shopId", "S1" }, { "token", "old" } };
            var withHeaders = new ApiService(url, "P3", headers, log.Add);
            // Replaces "old" from the constructor's dictionary, so the server sees "new".
            withHeaders.AddOrUpdateHeader("token", "new");
            echo = withHeaders.Create("Who").ResultFromString<Echo>();
            Assert.Equal("S1", echo.headers["shopId"]);
            Assert.Equal("new", echo.headers["token"]);
            Assert.False(echo.headers.ContainsKey("localmac"));
        }

        [Fact]
        public void FactorySendsServiceNameAndReadsStringWrappedJson()
        {
            var api = NewApi();
            var factory = new TestFactory(api, "Pos");
            // The first SendRequest argument is expected as the service_name query parameter.
            Assert.Equal("stock", factory.SendRequest<Echo>("stock").query["service_name"]);

            var back = factory.SendRequest<List<Goods>, string>("stock", api.MakePostData(goods));
            Assert.Equal(new[] { "6901", "6902" }, back.Select(g => g.Code));
        }

        [Fact]
        public void FactoryGetsTablesBackAndThrowsWhenUnreachable()
        {
            var factory = new TestFactory(NewApi(), "DownLoad");
            // DownLoad turns a JSON array into a DataTable, binary-serializes it and sends it as a
            // base64 JSON string, which the client must rebuild.
            var table = factory.SendRequest<DataTable, List<Goods>>("goods", goods);
            Assert.Equal(new[] { "6901", "6902" }, table.Rows.Cast<DataRow>().Select(r => (string)r["Code"]));

            // A JSON object becomes a DataSet with one table per property: "all" with 2 rows and
            // "first" with 1.
            var sets = new Dictionary<string, List<Goods>> { { "all", goods }, { "first", goods.Take(1).ToList() } };
            var set = factory.SendRequest<DataSet, Dictionary<string, List<Goods>>>("goods", sets);
            Assert.Equal(2, set.Tables["all"].Rows.Count);
            Assert.Equal("6901", set.Tables["first"].Rows.Cast<DataRow>().Single()["Code"]);

            var lost = new TestFactory(NewApi(Unreachable), "DownLoad");
            // Assert.Throws needs the exact type, so each of the four overloads must throw plain
            // Exception.
            Assert.Throws<Exception>(() => lost.SendRequest<DataTable>("goods"));
            Assert.Throws<Exception>(() => lost.SendRequest<DataSet>("goods"));
            Assert.Throws<Exception>(() => lost.SendRequest<DataTable, List<Goods>>("goods", goods));
            Assert.Throws<Exception>(() => lost.SendRequest<DataSet, List<Goods>>("goods", goods));
        }

        [Fact]
        public void ServerErrorAnswerThrowsTheServersException()
        {
            // The body is a JSON string, not an array, so PosServer tries a DataSet, fails and
            // answers with ServiceFactory.ErrorPrefix plus the serialized exception.
            var notATable = NewApi().CreateDownLoadApiService("Bad").AddPostData("not a table");
            var ex = Assert.ThrowsAny<Exception>(() => notATable.ResultFromString<DataTable>());
            // The client must rethrow a plain Exception carrying the server's message and log it
            // once, after the prefix.
            Assert.IsType<Exception>(ex);
            Assert.StartsWith("服务器错误:Msg:" + ex.Message + ",", log.Single());

            var fallback = new DataTable();
            // With a fallback value, the same object comes back instead of an exception.
            Assert.Same(fallback, notATable.ResultFromString(fallback));
        }

        [Fact]
        public void FailedCallThrowsAndLogsUrlAndAnswer()
        {
            // Controller Nope is not registered, so PosServer answers 404; the message and the
            // single log line must carry the URL and the body.
            var ex = Assert.Throws<Exception>(() => NewApi().Create("Lost", "Nope").Result<string>());
            Assert.StartsWith("Api连接Lost方法异常：", ex.Message);
            Assert.Contains("/api/Nope/Lost", log.Single());
            Assert.Contains("no such resource", log.Single());
        }

        [Fact]
        public void WebServiceReturnsJsonAndLicenceRefusalThrows()
        {
            var api = NewApi();
            // PosServer returns the query parameters as JSON inside an XML string element;
            // WsGetResult yields that inner JSON text.
            var info = api.CreatePosServiceUsingWS("GetInfo").AddPrameter("posNo", 7).Result<Dictionary<string, string>>();
            Assert.Equal("7", info["posNo"]);
            Assert.Equal("{\"posNo\":\"7\"}", api.CreatePosServiceUsingWS("GetInfo").AddPrameter("posNo", 7).WsGetResult());

            // PosServer answers LicenseService.asmx with 403.
            var ex = Assert.Throws<Exception>(() => api.CreateLicenseServiceUsingWS("Check").WsGetResult());
            Assert.StartsWith("WebService连接Check方法异常：", ex.Message);
            Assert.Contains("LicenseService.asmx/Check", log.Single());

            // Here the exact type ApiException is required, with its own message prefix.
            Exception lost = Assert.Throws<ApiException>(() => NewApi(Unreachable).WSGet("Ping"));
            Assert.StartsWith("api:Ping请求:", lost.Message);
        }

        [Fact]
        public void LocalDebugEnvironmentRedirectsCalls()
        {
            var api = NewApi(Unreachable);
            // Both addresses point at the live PosServer, so calls succeed although the service
            // was built for Unreachable.
            api.SetEnvironmentForLocalDebug(url, url);
            Assert.Equal("P1", api.Create("Who").ResultFromString<Echo>().query["posId"]);
            // Ping has no parameters, so the echoed dictionary is empty.
            Assert.Equal("{}", api.CreatePosServiceUsingWS("Ping").WsGetResult());
        }

        [Fact]
        public void DeserializeReadsOnlyBinaryTablesAndFallsBackToJson()
        {
            var table = new DataTable();
            table.Columns.Add("Code");
            table.Rows.Add("6901");
            var base64 = ToBase64(table);
            var api = NewApi();

            // A base64 binary table wrapped by MakePostData is read, and a plain JSON array is
            // read through JSON.
            Assert.Equal("6901", api.Deserialize<DataTable>(api.MakePostData(base64)).Rows[0]["Code"]);
            Assert.Equal("6902", api.Deserialize<DataTable>("[{\"Code\":\"6902\"}]").Rows[0]["Code"]);
            Assert.Equal("6901", api.DeserializeUsingBinary<DataTable>(base64).Rows[0]["Code"]);

            var notATable = ToBase64(new NotATable());
            Assert.ThrowsAny<Exception>(() => api.Deserialize<DataTable>(api.MakePostData(notATable)));
            Assert.ThrowsAny<Exception>(() => api.DeserializeUsingBinary<DataTable>(notATable));
            // Built staying 0 requires the payload to be refused before any NotATable object is
            // deserialized, not merely a failed cast afterwards.
            Assert.Equal(0, NotATable.Built);
        }

        private static string ToBase64(object graph)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, graph);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
