using System;
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Microsoft.CSharp;
using SuperMap.Update;
using Xunit;

// The updater works on its own folder (the test's bin folder) and on shared singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuperMap.Tests
{
    /// <summary>
    /// Folders the tests make: the server stand-in's package folder, products, and version DLLs.
    /// </summary>
    internal static class TestFolders
    {
        public static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;

        public static string NewTemp()
        {
            string path = Path.Combine(Path.GetTempPath(), "supermap-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Starts the server stand-in on a free loopback port and points the updater at it.
        /// </summary>
        public static global::UpdateServer.UpdateServer StartServer(string folder, long rate)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new global::UpdateServer.UpdateServer(folder, port, rate);
            server.Start();
            Global.UpdateServer = "http://127.0.0.1:" + port + "/update";
            return server;
        }

        /// <summary>
        /// Writes a package (zip) of the given files into the server folder.
        /// </summary>
        public static void AddPackage(string serverFolder, string product, string version, string name, params Tuple<string, byte[]>[] files)
        {
            string content = NewTemp();
            foreach (var file in files)
            {
                string path = Path.Combine(content, file.Item1);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, file.Item2);
            }
            string dir = Path.Combine(serverFolder, product, version);
            Directory.CreateDirectory(dir);
            ZipFile.CreateFromDirectory(content, Path.Combine(dir, name), CompressionLevel.NoCompression, false);
            Directory.Delete(content, true);
        }

        public static Tuple<string, byte[]> Entry(string path, string text)
        {
            return Tuple.Create(path, System.Text.Encoding.UTF8.GetBytes(text));
        }

        public static void WriteProductXml(string version)
        {
            File.WriteAllText(Path.Combine(Base, "product.xml"),
                "<product name=\"SuperMapObjectsJava\" version=\"" + version + "\" platform=\"Linux64\" language=\"CHS\"/>");
        }

        /// <summary>
        /// Removes what an update leaves in the updater's folder.
        /// </summary>
        public static void CleanBase(params string[] installed)
        {
            foreach (string name in new[] { "product.xml", "update.log", "ContinuePrepare.xml", "ContinueProducts.xml", "ContinueDownloads.xml" })
            {
                File.Delete(Path.Combine(Base, name));
            }
            foreach (string name in new[] { "Bak", "Tmp" })
            {
                if (Directory.Exists(Path.Combine(Base, name)))
                {
                    Directory.Delete(Path.Combine(Base, name), true);
                }
            }
            foreach (string name in installed)
            {
                string path = Path.Combine(Base, name);
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                File.Delete(path);
            }
        }

        /// <summary>
        /// Compiles a DLL carrying a product version, for the given platform.
        /// </summary>
        public static void CompileVersionDll(string path, string version, string platform)
        {
            CompilerParameters parameters = new CompilerParameters();
            parameters.OutputAssembly = path;
            parameters.CompilerOptions = "/target:library /platform:" + platform;
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "[assembly: System.Reflection.AssemblyInformationalVersion(\"" + version + "\")] class C { }");
            Assert.Empty(results.Errors);
        }
    }
}
