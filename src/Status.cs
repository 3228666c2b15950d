using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace Brivaza {
	/// Reports basic machine state every minute: CPU, memory, disks, who is
	/// logged in, plus health signals - AV or firewall off, a service or process
	/// that stopped, new error events, a pending reboot. Deliberately monitoring
	/// only -- it reads config and state, nothing that changes the computer's
	/// user settings.
	sealed class StatusReporter {
		readonly ServerLink _link;

		public StatusReporter(ServerLink link) {
			_link = link;
			new Thread(Run) { IsBackground = true, Name = "status" }.Start();
		}

		// Watch lists from the assigned config, read by the status thread.
		// In the event sources, "*" means every source.
		public static volatile string[] WatchServices = new string[0];
		public static volatile string[] WatchProcesses = new string[0];
		public static volatile string[] WatchEventSources = new string[0];

		void Run() {
			// The first Sample call only seeds _idle and _total; its result is discarded so the
			// first report measures a real interval instead of time since boot.
			Sample();
			// The short first wait gives the link a chance to connect and receive its welcome
			// before the first report, instead of waiting a full minute.
			Thread.Sleep(8000);
			while (true) {
				try {
					var welcome = _link.Welcome;
					// Status is sent only once the server's welcome carries an "org" map; before
					// that the report would have no assigned organisation.
					if (_link.Online && welcome != null && Json.Map(welcome, "org") != null)
						_link.Send(Json.Obj("t", "status", "data", Collect()));
				} catch (Exception ex) { Log.Error("status", ex); }
				// The sleep sits outside the try, so a failed report still waits a full minute
				// before the next attempt.
				Thread.Sleep(60000);
			}
		}

		// CPU% over the interval since the last call. GetSystemTimes measures
		// system-wide active time, because the obvious alternative --
		// PerformanceCounter("Processor","% Processor Time","_Total") -- throws on
		// Windows installs whose localized counter names differ.
		[DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
		[StructLayout(LayoutKind.Sequential)] struct MEMORYSTATUSEX {
			public uint dwLength;
			public uint dwMemoryLoad;
			public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
			public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
		}
		[DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
		[StructLayout(LayoutKind.Sequential)] struct LASTINPUTINFO { public uint cbSize, dwTime; }
		[DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO l);
		[DllImport("kernel32.dll")] static extern ulong GetTickCount64();

		long _idle, _total;               // previous GetSystemTimes counters (64-bit,
		                                  // so adding KernelTime+UserTime cannot overflow)
		DateTime _eventsSince = DateTime.Now;

		double Sample() {
			long idle, kernel, user;
			if (!GetSystemTimes(out idle, out kernel, out user)) return 0;
			// GetSystemTimes kernel time includes idle time, so busy = total - idle. Example:
			// dTotal 1000, dIdle 250 gives 75%.
			long total = kernel + user, dIdle = idle - _idle, dTotal = total - _total;
			_idle = idle; _total = total;
			// The result is clamped to 0..100, and zero elapsed time reports 0 rather than
			// dividing by zero.
			return dTotal > 0 ? Math.Max(0, Math.Min(100, 100.0 * (dTotal - dIdle) / dTotal)) : 0;
		}

		Dictionary<string, object> Collect() {
			var d = Json.Obj("cpu", Math.Round(Sample(), 1), "osUser", SystemInfo.LoggedOnUser(),
				"uptimeSeconds", (long)(GetTickCount64() / 1000));
			// GlobalMemoryStatusEx requires dwLength set to the struct size before the call.
			var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
			if (GlobalMemoryStatusEx(ref m)) {
				d["mem"] = (double)m.dwMemoryLoad;
				d["memTotalMb"] = (long)(m.ullTotalPhys / 1048576);
			}
			double worst = 0; var disks = new List<Dictionary<string, object>>();
			foreach (var drv in DriveInfo.GetDrives()) {
				try {
					// Only ready fixed drives with a non-zero size are counted; removable, network
					// and empty drives are skipped, and a drive that throws is skipped too.
					if (drv.DriveType != DriveType.Fixed || !drv.IsReady || drv.TotalSize <= 0) continue;
					double pct = 100.0 * (drv.TotalSize - drv.TotalFreeSpace) / drv.TotalSize;
					worst = Math.Max(worst, pct);
					// The name loses its trailing backslash, so "C:\" is reported as "C:".
					disks.Add(Json.Obj("name", drv.Name.TrimEnd('\\'), "usedPercent", Math.Round(pct, 1),
						"totalGb", Math.Round(drv.TotalSize / 1073741824.0, 1)));
				} catch { }
			}
			d["diskMax"] = Math.Round(worst, 1);
			d["disks"] = disks;
			// Health. A probe that fails leaves its field out of the report.
			// antivirusOff: null = no AV registered / query refused; the product
			// state is a bitmask, bits 12-15 being the real-time engine (01 = on).
			try { var av = Health.AntivirusOff(); if (av != null) d["antivirusOff"] = av.Value; } catch { }
			// firewallOff: off if any active profile has the firewall disabled
			try { var fw = Health.FirewallOff(); if (fw != null) d["firewallOff"] = fw.Value; } catch { }
			// pendingReboot: a stuck update reboot keeps a computer
			// one exploit away no matter how good the AV is.
			try { d["pendingReboot"] = Health.PendingReboot(); } catch { }
			// services: names the dashboard watches; processesMissing: processes
			// that must be up; eventErrors: new Error events from watched sources.
			try {
				var svcs = new Dictionary<string, object>();
				foreach (var name in WatchServices) svcs[name] = Health.ServiceState(name);
				if (svcs.Count > 0) d["services"] = svcs;
				// GetProcessesByName takes names without ".exe", so "app.exe" is looked up as
				// "app".
				var missing = WatchProcesses.Where(n =>
					Process.GetProcessesByName(n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
						? n.Substring(0, n.Length - 4) : n).Length == 0).ToList();
				// An empty list is still sent when processes are watched, so it means all of them
				// are running.
				if (WatchProcesses.Length > 0) d["processesMissing"] = missing;
				if (WatchEventSources.Length > 0) {
					// New Error events since last poll, narrowed to the org's
					// watched sources; never the full stream.
					var errors = Health.NewErrors(WatchEventSources, ref _eventsSince);
					if (errors.Count > 0) d["eventErrors"] = errors;
				}
			} catch { }
			// LASTINPUTINFO counts ticks and wraps at GetTickCount's 49.7 days;
			// the unsigned subtraction gives the right answer across a wrap.
			var li = new LASTINPUTINFO { cbSize = 8 };
			if (GetLastInputInfo(ref li))
				d["idleSeconds"] = (long)unchecked(((uint)Environment.TickCount - li.dwTime) / 1000);
			return d;
		}
	}

	/// Machine-health probes. Monitoring only, same bar as StatusReporter:
	/// read-only CIM queries, SCM open-for-query (what sc.exe does), reading
	/// the event log. Nothing here writes, restarts or changes a setting; a
	/// failure throws and the caller leaves the field out.
	static class Health {
		// true = AV registered but none with the real-time engine on. The
		// productState bitmask's bits 12-15 are the engine: 01 = on.
		public static bool? AntivirusOff() {
			using (var s = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT productState FROM AntiVirusProduct")) {
				int n = 0;
				foreach (ManagementObject av in s.Get()) {
					n++;
					uint st = Convert.ToUInt32(av["productState"]);
					// One product with the engine on is enough to report antivirus as not off.
					if (((st >> 12) & 0xF) == 1) return false;
				}
				return n > 0 ? (bool?)true : null;   // null: no AV registered (no SecurityCenter2 on servers)
			}
		}

		// true = the firewall is disabled on any currently active profile
		// (domain 1, private 2, public 4).
		public static bool? FirewallOff() {
			dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
			// CurrentProfileTypes is a bitmask, so several profiles can be active at once and each
			// is checked.
			int profiles = (int)policy.CurrentProfileTypes;
			foreach (var bit in new[] { 1, 2, 4 })
				if ((profiles & bit) != 0 && !(bool)policy.FirewallEnabled[bit]) return true;
			return false;
		}

		public static bool PendingReboot() {
			// Either key existing is treated as a pending reboot; neither key's values are read.
			using (var a = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
				if (a != null) return true;
			using (var b = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
				if (b != null) return true;
			return false;
		}

		// Error events since `since`, narrowed to the org's watched sources
		// ("*" = everything). Bounded two ways: at most 2000 entries per log so
		// a busy log cannot stall the one-minute status thread, and 200-char
		// messages, 10 per report.
		public static List<object> NewErrors(string[] sources, ref DateTime since) {
			var list = new List<object>();
			// cutoff keeps the old value for the whole scan, while newest collects the latest
			// timestamp seen across both logs.
			DateTime newest = since, cutoff = since;
			bool all = sources.Contains("*");
			foreach (var logName in new[] { "System", "Application" }) {
				try {
					using (var log = new EventLog(logName)) {
						var entries = log.Entries; // oldest..newest
						// Scanning runs from newest backwards and stops at the first entry no
						// newer than cutoff.
						for (int i = entries.Count - 1; i >= 0 && entries.Count - i < 2000; i--) {
							EventLogEntry e;
							// An entry that cannot be read is skipped instead of ending the scan.
							try { e = entries[i]; } catch { continue; }
							if (e.TimeGenerated <= cutoff) break;
							// newest advances for every entry, not only matching errors, so
							// skipped entries are not scanned again next time.
							if (e.TimeGenerated > newest) newest = e.TimeGenerated;
							if (e.EntryType != EventLogEntryType.Error) continue;
							if (!all && !sources.Any(s => string.Equals(s, e.Source, StringComparison.OrdinalIgnoreCase))) continue;
							var msg = e.Message ?? "";
							if (msg.Length > 200) msg = msg.Substring(0, 200) + "...";
							// Past 10 errors the loop keeps going, so newest still moves past the
							// errors that were dropped.
							if (list.Count < 10)
								list.Add(Json.Obj("log", logName, "source", e.Source, "id", e.InstanceId & 0xFFFF, "text", msg));
						}
					}
				} catch { }
			}
			since = newest;
			return list;
		}

		public static string ServiceState(string name) {
			try {
				// ServiceController throws InvalidOperationException when the service does not
				// exist, which is reported as "missing".
				using (var sc = new ServiceController(name)) return sc.Status == ServiceControllerStatus.Running ? "running" : sc.Status.ToString().ToLowerInvariant();
			} catch (InvalidOperationException) { return "missing"; }
		}
	}
}
