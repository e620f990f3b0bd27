// Web part of the camera stand-in: GET serves the files under --www (a folder's index.html for the
// folder, 404 for what is not there); a POST is answered with what arrived (multipart: each part's
// name, file name and byte count; otherwise the text itself). With --user/--password it asks for
// Basic credentials.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CameraStandIn
{
    public class CameraWeb
    {
        private readonly CameraStandIn m_standIn;
        private readonly Camera m_camera;
        private readonly HttpListener m_listener = new HttpListener();

        /// <summary>Headers of the last request this camera's web part took.</summary>
        public static NameValueCollection LastRequestHeaders;

        public CameraWeb(CameraStandIn standIn, Camera camera)
        {
            m_standIn = standIn;
            m_camera = camera;
        }

        public Action Start()
        {
            m_listener.Prefixes.Add("http://" + m_camera.Address + ":" + m_camera.HttpPort + "/");
            m_listener.Start();
            Thread thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
            return () => m_listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }
                try
                {
                    Answer(ctx);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
                finally
                {
                    ctx.Response.Close();
                }
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            LastRequestHeaders = new NameValueCollection(req.Headers);
            if (null != m_standIn.User)
            {
                string expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(m_standIn.User + ":" + m_standIn.Password));
                if (req.Headers["Authorization"] != expected)
                {
                    ctx.Response.StatusCode = 401;
                    ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"camera\"");
                    return;
                }
            }
            byte[] reply;
            if ("POST" == req.HttpMethod)
            {
                byte[] body;
                using (MemoryStream ms = new MemoryStream())
                {
                    req.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                string boundary = BoundaryOf(req.ContentType);
                reply = Encoding.UTF8.GetBytes(null == boundary ? Encoding.UTF8.GetString(body) : DescribeParts(body, boundary));
            }
            else
            {
                string path = Path.Combine(m_standIn.WwwFolder, Uri.UnescapeDataString(req.Url.AbsolutePath.TrimStart('/')));
                if (Directory.Exists(path))
                {
                    path = Path.Combine(path, "index.html");
                }
                if (!File.Exists(path))
                {
                    ctx.Response.StatusCode = 404;
                    return;
                }
                reply = File.ReadAllBytes(path);
            }
            ctx.Response.ContentLength64 = reply.Length;
            ctx.Response.OutputStream.Write(reply, 0, reply.Length);
        }

        private static string BoundaryOf(string contentType)
        {
            if (null == contentType || !contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            int i = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            return contentType.Substring(i + "boundary=".Length).Trim('"');
        }

        // One line for each part: name=<name> filename=<file name> bytes=<body byte count>
        private static string DescribeParts(byte[] body, string boundary)
        {
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(body); // one char per byte
            StringBuilder sb = new StringBuilder();
            string[] parts = text.Split(new[] { "--" + boundary }, StringSplitOptions.None);
            for (int i = 1; i < parts.Length; i++)
            {
                string part = parts[i];
                if (part.StartsWith("--"))
                {
                    break; // closing boundary
                }
                int headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                string headers = part.Substring(0, headerEnd);
                int dataLen = part.Length - (headerEnd + 4) - 2; // less the CRLF before the next boundary
                sb.AppendFormat("name={0} filename={1} bytes={2}\n", ParamOf(headers, "name"), ParamOf(headers, "filename"), dataLen);
            }
            return sb.ToString();
        }

        private static string ParamOf(string headers, string name)
        {
            int i = headers.IndexOf("; " + name + "=\"", StringComparison.Ordinal);
            if (0 > i)
            {
                return "";
            }
            i += name.Length + 4;
            return headers.Substring(i, headers.IndexOf('"', i) - i);
        }
    }
}
