/*
 * Tests the TaltaRix client against local HttpListener servers, each started by the test on a free
 * loopback port, and checks the strings the client returns. Serve runs a handler in an endless
 * background loop, writes the handler's string as UTF-8 and closes the response. Echo packs what
 * the client sent into one pipe-separated line, so a single comparison checks several request
 * fields. Within a test, one client field carries cookies, the proxy and the last response from
 * call to call.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace TaltaRix.Tests
{
    public class TaltaRixTests
    {
        private static int FreePort()
        {
            // Port 0 makes the OS choose an unused port; the probe is stopped at once so Serve or
            // a test can use the number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Answers each request to host on a free port with the text that handle returns.
        private static string Serve(Func<HttpListenerContext, string> handle, string host = "127.0.0.1")
        {
            int port = FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://" + host + ":" + port + "/");
            listener.Start();
            // Swallowing exceptions keeps the loop accepting further requests after one handler or
            // write fails; IsBackground lets the test process exit with the loop still blocked in
            // GetContext.
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    try
                    {
                        byte[] body = Encoding.UTF8.GetBytes(handle(context));
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return "http://127.0.0.1:" + port + "/";
        }

        private static string Echo(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            context.Response.AppendCookie(new Cookie("id", "42"));
            // Null request values concatenate as empty text, so an absent user agent, referrer,
            // content type, cookie or body leaves an empty field between the pipes.
            return request.HttpMethod + "|" + request.UserAgent + "|" + request.UrlReferrer + "|" + request.ContentType
                + "|" + request.Headers["Cookie"] + "|" + new StreamReader(request.InputStream).ReadToEnd();
        }

        private string Get(string url)
        {
            return this.client.RequestData(5000, "GET", url, false, null, null, null);
        }

        [Fact]
        public void GetSendsUserAgentAndReferer()
        {
            this.client.SetUserAgent("Agent/1");
            // The four trailing pipes mean a GET sent no content type, no cookie and no body.
            Assert.Equal("GET|Agent/1|http://ref.test/|||", this.client.RequestData(5000, "GET", Serve(Echo), false, null, "http://ref.test/", null));
        }

        [Fact]
        public void PostSendsContentTypeAndData()
        {
            byte[] data = Encoding.UTF8.GetBytes("a=1");
            Assert.Equal("POST|||text/plain||a=1", this.client.RequestData(5000, "POST", Serve(Echo), false, "text/plain", null, data));
        }

        [Fact]
        public void CookieOfOneResponseGoesWithTheNext()
        {
            string url = Serve(Echo);
            this.Get(url);
            // The first response sets id=42; the second request is expected to send it back.
            Assert.Contains("|id=42|", this.Get(url));
        }

        [Fact]
        public void AsyncReturnsBodyAndSlowServerGivesErrorText()
        {
            Assert.StartsWith("GET|", this.client.RequestData(5000, "GET", Serve(Echo), true, null, null, null));
            string slow = Serve(context =>
            {
                Thread.Sleep(3000);
                return "late";
            });
            // The handler sleeps 3000 ms against a 500 ms timeout, and both the blocking and the
            // async path are expected to return error text instead of throwing.
            Assert.StartsWith("ERROR:", this.client.RequestData(500, "GET", slow, false, null, null, null));
            Assert.StartsWith("ERROR:", this.client.RequestData(500, "GET", slow, true, null, null, null));
        }

        [Fact]
        public void ProxyGetsTheRequestAndCredentials()
        {
            this.client.SetProxy(Serve(context =>
            {
                string authorization = context.Request.Headers["Proxy-Authorization"];
                // Without credentials the proxy answers 407 with a Basic challenge, so the
                // expected result needs the client to retry with a Proxy-Authorization header.
                if (authorization == null)
                {
                    context.Response.StatusCode = 407;
                    context.Response.AddHeader("Proxy-Authenticate", "Basic");
                }
                return context.Request.Url.Host + "|" + authorization;
            }, "*"), "user", "pass");
            Assert.Equal("example.test|Basic dXNlcjpwYXNz", this.Get("http://example.test/"));
        }

        [Fact]
        public void HeadersOfTheLastResponse()
        {
            this.Get(Serve(context =>
            {
                context.Response.AddHeader("X-Test", "yes");
                return "";
            }));
            Assert.Equal("yes", this.client.GetResponseHeader("X-Test"));
            Assert.Contains("X-Test: yes", this.client.getAllResponseHeaders());
            Assert.Equal("", this.client.GetResponseHeader("X-Absent"));
        }

        [Fact]
        public void BodyAsTextAndAsFile()
        {
            this.Get(Serve(context => "Grüße"));
            Assert.Equal("Grüße", this.client.ResponseBody());
            string file = Path.GetTempFileName();
            this.client.SaveToFileWHR(file);
            Assert.Equal(Encoding.UTF8.GetBytes("Grüße"), File.ReadAllBytes(file));
            File.Delete(file);
            this.Get(Serve(context =>
            {
                // The body is written here and the handler returns an empty string, so Serve
                // appends nothing and the bytes stay in windows-1251.
                context.Response.ContentType = "text/plain; charset=windows-1251";
                byte[] body = Encoding.GetEncoding(1251).GetBytes("Привет");
                context.Response.OutputStream.Write(body, 0, body.Length);
                return "";
            }));
            // The body is still expected to be readable after Abort.
            this.client.Abort();
            Assert.Equal("Привет", this.client.ResponseBody());
        }

        [Fact]
        public void AbortAfterARequestAndBeforeAny()
        {
            // With no request made yet, Abort is expected to return error text; after one, it
            // returns "OK".
            Assert.StartsWith("ERROR:", this.client.Abort());
            this.Get(Serve(Echo));
            Assert.Equal("OK", this.client.Abort());
        }

        [Fact]
        public void UnreachableUrlGivesErrorText()
        {
            // Nothing listens on the free port, so the connection fails and error text is
            // expected.
            Assert.StartsWith("ERROR:", this.Get("http://127.0.0.1:" + FreePort() + "/"));
        }

        private readonly TaltaRix client = new TaltaRix();
    }
}
