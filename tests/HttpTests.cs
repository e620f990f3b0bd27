/*
 * Exercises ProtocolHttp against a CameraStandIn web server that serves a private temporary folder
 * and checks the user admin with password 12345. xUnit builds a new instance for each test, so
 * each test gets its own folder and its own server. The constructor writes index.html before
 * starting the server, and Dispose stops the server before deleting the folder. The tests cover
 * GET into a string or a file, status codes, retry timing, the request headers that are sent, and
 * multipart and plain-text POST.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using Lorvolin.Bus.AdminConsole.AcProtocol;
using Xunit;

namespace AcProtocol.Tests
{
    /// <summary>ProtocolHttp against the camera stand-in's web part (127.0.0.31:18081, user admin).</summary>
    public class HttpTests : IDisposable
    {
        /// <summary>
        /// The folder name has a new GUID so that concurrent or leftover test folders never
        /// collide.
        /// </summary>
        private readonly string m_www = Path.Combine(Path.GetTempPath(), "www-" + Guid.NewGuid().ToString("N"));
        private readonly CameraStandIn.CameraStandIn m_standIn;

        public HttpTests()
        {
            Directory.CreateDirectory(m_www);
            File.WriteAllText(Path.Combine(m_www, "index.html"), "<html>camera top</html>");
            m_standIn = CameraStandIn.CameraStandIn.Start(new[] {
                "--www", m_www, "--user", "admin", "--password", "12345",
                "--camera", "mac=00-80-45-00-00-31,ip=127.0.0.31,http=18081" });
        }

        public void Dispose()
        {
            m_standIn.Stop();
            Directory.Delete(m_www, true);
        }

        [Fact]
        public void HttpGet_ReturnsTheFile_404ForMissing_401ForWrongPassword()
        {
            // Init must succeed before any request is made.
            Assert.True(ProtocolHttp.Init());
            ProtocolHttp http = new ProtocolHttp("127.0.0.31", 18081, "admin", "12345");
            http.RequestHeaderAccept = "text/html";
            http.RequestHeaderAcceptLanguage = "ja";
            int state = 0;
            string text = null;
            Assert.Equal(200, http.HttpGet("/index.html", ref state, ref text));
            Assert.Equal("<html>camera top</html>", text);
            // LastRequestHeaders is static and holds only the most recent request, so it is read
            // before the next HttpGet replaces it.
            Assert.Equal("text/html", CameraStandIn.CameraWeb.LastRequestHeaders["Accept"]);
            Assert.Equal("ja", CameraStandIn.CameraWeb.LastRequestHeaders["Accept-Language"]);
            // A path without a leading slash is accepted as well as "/index.html".
            Assert.Equal(404, http.HttpGet("missing.html"));
            // a failed request is tried RetryCnt more times, RetryInterval ms apart
            http.RetryCnt = 2;
            http.RetryInterval = 300;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            Assert.Equal(404, http.HttpGet("missing.html"));
            // Two retries 300 ms apart add at least 600 ms after the first 404. The 5000 ms
            // ceiling leaves room for slow machines.
            Assert.InRange(sw.ElapsedMilliseconds, 600, 5000);

            ProtocolHttp wrong = new ProtocolHttp("127.0.0.31", 18081, "admin", "nope");
            // A second client with the wrong password gets 401, so credentials really are sent and
            // checked.
            Assert.Equal(401, wrong.HttpGet("index.html"));
        }

        [Fact]
        public void HttpGet_WritesTheBodyToTheDestinationFile()
        {
            ProtocolHttp http = new ProtocolHttp("127.0.0.31", 18081, "admin", "12345");
            string dest = Path.Combine(m_www, "copy.bin");
            int state = 0;
            byte[] body = null;
            string password = null;
            // With a destination path given, the response body is written to that file. The file
            // is compared byte for byte with the UTF-8 text of index.html.
            Assert.Equal(200, http.HttpGet("index.html", ref state, ref body, ref dest, ref password));
            Assert.Equal(Encoding.UTF8.GetBytes("<html>camera top</html>"), File.ReadAllBytes(dest));
        }

        [Fact]
        public void HttpPost_MultipartFieldAndFiles_AndText()
        {
            string file = Path.Combine(m_www, "firmware.bin");
            byte[] data = new byte[5000];
            // The fixed seed 7 makes the 5000 bytes the same on every run.
            new Random(7).NextBytes(data);
            File.WriteAllBytes(file, data);
            ProtocolHttp http = new ProtocolHttp("127.0.0.31", 18081, "admin", "12345");
            ReadOnlyCollection<HttpContent> parts = new ReadOnlyCollection<HttpContent>(new[] {
                new HttpContent(ProtocolHttp.ContentType.None, "mode", "update", ProtocolHttp.EncryptType.None),
                new HttpContent(ProtocolHttp.ContentType.BinFile, "file", file, ProtocolHttp.EncryptType.None),
                new HttpContent(ProtocolHttp.ContentType.BinFile, "file64", file, ProtocolHttp.EncryptType.Base64) });
            int state = 0;
            string res = null;
            Assert.Equal(200, http.HttpPost("upload.cgi", parts, ref state, ref res));
            // upload.cgi answers one line per part. The field "update" is 6 bytes. The plain file
            // is 5000 bytes. The Base64 part is 4 × ceil(5000 / 3) = 6668 characters, which is
            // computed here with Convert rather than written out.
            Assert.Equal("name=mode filename= bytes=6\n"
                       + "name=file filename=" + file + " bytes=5000\n"
                       + "name=file64 filename=" + file + " bytes=" + Convert.ToBase64String(data).Length + "\n", res);

            Assert.Equal(200, http.HttpPost("echo.cgi", "Hello camera", ref state, ref res));
            Assert.Equal("Hello camera", res);
            // Japanese text must come back unchanged, so the body's character encoding must
            // survive the round trip.
            Assert.Equal(200, http.HttpPost("echo.cgi", "カメラ設定", ref state, ref res));
            Assert.Equal("カメラ設定", res);
        }
    }
}
