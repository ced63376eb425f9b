/*
 * Console sample that uses the first argument as the key id (default "0"). For each licence call
 * it prints the returned status next to its out values. A null out string is printed as "null", so
 * a refused call still prints a full line.
 */
using System;
using SuperMap.License;

namespace LicenseExample
{
    /// <summary>
    /// 依次调用 SuperMap.License 的公开功能并打印返回结果
    /// </summary>
    internal static class Program
    {
        static void Main(string[] args)
        {
            string keyId = args.Length > 0 ? args[0] : "0";
            Console.WriteLine("SetConfig: " + ConfigureTools.SetConfig(true, new string[] { "localhost" }, false, null));

            int size;
            string message = null;
            bool ok = ConfigureTools.GetMemorySize(keyId, out size, ref message);
            Console.WriteLine("GetMemorySize: {0}, size={1}, {2}", ok, size, message);

            string data = null;
            ok = ConfigureTools.ReadMemory(keyId, ref data, ref message);
            Console.WriteLine("ReadMemory: {0}, data=\"{1}\", {2}", ok, data, message);

            ok = ConfigureTools.WriteMemory(keyId, "example", ref message);
            Console.WriteLine("WriteMemory: {0}, {1}", ok, message);

            Detach detach = new Detach();
            string info;
            // info is first filled with the host id, which is then passed into DetachLicense.
            Console.WriteLine("GetHostID: {0}, info={1}", detach.GetHostID(out info), info ?? "null");
            // Arguments are evaluated left to right, so the host id in info is read before the
            // same variable receives the h2r output.
            Console.WriteLine("DetachLicense: {0}, h2r={1}", detach.DetachLicense(3600, "1", info, out info), info ?? "null");
            // info is overwritten again, this time with the r2h text.
            Console.WriteLine("CancelDetach: {0}, r2h={1}", detach.CancelDetach(keyId, out info), info ?? "null");
            KeyInfo[] keyInfo;
            // A null key id asks for all keys. A null array is printed as "null"; otherwise the
            // number of keys is printed.
            Console.WriteLine("GetKeyInfo: {0}, keys={1}", detach.GetKeyInfo(out keyInfo, null), keyInfo == null ? "null" : keyInfo.Length.ToString());
            Console.WriteLine("UpdateInfo: " + detach.UpdateInfo("<update/>"));
        }
    }
}
