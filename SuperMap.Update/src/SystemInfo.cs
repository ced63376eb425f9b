/*
 * Builds a plain-text summary of the local machine for diagnostics. GetInfo creates one
 * StringBuilder and passes it to four helpers in fixed order. They append the processor name from
 * the registry, then CPU, memory, video and drive E: details from kernel32 calls and WMI queries,
 * then the OS install and boot times, then the Path variable. Every helper catches its own
 * exceptions and passes them to DebugForm.TraceMessage with a section label, so a failed section
 * loses its lines while later sections still run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Management;
using System.Collections;
using Microsoft.Win32;

namespace SuperMap.Update
{
	/// <summary>
	/// 计算机硬件信息
	/// </summary>
	class SystemInfo
	{
		//获取系统目录  
		[DllImport("kernel32")]
		public static extern void GetWindowsDirectory(StringBuilder WinDir, int count);

		//获取系统目录  
		[DllImport("kernel32")]
		public static extern void GetSystemDirectory(StringBuilder SysDir, int count);

		//获取CPU信息  
		[DllImport("kernel32")]
		public static extern void GetSystemInfo(ref CPU_INFO cpuinfo);

		//获取内存信息  
		[DllImport("kernel32")]
		public static extern void GlobalMemoryStatus(ref MEMORY_INFO meminfo);

		//获取系统时间  
		[DllImport("Kernel32")]
		public static extern void GetSystemTime(ref  SYSTEMTIME_INFO stinfo);

		/// <summary>
		/// The fields are ushort and follow the native SYSTEMTIME order, because the struct is
		/// passed by ref to the GetSystemTime declaration.
		/// </summary>
		public struct SYSTEMTIME_INFO
		{
			public ushort wYear;
			public ushort wMonth;
			public ushort wDayOfWeek;
			public ushort wDay;
			public ushort wHour;
			public ushort wMinute;
			public ushort wSecond;
			public ushort wMilliseconds;
		}

		//定义内存结构体  
		public struct MEMORY_INFO
		{
			/// <summary>
			/// The fields are uint in the order GlobalMemoryStatus writes them. The sizes are in
			/// bytes, which is why GetHardwareInfo divides them by 1024 twice.
			/// </summary>
			public uint dwLength;
			public uint dwMemoryLoad;
			public uint dwTotalPhys;
			public uint dwAvailPhys;
			public uint dwTotalPageFile;
			public uint dwAvailPageFile;
			public uint dwTotalVirtual;
			public uint dwAvailVirtual;
		}

		//定义CPU的信息结构体  
		public struct CPU_INFO
		{
			/// <summary>
			/// The field order and widths must match the native layout, because GetSystemInfo
			/// writes into this struct by ref. The last two fields are 16-bit.
			/// </summary>
			public uint dwOemId;
			public uint dwPageSize;
			public uint lpMinimumApplicationAddress;
			public uint lpMaximumApplicationAddress;
			public uint dwActiveProcessorMask;
			public uint dwNumberOfProcessors;
			public uint dwProcessorType;
			public uint dwAllocationGranularity;
			public ushort dwProcessorLevel;
			public ushort dwProcessorRevision;
		}

		public static string GetInfo()
		{
			StringBuilder summaryBuilder = new StringBuilder();
			initRegKeyData(summaryBuilder);
			GetHardwareInfo(summaryBuilder);
			GetOSInfo(summaryBuilder);
			GetPath(summaryBuilder);
			return summaryBuilder.ToString();
		}

		private static void GetPath(StringBuilder builder)
		{
			// Starting with an empty string means the "System Path:" line is still written when no
			// key matches.
			string path = string.Empty;
			try
			{
				IDictionary dt = System.Environment.GetEnvironmentVariables();
				foreach (DictionaryEntry item in dt)
				{
					// The match is exact and case-sensitive. If several keys matched, the last one
					// enumerated would win.
					if ((item.Key as string) == "Path")
					{
						path = item.Value as string;
					}
				}
				builder.AppendLine("System Path:" + path);
			}
			catch (Exception exp)
			{
				DebugForm.TraceMessage("GetPath", exp);
			}
			
		}

		private static void GetOSInfo(StringBuilder builder)
		{
			try
			{
				ObjectQuery osQuery = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
				ManagementScope Scope = new ManagementScope();
				ManagementObjectSearcher Searcher = new ManagementObjectSearcher(Scope, osQuery);
				ManagementObjectCollection osSet = Searcher.Get();

				// Only the MOF text of the last object returned is kept. If the query returns no
				// objects, the string stays empty.
				string managementInfo = "";
				using (Searcher)
				using (osSet)
				{
					foreach (ManagementObject os in osSet)
					{
						managementInfo = os.GetText(TextFormat.Mof);
					}
				}
				string installDateStringElement = "InstallDate";
				string upTimeStringElement = "LastBootUpTime";
				// The offset is the property name's length plus the four characters ` = "` that
				// precede a MOF string value: 11 + 4 = 15 here, and 14 + 4 = 18 for
				// LastBootUpTime. The 14 characters taken are the yyyyMMddHHmmss part of the CIM
				// datetime. If managementInfo is empty, LastIndexOf returns -1, so Substring(14,
				// 14) throws and the catch logs it.
				string installDate = managementInfo.Substring(managementInfo.LastIndexOf(installDateStringElement) + 15, 14);
				string lastBootUpTime = managementInfo.Substring(managementInfo.LastIndexOf(upTimeStringElement) + 18, 14);
				builder.AppendLine("System Install Date: " + installDate);
				builder.AppendLine("System Last Boot Time: " + lastBootUpTime);
			}
			catch (Exception exp)
			{
				DebugForm.TraceMessage("GetOSInfo", exp);
			}
		}

		public static void initRegKeyData(StringBuilder builder)
		{
			try
			{
				// Open the key containing info we want
				RegistryKey key = Registry.LocalMachine;
				// Only processor 0 is read. If the subkey is absent, OpenSubKey returns null, and
				// the GetValue call then throws into the catch below.
				key = key.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0");

				// Get values and store them
				using (key)
				{
					builder.AppendLine("Processor Info:" + key.GetValue("ProcessorNameString").ToString().Trim());
				}
			}
			catch (Exception exp)
			{
				DebugForm.TraceMessage("RegistryInfo", exp);
			}
		}

		private static void GetHardwareInfo(StringBuilder builder)
		{
			try
			{
				CPU_INFO cpuinfo = new CPU_INFO();
				GetSystemInfo(ref cpuinfo);
				builder.AppendLine("本计算机中有" + cpuinfo.dwNumberOfProcessors.ToString() + "个CPU");
				builder.AppendLine("CPU的类型为" + cpuinfo.dwProcessorType.ToString());
				builder.AppendLine("CPU等级为" + cpuinfo.dwProcessorLevel.ToString());
				builder.AppendLine("CPU的OEM ID为" + cpuinfo.dwOemId.ToString());
				builder.AppendLine("CPU中的页面大小为" + cpuinfo.dwPageSize.ToString());
			}
			catch (Exception exp)
			{
				DebugForm.TraceMessage("GetHardwareCPUInfo", exp);
			}
            
			try
			{
				MEMORY_INFO mem = new MEMORY_INFO();
				GlobalMemoryStatus(ref mem);
				builder.AppendLine(mem.dwMemoryLoad.ToString() + "%的内存正在使用");
				// Integer division drops any remainder. For example, 2147483648 bytes / 1024 /
				// 1024 = 2048 MB.
				builder.AppendLine("物理内存共有" + (mem.dwTotalPhys / 1024 / 1024).ToString() + "MB");
				builder.AppendLine("可使用的物理内存有" + (mem.dwAvailPhys / 1024 / 1024).ToString() + "MB");
			}
			catch (Exception exp)
			{
				DebugForm.TraceMessage("GetHardwareMemoryInfo", exp);
			}                                    

			try
			{
				ManagementObjectSearcher searcher =
				new ManagementObjectSearcher("root\\CIMV2",
					"SELECT * FROM Win32_VideoController");

				using (searcher)
				using (ManagementObjectCollection videoControllers = searcher.Get())
				{
					// Each controller appends ten lines. If any property is null, ToString throws,
					// and the catch ends the loop for all remaining controllers.
					foreach (ManagementObject queryObj in videoControllers)
					{
						builder.AppendLine("适配器兼容性   " + queryObj["AdapterCompatibility"].ToString());
						builder.AppendLine("适配器类型 " + queryObj["AdapterDACType"].ToString());
						builder.AppendLine("视频模式描述" + queryObj["VideoModeDescription"].ToString());
						builder.AppendLine("字幕" + queryObj["Caption"].ToString());
						builder.AppendLine("目前比特每像素" + queryObj["CurrentBitsPerPixel"].ToString());
						builder.AppendLine("目前的水平分辨率" + queryObj["CurrentHorizontalResolution"].ToString());
						builder.AppendLine("视频处理器" + queryObj["VideoProcessor"].ToString());
						builder.AppendLine("最大刷新率" + queryObj["MaxRefreshRate"].ToString());
						builder.AppendLine("设备ID" + queryObj["DeviceID"].ToString());
						builder.AppendLine("描述" + queryObj["Description"].ToString());
					}
				}
			}
			catch (Exception exp)
			{
				DebugForm.TraceMessage("ManagementObjectSearcher", exp);
			}

			try
			{
				// Only drive E: is queried. If it does not exist, the collection is empty and
				// nothing is appended.
				WqlObjectQuery wqlObjectQuery = new WqlObjectQuery("SELECT * FROM Win32_LogicalDisk WHERE DeviceID = 'e:'");
				ManagementObjectSearcher diskSearcher = new ManagementObjectSearcher(wqlObjectQuery);
				ManagementObjectCollection disks = diskSearcher.Get();

				using (diskSearcher)
				using (disks)
				{
					foreach (ManagementObject disk in disks)
					{
						builder.AppendLine("磁盘类型: " + disk["Description"].ToString());
						builder.AppendLine("分区类型: " + disk["FileSystem"].ToString());
						// FreeSpace and Size are printed in raw bytes, unlike the MB figures used
						// for memory.
						builder.AppendLine("可用空间: " + disk["FreeSpace"].ToString());
						builder.AppendLine("实际大小: " + disk["Size"].ToString());
					}
				}
			}
			catch (Exception exp)
			{
				DebugForm.TraceMessage("LogicalDisk", exp);
			}            
		}
	}
}
