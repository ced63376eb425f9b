// Stand-in for the update server, which can't be had here. It serves a folder laid out as
// <product>/<version>/<packages>, answers the updater's checkUpdate with the newest version folder of
// the product, stores the error reports (sendError) in errors.log in that folder, and serves the
// packages and the zip tool (7za.exe, the stand-in built beside this program) with Range support.
//   UpdateServer.exe <folder> [port] [bytes per second]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace UpdateServer
{
    public class UpdateServer
    {
        private readonly string m_folder;
        private readonly long m_rate;
        private readonly HttpListener m_listener = new HttpListener();

        /// <param name="folder">the folder of packages</param>
        /// <param name="port">the port on 127.0.0.1</param>
        /// <param name="rate">bytes per second sent for each file, 0 for no limit</param>
        public UpdateServer(string folder, int port, long rate)
        {
            m_folder = Path.GetFullPath(folder);
            m_rate = rate;
            m_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        static void Main(string[] args)
        {
            UpdateServer server = new UpdateServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 8020, args.Length > 2 ? long.Parse(args[2]) : 0);
            server.Start();
            Console.WriteLine("Serving " + server.m_folder + " on " + string.Join(" ", server.m_listener.Prefixes));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            m_listener.Start();
            Thread thread = new Thread(delegate ()
            {
                while (m_listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = m_listener.GetContext();
                        // One thread for each request, so that throttled downloads don't wait for the pool.
                        Thread worker = new Thread(delegate () { Handle(context); });
                        worker.IsBackground = true;
                        worker.Start();
                    }
                    catch (HttpListenerException)
                    {
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            m_listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string method = context.Request.QueryString["method"];
                if (context.Request.HttpMethod == "POST")
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    string answer = string.Empty;
                    if (method == "checkUpdate")
                    {
                        answer = CheckUpdate(body, context.Request.Url.GetLeftPart(UriPartial.Authority) + "/");
                    }
                    else if (method == "sendError")
                    {
                        lock (this)
                        {
                            File.AppendAllText(Path.Combine(m_folder, "errors.log"), body + Environment.NewLine, Encoding.UTF8);
                        }
                    }
                    else
                    {
                        response.StatusCode = 400;
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    response.ContentType = "text/xml; charset=utf-8";
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    SendFile(context);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Answers with the newest version folder of the product when it is newer than the version asked about.
        /// </summary>
        private string CheckUpdate(string body, string baseUrl)
        {
            var parameters = HttpUtility.ParseQueryString(body);
            string product = parameters["product"] ?? string.Empty;
            XElement update = new XElement("update", new XAttribute("ziptool", baseUrl + "7za.exe"));
            string productFolder = Path.Combine(m_folder, product);
            Version newest = null;
            if (product.Length > 0 && product.IndexOfAny(new[] { '/', '\\', '.' }) < 0 && Directory.Exists(productFolder))
            {
                foreach (string dir in Directory.GetDirectories(productFolder))
                {
                    Version version;
                    if (Version.TryParse(Path.GetFileName(dir), out version) && (newest == null || version > newest))
                    {
                        newest = version;
                    }
                }
            }
            Version current;
            if (newest == null || (Version.TryParse(parameters["version"], out current) && newest <= current))
            {
                return update.ToString();
            }
            string versionFolder = Path.Combine(productFolder, newest.ToString());
            string description = Path.Combine(versionFolder, "description.txt");
            update.Add(new XAttribute("version", newest.ToString()),
                new XAttribute("description", File.Exists(description) ? File.ReadAllText(description).Trim() : string.Empty));
            string[] files = Directory.GetFiles(versionFolder);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                if (file != description)
                {
                    update.Add(new XElement("item",
                        new XAttribute("url", baseUrl + Uri.EscapeDataString(product) + "/" + newest + "/" + Uri.EscapeDataString(name)),
                        new XAttribute("text", name),
                        new XAttribute("size", new FileInfo(file).Length)));
                }
            }
            return update.ToString();
        }

        /// <summary>
        /// Sends a file of the folder, or the zip tool, honouring a Range header.
        /// </summary>
        private void SendFile(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            string relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            string path = relative == "7za.exe"
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relative)
                : Path.GetFullPath(Path.Combine(m_folder, relative));
            if (!path.StartsWith(m_folder + Path.DirectorySeparatorChar) && relative != "7za.exe" || !File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }
            using (FileStream fs = File.OpenRead(path))
            {
                long start = 0;
                long end = fs.Length - 1;
                string range = context.Request.Headers["Range"];
                response.AddHeader("Accept-Ranges", "bytes");
                if (range != null && range.StartsWith("bytes="))
                {
                    string[] parts = range.Substring(6).Split('-');
                    start = long.Parse(parts[0]);
                    if (parts[1].Length > 0)
                    {
                        end = Math.Min(end, long.Parse(parts[1]));
                    }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + fs.Length);
                }
                response.ContentLength64 = end - start + 1;
                if (context.Request.HttpMethod == "HEAD")
                {
                    return;
                }
                fs.Position = start;
                byte[] buffer = new byte[16384];
                long left = end - start + 1;
                while (left > 0)
                {
                    int read = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    response.OutputStream.Write(buffer, 0, read);
                    left -= read;
                    if (m_rate > 0)
                    {
                        Thread.Sleep((int)(read * 1000L / m_rate));
                    }
                }
            }
        }
    }
}
