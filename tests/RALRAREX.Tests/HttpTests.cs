/* RALRAREX's HTTP helpers against a small server the test starts, SeaweedFS through its stand-in,
   ExportToPDF through Razor and Chromium, the System.Web form and query readers, and what runs
   before the fixed Google calls (FireBasePush without its credential file). */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Newtonsoft.Json;
using Xunit;

namespace RALRAREX.Tests
{
    public class ReportModel
    {
        public string Customer { get; set; }
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own listener on a fresh
    /// port and its own accept thread; Dispose stops the listener, which makes the pending accept
    /// throw and ends that thread.
    /// </summary>
    public class HttpTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free loopback port; the real port is read from
        /// LocalEndpoint only after Start.
        /// </summary>
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        readonly string _url;

        // A plain socket server: Mono's HttpListener fails once a code-page encoding provider is
        // registered by another library in the same process.
        public HttpTests()
        {
            _listener.Start();
            // The base URL ends in "/", so tests append names such as "a", "fail" or "slow", and
            // these become the request path that Answer switches on.
            _url = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/";
            // A background thread does not keep the test process alive while it blocks in
            // AcceptTcpClient.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Stop();

        /// <summary>
        /// Binds port 0 only to learn a free port number, then releases it, because the caller
        /// hands the number to a separate process that must bind it itself.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Connections are handled one at a time, so a /slow request holds up any other until it is
        /// answered. An exception while answering is swallowed and only closes that connection; an
        /// exception from accept, as after Dispose, is the only way out of the loop.
        /// </summary>
        void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); } catch { return; }
                try { using (client) Answer(client.GetStream()); } catch { }
            }
        }

        /// <summary>Echoes what it received as JSON, sets a cookie; /fail answers 500 and /slow waits.</summary>
        static void Answer(NetworkStream net)
        {
            // Latin-1 maps each byte to exactly one char, so Content-Length, which counts bytes,
            // also counts chars, and the raw body bytes can be rebuilt from the chars. With UTF-8
            // here, a body with Vietnamese letters would be shorter in chars than its
            // Content-Length.
            var latin1 = Encoding.GetEncoding(28591);
            var reader = new StreamReader(net, latin1);
            // A request line such as "POST /json HTTP/1.1" splits into method at [0] and path at
            // [1].
            string[] requestLine = reader.ReadLine().Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Headers are read up to the blank line that ends them; for a repeated header name the
            // last value wins, and names match without regard to case.
            for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
            // With no Content-Length header, as for a GET, the body is empty.
            var body = new char[headers.ContainsKey("Content-Length") ? int.Parse(headers["Content-Length"]) : 0];
            // Read can return fewer chars than asked for, so it is called until the buffer is
            // full.
            for (int read = 0; read < body.Length;) read += reader.Read(body, read, body.Length - read);
            string path = requestLine[1];
            // The 1500 ms delay is longer than the 500 ms timeout in the timeout test.
            if (path == "/slow") Thread.Sleep(1500);
            string cookie;
            headers.TryGetValue("Cookie", out cookie);
            // Missing Authorization or Content-Type headers come back as null. The body bytes are
            // decoded again as UTF-8, so non-ASCII text round-trips. For "session=abc" the 8 chars
            // of "session=" are dropped, giving "abc"; any other Cookie header gives null.
            var echo = new Dictionary<string, string>
            {
                ["method"] = requestLine[0],
                ["auth"] = headers.ContainsKey("Authorization") ? headers["Authorization"] : null,
                ["type"] = headers.ContainsKey("Content-Type") ? headers["Content-Type"] : null,
                ["body"] = Encoding.UTF8.GetString(latin1.GetBytes(body)),
                ["cookie"] = cookie != null && cookie.StartsWith("session=") ? cookie.Substring(8) : null
            };
            // /fail sends the plain text "boom" instead of the JSON echo.
            byte[] reply = Encoding.UTF8.GetBytes(path == "/fail" ? "boom" : JsonConvert.SerializeObject(echo));
            // Every reply sets server=s1, which the cookie test reads back. Content-Length and
            // Connection: close tell the client where the reply ends, and the using in Serve then
            // closes the socket.
            string head = (path == "/fail" ? "HTTP/1.1 500 Internal Server Error" : "HTTP/1.1 200 OK") +
                "\r\nSet-Cookie: server=s1; Path=/\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            net.Write(headBytes, 0, headBytes.Length);
            net.Write(reply, 0, reply.Length);
        }

        static Dictionary<string, string> Echo(string json) => JsonConvert.DeserializeObject<Dictionary<string, string>>(json);

        /// <summary>
        /// GetRequest and PostRequest are expected to return "" on success and to hand back the
        /// JSON reply already parsed; the Authorization property of the header object must reach
        /// the server as that header.
        /// </summary>
        [Fact]
        public void Api_get_and_post_parse_the_reply()
        {
            Dictionary<string, string> html;
            Assert.Equal("", API.GetRequest(_url + "a", new { Authorization = "Bearer t" }, "application/json", out html));
            Assert.Equal("GET", html["method"]);
            Assert.Equal("Bearer t", html["auth"]);
            Assert.Equal("", API.PostRequest(_url + "a", new { Authorization = "Bearer t" }, "application/json", "{\"x\":1}", out html));
            Assert.Equal("{\"x\":1}", html["body"]);
        }

        [Fact]
        public void Raw_calls_send_each_body_kind_and_carry_cookies_both_ways()
        {
            string reply;
            CookieCollection cookies;
            var sent = new List<Cookie> { new Cookie("session", "abc", "/", "127.0.0.1") };
            // One call covers a JSON body with Vietnamese text, a bearer header, a cookie going to
            // the server and the server's Set-Cookie coming back in cookies.
            Assert.Equal("", Ultility.CallApiRawGetCookies(true, _url + "json", "POST", "Bearer t", "{\"ten\":\"Nguyễn\"}", sent, out reply, out cookies));
            var echo = Echo(reply);
            Assert.Equal("{\"ten\":\"Nguyễn\"}", echo["body"]);
            Assert.Equal("Bearer t", echo["auth"]);
            Assert.Equal("abc", echo["cookie"]);
            Assert.Equal("s1", cookies["server"].Value);

            // With a dictionary as the body, this overload must send multipart/form-data with each
            // key as a part name and the UTF-8 value intact.
            Assert.Equal("", Ultility.CallApiRaw(_url + "form", "POST", new Dictionary<string, string> { ["hoTen"] = "Nguyễn Văn An" }, out reply));
            echo = Echo(reply);
            Assert.StartsWith("multipart/form-data", echo["type"]);
            Assert.Contains("name=hoTen", echo["body"]);
            Assert.Contains("Nguyễn Văn An", echo["body"]);

            Assert.Equal("", Ultility.CallApiRawUrlEncoded(_url + "enc", "POST", "a=1&b=2", out reply));
            Assert.Equal("application/x-www-form-urlencoded", Echo(reply)["type"]);
            // A byte-array body is sent unchanged, so the server echoes exactly "raw".
            Assert.Equal("", Ultility.CallApiRaw(true, _url + "bytes", "POST", "", Encoding.ASCII.GetBytes("raw"), out reply));
            Assert.Equal("raw", Echo(reply)["body"]);
            // In this overload the dictionary goes out as request headers rather than as form
            // fields, as the auth assert shows.
            Assert.Equal("", Ultility.CallApiRaw(_url + "h", "GET", new Dictionary<string, string> { ["Authorization"] = "Key k" }, "", out reply));
            Assert.Equal("Key k", Echo(reply)["auth"]);
        }

        [Fact]
        public void Raw_calls_report_error_status_and_time_out()
        {
            string reply;
            // An error status comes back as "<status name>: <body>", so a 500 with body "boom"
            // gives "InternalServerError: boom".
            Assert.Equal("InternalServerError: boom", Ultility.CallApiRaw(true, _url + "fail", "GET", "", "", out reply));
            // A 500 ms timeout against the 1500 ms /slow delay must give a non-empty error rather
            // than a reply.
            Assert.NotEqual("", Ultility.CallApiRawWithTimeOut(true, _url + "slow", "GET", "", "", out reply, 500));
        }

        [Fact]
        public void Seaweed_assign_upload_and_download_round_trip()
        {
            int port = FreePort();
            // The server's built DLL lies five directories up from the test output, under
            // stubs/SeaweedFS.
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "SeaweedFS", "bin", "Debug", "net10.0", "SeaweedFS.dll");
            var server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls http://127.0.0.1:" + port) { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                Seaweed sea = null;
                string err = "";
                // The server needs time to start, so assign is retried up to 50 times, 200 ms
                // apart (about 10 s), until it returns "".
                for (int i = 0; i < 50; i++)
                {
                    err = Ultility.NewSeaweedAssign("http://127.0.0.1:" + port + "/dir/assign", out sea, "hoso", 1);
                    if (err == "") break;
                    Thread.Sleep(200);
                }
                Assert.Equal("", err);
                Assert.StartsWith("http://127.0.0.1:", sea.url);

                object result;
                // The upload goes to the volume URL plus "/" plus the assigned fid, and the result
                // is expected to report the file name under "name".
                Assert.Equal("", Ultility.UploadFileSeaweed(new MemoryStream(Encoding.UTF8.GetBytes("nội dung")), "a.txt", sea.url + "/" + sea.fid, out result));
                Assert.Equal("a.txt", ((IDictionary<string, object>)result)["name"]);
                Stream stream;
                // Downloading the same fid and comparing the text checks that the UTF-8 Vietnamese
                // content survives the round trip.
                Assert.Equal("", Ultility.DownloadFile(sea.url + "/" + sea.fid, "", out stream));
                Assert.Equal("nội dung", new StreamReader(stream).ReadToEnd());
            }
            finally
            {
                // The server is killed in finally, so a failed assert does not leave the process
                // running.
                server.Kill();
            }
        }

        [Fact]
        public void Razor_template_is_printed_to_pdf_by_chromium()
        {
            // The template is written into the output directory, while ExportToPDF gets only the
            // file name, so the exporter must look for it there.
            string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "report.cshtml");
            File.WriteAllText(template, "@model RALRAREX.Tests.ReportModel\n<html><body><h1>Khach hang: @Model.Customer</h1></body></html>");
            byte[] pdf;
            string err = PdfHelper.ExportToPDF("report.cshtml", new ReportModel { Customer = "Tran Thi Binh" }, out pdf);
            // err doubles as the failure message, so a failing run shows the exporter's own error
            // text.
            Assert.True(err == "", err);
            // PdfPig reads the bytes back, and page 1's text must contain the model value.
            using (var doc = UglyToad.PdfPig.PdfDocument.Open(pdf))
                Assert.Contains("Tran Thi Binh", doc.GetPage(1).Text);
        }

        /// <summary>A POST with a URL-encoded form, outside any web host.</summary>
        class FormRequest : SimpleWorkerRequest
        {
            readonly byte[] _body;
            /// <summary>
            /// Virtual directory "/", the output directory as physical path, page.aspx and the
            /// query string; response output is thrown away.
            /// </summary>
            public FormRequest(string query, string form) : base("/", AppDomain.CurrentDomain.BaseDirectory, "page.aspx", query, TextWriter.Null)
            {
                _body = Encoding.UTF8.GetBytes(form);
            }
            public override string GetHttpVerbName() => "POST";
            /// <summary>
            /// Only Content-Type and Content-Length are overridden, so the request takes its form
            /// from the preloaded body; every other header falls back to the base class.
            /// </summary>
            public override string GetKnownRequestHeader(int index) =>
                index == HeaderContentType ? "application/x-www-form-urlencoded"
                : index == HeaderContentLength ? _body.Length.ToString() : base.GetKnownRequestHeader(index);
            public override byte[] GetPreloadedEntityBody() => _body;
            /// <summary>
            /// The whole body is preloaded, so it is not read any further from the worker request.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() => true;
        }

        [Fact]
        public void Web_helper_reads_form_and_query_values_and_names_a_missing_key()
        {
            var guid = Guid.NewGuid();
            // id and g arrive in the query string, while ten and so arrive in the posted form.
            var context = new HttpContext(new FormRequest("id=42&g=" + guid, "ten=An&so=7"));
            string s; int n; long l; Guid g;
            Assert.Equal("", WebHelper.GetStringFromRequestForm(context, "ten", out s));
            Assert.Equal("An", s);
            Assert.Equal("", WebHelper.GetNumberFromRequestForm(context, "so", out n));
            Assert.Equal(7, n);
            // A missing form key returns an error string that names the key, and no exception is
            // thrown.
            Assert.Equal("form[key] is null (key: thieu)", WebHelper.GetStringFromRequestForm(context, "thieu", out s));
            // GetValueFromRequest reads the query string and converts the value to the out
            // parameter's type, long here and Guid below.
            Assert.Equal("", WebHelper.GetValueFromRequest(context, "id", out l));
            Assert.Equal(42, l);
            Assert.Equal("", WebHelper.GetValueFromRequest(context, "g", out g));
            Assert.Equal(guid, g);

            var message = new HttpRequestMessage();
            message.Properties["MS_HttpContext"] = new HttpContextWrapper(context);
            Assert.Equal("127.0.0.1", message.GetClientIpAddress());
            // A message without that property gives null, not an exception.
            Assert.Null(new HttpRequestMessage().GetClientIpAddress());
        }

        [Fact]
        public void FireBase_push_without_a_credential_file_says_so()
        {
            object reply;
            // No credential file is present, so SendFireBase must stop before any Google call,
            // with an error that starts with the file-not-found text and a null reply.
            string err = FireBasePush.SendFireBase(new CloudMessageBody { Tokens = new List<string> { "t" }, Title = "a", Body = "b" }, out reply);
            Assert.StartsWith("File cấu hình json GoogleCredential không tồn tại", err);
            Assert.Null(reply);
        }
    }
}
