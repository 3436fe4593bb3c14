/*
 * Finds the virtio GPU's displays, or the device described as "DrataFen Display" when there is no
 * virtio GPU, and changes their size, scale, on/off state and position through the Win32 display
 * APIs. Callers pass wanted states to Apply. With one display, Windows is switched to a single
 * display and resized through ChangeDisplaySettingsExW, falling back to editing the source mode
 * with SetDisplayConfig. With several displays, the wanted paths are switched on, placed by
 * editing their source modes, and scaled per target. Every configuration query goes through
 * WithConfiguration, which owns the unmanaged path and mode buffers for the length of a callback.
 * The wanted array and the remembered size are shared state guarded by the sizing lock; Apply with
 * a display list queues the resulting layout in Pending, and so does each display change Windows
 * reports while several displays are wanted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace DrataFen {
	// Sizes, scales and arranges the virtio GPU displays as the
	// client asks.
	static class Displays {
		/// <summary>
		/// Bit tested both in DISPLAY_DEVICE.StateFlags (attached to the desktop) and in the
		/// DISPLAYCONFIG_PATH_INFO flags word at offset 68 (path active).
		/// </summary>
		const int Active = 1;
		/// <summary>
		/// Byte size of one DISPLAYCONFIG_PATH_INFO. Offsets read below: 0 and 4 are the source
		/// adapter LUID, 8 the source id, 12 the source mode index, 28 the target id, 32 the target
		/// mode index, 60 targetAvailable and 68 the flags.
		/// </summary>
		const int PathSize = 72;
		/// <summary>
		/// Byte size of one DISPLAYCONFIG_MODE_INFO. For a source mode, offsets 16 and 20 hold the
		/// width and height, and 28 and 32 the desktop position.
		/// </summary>
		const int ModeSize = 64;

		/// <summary>
		/// Per-target wanted states, indexed by target id; null whenever a single display is
		/// wanted. Like the fields below, it is written only while sizing is held.
		/// </summary>
		static Wanted[] wanted;
		/// <summary>
		/// Sequence of the last multi-display request, repeated in every queued layout message.
		/// </summary>
		static int wantedSequence;
		/// <summary>
		/// Last size and scale asked for the first display. lastWidth stays 0 until a size has been
		/// applied, which is what ApplyLast and UseOneDisplay test.
		/// </summary>
		static int lastWidth;
		static int lastHeight;
		static int lastScale;

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern bool EnumDisplayDevicesW(string device, uint index,
			ref DisplayDevice info, uint flags);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern bool EnumDisplaySettingsW(string device, int index,
			ref DevMode mode);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern int ChangeDisplaySettingsExW(string device,
			ref DevMode mode, IntPtr window, uint flags, IntPtr parameter);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern int ChangeDisplaySettingsExW(string device,
			IntPtr mode, IntPtr window, uint flags, IntPtr parameter);

		/// <summary>
		/// Called with flags 1696 (SDC_APPLY, SDC_USE_SUPPLIED_DISPLAY_CONFIG, SDC_SAVE_TO_DATABASE
		/// and SDC_ALLOW_CHANGES) to apply an edited configuration, or with null arrays and a
		/// topology flag in OneDisplay.
		/// </summary>
		[DllImport("user32.dll")]
		static extern int SetDisplayConfig(uint paths, IntPtr pathArray,
			uint modes, IntPtr modeArray, uint flags);

		[DllImport("user32.dll")]
		static extern int GetDisplayConfigBufferSizes(uint flags,
			out uint paths, out uint modes);

		[DllImport("user32.dll")]
		static extern int QueryDisplayConfig(uint flags, ref uint paths,
			IntPtr pathArray, ref uint modes, IntPtr modeArray, IntPtr topology);

		/// <summary>
		/// Request type 1 reads a source's GDI name; types -3 and -4, used in SetScalePercent, read
		/// and set the scale step.
		/// </summary>
		[DllImport("user32.dll")]
		static extern int DisplayConfigGetDeviceInfo(ref SourceName info);

		[DllImport("user32.dll")]
		static extern int DisplayConfigGetDeviceInfo(ref GetScale info);

		[DllImport("user32.dll")]
		static extern int DisplayConfigSetDeviceInfo(ref SetScale info);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		static extern IntPtr OpenSCManagerW(string machine, string database,
			uint access);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		static extern IntPtr OpenServiceW(IntPtr manager, string name,
			uint access);

		/// <summary>
		/// status receives the seven DWORDs of SERVICE_STATUS; index 1 is the current state.
		/// </summary>
		[DllImport("advapi32.dll")]
		static extern bool QueryServiceStatus(IntPtr service, int[] status);

		[DllImport("advapi32.dll")]
		static extern bool CloseServiceHandle(IntPtr handle);

		/// <summary>
		/// Returns the GDI name of the display to resize, and counts in activeCount every display
		/// device attached to the desktop, whatever its adapter. When no device matches the virtio
		/// GPU PCI id, the DrataFen display is returned if present. Otherwise the first active path
		/// with target id 0 wins, whatever its adapter. Only when there is no such path is the last
		/// matching virtio device returned, or null.
		/// </summary>
		static string GpuDevice(out int activeCount) {
			activeCount = 0;
			string virtioDevice = null;
			for (uint i = 0; i < 32; i++) {
				DisplayDevice display = new DisplayDevice();
				display.Size = Marshal.SizeOf(typeof(DisplayDevice));
				if (!EnumDisplayDevicesW(null, i, ref display, 0)) {
					break;
				}
				if ((display.StateFlags & Active) != 0) {
					activeCount++;
				}
				if (display.DeviceID.StartsWith("PCI\\VEN_1AF4&DEV_1050",
					StringComparison.OrdinalIgnoreCase)) {
					virtioDevice = display.DeviceName;
				}
			}
			if (virtioDevice == null) {
				string device = DrataFenDisplayDevice();
				if (device != null) {
					return device;
				}
			}
			foreach (DisplayPath path in GpuPaths(false)) {
				if (path.Active && path.Target == 0) {
					return path.Device;
				}
			}
			return virtioDevice;
		}

		// Every display path, with whether the virtio GPU driver
		// serves it and the device its source names.
		static List<DisplayPath> GpuPaths(bool all) {
			List<DisplayPath> paths = new List<DisplayPath>();
			HashSet<string> gpuDevices = GpuDevices();
			// A failed query leaves the list empty rather than reporting an error.
			WithConfiguration(all, delegate(IntPtr pathArray, uint pathCount,
				IntPtr modeArray, uint modeCount) {
				for (int i = 0; i < pathCount; i++) {
					IntPtr path = pathArray + i * PathSize;
					string device = SourceDevice(path);
					paths.Add(new DisplayPath {
						Gpu = device != null && gpuDevices.Contains(device),
						Active = (Marshal.ReadInt32(path, 68) & Active) != 0,
						Available = Marshal.ReadInt32(path, 60) != 0,
						Source = Marshal.ReadInt32(path, 8),
						Target = Marshal.ReadInt32(path, 28),
						Device = device,
					});
				}
				return 0;
			});
			return paths;
		}

		// Every display device served by the virtio GPU driver, or,
		// when there is none, the "DrataFen Display" device.
		static HashSet<string> GpuDevices() {
			// Names are compared without regard to case, so lookups by SourceDevice's result match
			// either spelling.
			HashSet<string> devices = new HashSet<string>(
				StringComparer.OrdinalIgnoreCase);
			for (uint i = 0; i < 32; i++) {
				DisplayDevice display = new DisplayDevice();
				display.Size = Marshal.SizeOf(typeof(DisplayDevice));
				if (!EnumDisplayDevicesW(null, i, ref display, 0)) {
					break;
				}
				if (display.DeviceID.StartsWith("PCI\\VEN_1AF4&DEV_1050",
					StringComparison.OrdinalIgnoreCase)) {
					devices.Add(display.DeviceName);
				}
			}
			// This fallback makes the DrataFen display count as a GPU device wherever paths are
			// filtered through this set.
			if (devices.Count == 0) {
				string device = DrataFenDisplayDevice();
				if (device != null) {
					devices.Add(device);
				}
			}
			return devices;
		}

		// The "DrataFen Display" device, when no virtio GPU device is
		// present.
		static string DrataFenDisplayDevice() {
			string first = null;
			for (uint i = 0; i < 32; i++) {
				DisplayDevice display = new DisplayDevice();
				display.Size = Marshal.SizeOf(typeof(DisplayDevice));
				if (!EnumDisplayDevicesW(null, i, ref display, 0)) {
					break;
				}
				if (display.DeviceID.StartsWith("PCI\\VEN_1AF4&DEV_1050",
					StringComparison.OrdinalIgnoreCase)) {
					return null;
				}
				// The first device described as "DrataFen Display" is used. The search stops with
				// null as soon as any virtio GPU device is found.
				if (first == null && display.DeviceString == "DrataFen Display") {
					first = display.DeviceName;
				}
			}
			return first;
		}

		/// <summary>
		/// A path whose source name cannot be read counts as not served by the GPU.
		/// </summary>
		static bool IsGpu(IntPtr path, HashSet<string> gpuDevices) {
			string device = SourceDevice(path);
			return device != null && gpuDevices.Contains(device);
		}

		// Queries the display paths and hands them to use; -1 when the
		// query fails. all also includes paths that are switched off.
		static int WithConfiguration(bool all,
			Func<IntPtr, uint, IntPtr, uint, int> use) {
			// 1 is QDC_ALL_PATHS and 2 is QDC_ONLY_ACTIVE_PATHS.
			uint flags = all ? 1u : 2u;
			uint pathCount, modeCount;
			if (GetDisplayConfigBufferSizes(flags,
				out pathCount, out modeCount) != 0) {
				return -1;
			}
			// At least one entry is allocated, so AllocHGlobal never gets a zero size. The buffers
			// are freed as soon as use returns, so use must not keep the pointers.
			IntPtr paths = Marshal.AllocHGlobal(
				(int)Math.Max(1u, pathCount) * PathSize);
			IntPtr modes = Marshal.AllocHGlobal(
				(int)Math.Max(1u, modeCount) * ModeSize);
			try {
				// QueryDisplayConfig may lower pathCount and modeCount; use sees the counts it
				// filled in.
				if (QueryDisplayConfig(flags, ref pathCount, paths,
					ref modeCount, modes, IntPtr.Zero) != 0) {
					return -1;
				}
				return use(paths, pathCount, modes, modeCount);
			} finally {
				Marshal.FreeHGlobal(paths);
				Marshal.FreeHGlobal(modes);
			}
		}

		/// <summary>
		/// Builds a DISPLAYCONFIG_GET_SOURCE_NAME request from the path's source adapter LUID and
		/// source id at offsets 0, 4 and 8. Returns null when the call fails.
		/// </summary>
		static string SourceDevice(IntPtr path) {
			SourceName source = new SourceName();
			source.Header.Type = 1;
			source.Header.Size = Marshal.SizeOf(typeof(SourceName));
			source.Header.Adapter.Low = (uint)Marshal.ReadInt32(path, 0);
			source.Header.Adapter.High = Marshal.ReadInt32(path, 4);
			source.Header.Id = (uint)Marshal.ReadInt32(path, 8);
			if (DisplayConfigGetDeviceInfo(ref source) != 0) {
				return null;
			}
			return source.GdiDeviceName;
		}

		// Whether the GPU serves a display beyond its first source.
		public static bool ShowsSeveral() {
			// All paths are checked, so a second GPU source counts even while it is switched off.
			foreach (DisplayPath path in GpuPaths(true)) {
				if (path.Gpu && path.Source > 0) {
					return true;
				}
			}
			return false;
		}

		// Whether the tablet service is running.
		public static bool TabletSpansDesktop() {
			// Access 1 is SC_MANAGER_CONNECT and 4 is SERVICE_QUERY_STATUS. Any failure reads as
			// not running; state 4 is SERVICE_RUNNING.
			IntPtr manager = OpenSCManagerW(null, null, 1);
			if (manager == IntPtr.Zero) {
				return false;
			}
			try {
				IntPtr service = OpenServiceW(manager, "vmpaltablet", 4);
				if (service == IntPtr.Zero) {
					return false;
				}
				try {
					int[] status = new int[7];
					return QueryServiceStatus(service, status) &&
						status[1] == 4;
				} finally {
					CloseServiceHandle(service);
				}
			} finally {
				CloseServiceHandle(manager);
			}
		}

		// Leaves a single display showing unless several are wanted;
		// when they are, shows them again as wanted.
		public static void UseOneDisplay() {
			// The lock is released before the enumeration below and taken again to switch. So
			// wanted may change in between, and is looked at again under the second lock.
			lock (sizing) {
				if (wanted != null) {
					// Several displays. Windows may have set their
					// arrangement aside; put them back.
					if (!ShowsWanted()) {
						// ArrangeLocked switches the wanted paths back on, then places and scales
						// them.
						Log.Write("displays: again, " + ArrangeLocked());
					}
					return;
				}
			}
			int activeCount;
			// Nothing is done without a resizable display, or while at most one display device is
			// attached.
			if (GpuDevice(out activeCount) == null || activeCount <= 1) {
				return;
			}
			// With the DrataFen display present, no topology switch is made here.
			if (DrataFenDisplayDevice() != null) {
				return;
			}
			lock (sizing) {
				// The size is applied again only after a successful switch and once a size has
				// been set.
				if (wanted == null && OneDisplay() && lastWidth > 0) {
					Log.Write("display: after one display, " +
						SizeAndScale(lastWidth, lastHeight, lastScale));
				}
			}
		}

		// Switches Windows to a single display: the external topology
		// with the DrataFen display, the internal one otherwise.
		static bool OneDisplay() {
			// Acts only while more than one display device is attached. 128 is SDC_APPLY; with
			// null path and mode arrays, Windows applies the topology named by the added flag.
			int count;
			if (GpuDevice(out count) == null || count <= 1) {
				return false;
			}
			uint flags = 128u |
				(DrataFenDisplayDevice() != null ? 8u : 1u);
			int result = SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero,
				flags);
			Log.Write("one display (" + result + ")");
			return result == 0;
		}

		// Applies the remembered size and scale again.
		public static string ApplyLast() {
			lock (sizing) {
				// Returns "no size yet" until some size has been applied.
				return lastWidth > 0 ?
					Apply(lastWidth, lastHeight, lastScale) : "no size yet";
			}
		}

		// Whether an active virtio GPU display is present, with or
		// without 3D.
		public static bool ShowsGpuDisplay(bool threeD) {
			// Matches virtio GPU devices attached to the desktop whose description contains
			// "VirtIO GPU". threeD decides whether "3D" must appear in the description or must
			// not.
			for (uint i = 0; i < 32; i++) {
				DisplayDevice display = new DisplayDevice();
				display.Size = Marshal.SizeOf(typeof(DisplayDevice));
				if (!EnumDisplayDevicesW(null, i, ref display, 0)) {
					break;
				}
				if (display.DeviceID.StartsWith("PCI\\VEN_1AF4&DEV_1050",
					StringComparison.OrdinalIgnoreCase) &&
					(display.StateFlags & Active) != 0 &&
					display.DeviceString.Contains("VirtIO GPU") &&
					display.DeviceString.Contains("3D") == threeD) {
					return true;
				}
			}
			return false;
		}

		// Sets how each display is to look. More than one display is
		// kept as wanted, and the resulting layout is queued.
		public static string Apply(int sequence, Wanted[] displays) {
			string result;
			lock (sizing) {
				// displays must hold at least one entry, since its first entry becomes the
				// remembered size. With more entries, the array itself is kept, so ApplyLocked
				// later writes into the caller's array.
				wantedSequence = sequence;
				wanted = displays.Length > 1 ? displays : null;
				lastWidth = displays[0].Width;
				lastHeight = displays[0].Height;
				lastScale = displays[0].Scale;
				result = ArrangeLocked();
				// The layout is queued after arranging, so the message reports what the
				// arrangement produced, tagged with sequence.
				QueueLayout();
			}
			return result;
		}

		// Sets the first display's size and scale.
		public static string Apply(int width, int height, int scale) {
			lock (sizing) {
				return ApplyLocked(width, height, scale);
			}
		}

		static string ApplyLocked(int width, int height, int scale) {
			// Must be called with sizing held. With several displays wanted, the first one's entry
			// is overwritten and the whole arrangement is redone.
			lastWidth = width;
			lastHeight = height;
			lastScale = scale;
			if (wanted != null) {
				wanted[0].Width = width;
				wanted[0].Height = height;
				wanted[0].Scale = scale;
			}
			return ArrangeLocked();
		}

		static string ArrangeLocked() {
			if (wanted == null) {
				// With a single display, Windows is switched to one display and that display is
				// resized; whether the switch succeeded is not checked.
				OneDisplay();
				return SizeAndScale(lastWidth, lastHeight, lastScale);
			}
			// Wanted paths are switched on only when ShowsWanted finds a mismatch.
			string shown = ShowsWanted() ? "shown" :
				"shown now: " + ShowWanted();
			string placed = "";
			// Place is tried up to ten times, 200 ms apart, while it reports a failed change. The
			// lock stays held throughout, so this can take two seconds.
			for (int attempt = 0; attempt < 10; attempt++) {
				placed = Place();
				if (!placed.StartsWith("change failed")) {
					break;
				}
				Thread.Sleep(200);
			}
			List<string> scales = new List<string>();
			// Scales go to targets by index i; entries with a scale of 0 or less are skipped.
			for (int i = 0; i < wanted.Length; i++) {
				if (wanted[i].Scale > 0) {
					scales.Add((i + 1) + ": " +
						SetScalePercent(i, wanted[i].Scale));
				}
			}
			return shown + "; " + placed +
				(scales.Count > 0 ? "; " + String.Join(", ", scales.ToArray()) : "");
		}

		// Whether the shown displays are the ones the client asked for:
		// every display it asked to see is on, and no display is on
		// that it did not ask for.
		static bool ShowsWanted() {
			// All paths are taken, so connected but switched-off displays are seen.
			List<DisplayPath> paths = GpuPaths(true);
			for (int i = 0; i < wanted.Length; i++) {
				// A width of 0 or less means the client wants that target off.
				if (wanted[i].Width > 0) {
					bool connected = false, active = false;
					foreach (DisplayPath path in paths) {
						if (path.Gpu && path.Target == i) {
							connected = connected || path.Available;
							active = active || path.Active;
						}
					}
					// A wanted target with no available path is ignored rather than failing the
					// check.
					if (connected && !active) {
						return false;
					}
				}
			}
			// Example: with wanted holding 1920x1080 and 0x0, an active GPU path on target 1 fails
			// here because wanted[1].Width is 0, and so does any active non-GPU path.
			foreach (DisplayPath path in paths) {
				if (path.Active &&
					(!path.Gpu || path.Target >= wanted.Length ||
					wanted[path.Target].Width <= 0)) {
					return false;
				}
			}
			return true;
		}

		// Switches on a path for each wanted display and tells how
		// that went, for the log.
		static string ShowWanted() {
			// Works on all paths, including switched-off ones, and hands -1 from the query or -2
			// from the selection to Describe.
			HashSet<string> gpuDevices = GpuDevices();
			return Describe(WithConfiguration(true, delegate(IntPtr pathArray,
				uint pathCount, IntPtr modeArray, uint modeCount) {
				List<int> entries = new List<int>();
				List<int> chosen = new List<int>();
				HashSet<int> used = new HashSet<int>();
				for (int i = 0; i < pathCount; i++) {
					if (IsGpu(pathArray + i * PathSize, gpuDevices)) {
						entries.Add(i);
					}
				}
				for (int i = 0; i < wanted.Length; i++) {
					if (wanted[i].Width <= 0) {
						continue;
					}
					int best = -1;
					// Three passes pick one path per wanted target i: first an already active one,
					// then one whose source id equals i, then any. Each pass needs the target to
					// be available and a source not yet taken, so no two displays share a source.
					foreach (int pass in new int[] { 0, 1, 2 }) {
						foreach (int entry in entries) {
							IntPtr path = pathArray + entry * PathSize;
							int source = Marshal.ReadInt32(path, 8);
							if (Marshal.ReadInt32(path, 28) != i ||
								Marshal.ReadInt32(path, 60) == 0 ||
								used.Contains(source)) {
								continue;
							}
							bool active =
								(Marshal.ReadInt32(path, 68) & Active) != 0;
							if (pass == 0 && !active) {
								continue;
							}
							if (pass == 1 && source != i) {
								continue;
							}
							best = entry;
							break;
						}
						if (best >= 0) {
							break;
						}
					}
					if (best >= 0) {
						used.Add(Marshal.ReadInt32(
							pathArray + best * PathSize, 8));
						chosen.Add(best);
					}
				}
				// -2 means none of the wanted targets has a usable path.
				if (chosen.Count == 0) {
					return -2;
				}
				IntPtr chosenPaths = Marshal.AllocHGlobal(chosen.Count * PathSize);
				try {
					for (int i = 0; i < chosen.Count; i++) {
						byte[] path = new byte[PathSize];
						Marshal.Copy(pathArray + chosen[i] * PathSize, path, 0, PathSize);
						IntPtr target = chosenPaths + i * PathSize;
						Marshal.Copy(path, 0, target, PathSize);
						// A path that was off is marked active, with both mode indexes set to
						// DISPLAYCONFIG_PATH_MODE_IDX_INVALID (-1) so that Windows chooses its
						// modes.
						if ((Marshal.ReadInt32(target, 68) & Active) == 0) {
							Marshal.WriteInt32(target, 68, Active);
							Marshal.WriteInt32(target, 12, -1);
							Marshal.WriteInt32(target, 32, -1);
						}
					}
					// Only the chosen paths are passed. With SDC_USE_SUPPLIED_DISPLAY_CONFIG the
					// supplied paths form the whole topology, so any path left out ends up
					// inactive.
					return SetDisplayConfig((uint)chosen.Count, chosenPaths,
						modeCount, modeArray, 1696u);
				} finally {
					Marshal.FreeHGlobal(chosenPaths);
				}
			}));
		}

		// Tells a configuration result, for the log.
		static string Describe(int result) {
			// 0 comes from SetDisplayConfig, -1 from WithConfiguration and -2 from ShowWanted; any
			// other value is a Win32 error code.
			switch (result) {
			case 0: return "ok";
			case -1: return "no configuration";
			case -2: return "no display connected";
			default: return "error " + result;
			}
		}

		// Moves and sizes each wanted display as asked.
		static string Place() {
			int count;
			string gpu = GpuDevice(out count);
			if (gpu != null) {
				// Flag 0x40000000 is CDS_RESET with a null mode. It makes the device's stored
				// registry mode apply before the paths are queried and moved.
				ChangeDisplaySettingsExW(gpu, IntPtr.Zero,
					IntPtr.Zero, 0x40000000u, IntPtr.Zero);
			}
			// Only active paths are edited. Each GPU path on a wanted target gets its source
			// mode's size and position rewritten when they differ.
			HashSet<string> gpuDevices = GpuDevices();
			int result = WithConfiguration(false, delegate(IntPtr pathArray,
				uint pathCount, IntPtr modeArray, uint modeCount) {
				bool changed = false;
				for (int i = 0; i < pathCount; i++) {
					IntPtr path = pathArray + i * PathSize;
					int target = Marshal.ReadInt32(path, 28);
					uint mode = (uint)Marshal.ReadInt32(path, 12);
					// Skipped: targets beyond wanted, and paths whose source mode index is invalid
					// (-1 reads as a huge uint and fails the modeCount test).
					if (!IsGpu(path, gpuDevices) || target >= wanted.Length ||
						mode >= modeCount) {
						continue;
					}
					IntPtr modeInfo = modeArray + (int)mode * ModeSize;
					Wanted want = wanted[target];
					if (want.Width <= 0) {
						continue;
					}
					if (Marshal.ReadInt32(modeInfo, 16) != want.Width ||
						Marshal.ReadInt32(modeInfo, 20) != want.Height ||
						Marshal.ReadInt32(modeInfo, 28) != want.X ||
						Marshal.ReadInt32(modeInfo, 32) != want.Y) {
						Marshal.WriteInt32(modeInfo, 16, want.Width);
						Marshal.WriteInt32(modeInfo, 20, want.Height);
						Marshal.WriteInt32(modeInfo, 28, want.X);
						Marshal.WriteInt32(modeInfo, 32, want.Y);
						changed = true;
					}
				}
				// 1 marks that nothing needed changing, so no configuration is applied.
				if (!changed) {
					return 1;
				}
				return SetDisplayConfig(pathCount, pathArray, modeCount, modeArray,
					1696u);
			});
			if (result == 1) {
				return "placed already";
			}
			return result == 0 ? "placed" :
				"change failed: " + Describe(result);
		}

		// Queues the current arrangement of the GPU displays for the
		// client.
		static void QueueLayout() {
			// Each active GPU path adds an entry "target x y width height" taken from its source
			// mode.
			List<string> entries = new List<string>();
			HashSet<string> gpuDevices = GpuDevices();
			WithConfiguration(false, delegate(IntPtr pathArray, uint pathCount,
				IntPtr modeArray, uint modeCount) {
				for (int i = 0; i < pathCount; i++) {
					IntPtr path = pathArray + i * PathSize;
					uint mode = (uint)Marshal.ReadInt32(path, 12);
					if (!IsGpu(path, gpuDevices) || mode >= modeCount) {
						continue;
					}
					IntPtr modeInfo = modeArray + (int)mode * ModeSize;
					entries.Add(
						Marshal.ReadInt32(path, 28) + " " +
						Marshal.ReadInt32(modeInfo, 28) + " " +
						Marshal.ReadInt32(modeInfo, 32) + " " +
						Marshal.ReadInt32(modeInfo, 16) + " " +
						Marshal.ReadInt32(modeInfo, 20));
				}
				return 0;
			});
			// Entries are sorted ordinally as strings, so the message does not depend on the order
			// of the paths.
			entries.Sort(StringComparer.Ordinal);
			// Example: sequence 7 with two displays gives "displays-layout 7 2 0 0 0 1920 1080 1
			// 1920 0 1280 720". Substring(16) drops the leading "displays-layout " for the log.
			string message = "displays-layout " + wantedSequence + " " +
				entries.Count + (entries.Count > 0 ?
				" " + String.Join(" ", entries.ToArray()) : "");
			Log.Write("displays: " + message.Substring(16));
			Pending.Enqueue(message);
		}

		public static readonly ConcurrentQueue<string> Pending =
			new ConcurrentQueue<string>();

		/// <summary>
		/// Guards wanted, wantedSequence and the last size. Arranging, which may sleep between
		/// retries, runs while it is held.
		/// </summary>
		static readonly object sizing = new object();

		public static void WatchLayout() {
			// Each call adds one more handler. The handler takes sizing, so it waits for any
			// arrangement in progress.
			SystemEvents.DisplaySettingsChanged += delegate {
				lock (sizing) {
					if (wanted != null) {
						// Only arrangements made while several displays
						// are wanted are worth keeping.
						QueueLayout();
					}
				}
			};
		}

		static string SizeAndScale(int width, int height, int scale) {
			string size = "";
			// Resize is retried up to ten times, 200 ms apart, while it reports a failed change.
			for (int attempt = 0; attempt < 10; attempt++) {
				size = Resize(width, height);
				if (!size.StartsWith("change failed")) {
					break;
				}
				Thread.Sleep(200);
			}
			// A scale of 0 or less leaves the scale alone; otherwise target 0 gets it.
			if (scale <= 0) {
				return size;
			}
			return size + ", " + SetScalePercent(0, scale);
		}

		// Sets the size of the virtio GPU display; when the driver has
		// no such mode, the source mode is set instead.
		static string Resize(int width, int height) {
			int count;
			string gpu = GpuDevice(out count);
			if (gpu == null) {
				return "no virtio GPU display";
			}
			DevMode mode = new DevMode();
			mode.Size = (short)Marshal.SizeOf(typeof(DevMode));
			// -1 is ENUM_CURRENT_SETTINGS, so the current mode is the base for the change.
			if (!EnumDisplaySettingsW(gpu, -1, ref mode)) {
				return "no current mode";
			}
			if (mode.PelsWidth == width && mode.PelsHeight == height) {
				return "already " + width + "x" + height;
			}
			mode.PelsWidth = width;
			mode.PelsHeight = height;
			// Width and height only.
			mode.Fields = 0x80000 | 0x100000;
			// Flag 1 is CDS_UPDATEREGISTRY, so the size is stored as well as applied.
			int result = ChangeDisplaySettingsExW(gpu, ref mode,
				IntPtr.Zero, 1, IntPtr.Zero);
			// -2 is DISP_CHANGE_BADMODE: the driver lists no such mode. The stored mode is applied
			// again with CDS_RESET before the source mode is set directly.
			if (result == -2) {
				ChangeDisplaySettingsExW(gpu, IntPtr.Zero,
					IntPtr.Zero, 0x40000000u, IntPtr.Zero);
				return SetSourceSize(gpu, width, height);
			}
			if (result != 0) {
				return "change failed: " + result;
			}
			return "now " + width + "x" + height;
		}

		// Sets the size of the source mode of the active path that
		// shows gpu.
		static string SetSourceSize(string gpu, int width, int height) {
			uint pathCount, modeCount;
			// Only active paths are queried. The first path whose source GDI name equals gpu
			// exactly, with case counted, gets its source mode's width and height rewritten, and
			// the configuration is applied with the same flags as Place.
			if (GetDisplayConfigBufferSizes(2, out pathCount,
				out modeCount) != 0) {
				return "change failed: no configuration";
			}
			IntPtr paths = Marshal.AllocHGlobal((int)pathCount * PathSize);
			IntPtr modes = Marshal.AllocHGlobal((int)modeCount * ModeSize);
			try {
				if (QueryDisplayConfig(2, ref pathCount, paths,
					ref modeCount, modes, IntPtr.Zero) != 0) {
					return "change failed: no paths";
				}
				for (int i = 0; i < pathCount; i++) {
					IntPtr path = paths + i * PathSize;
					SourceName source = new SourceName();
					source.Header.Type = 1;
					source.Header.Size = Marshal.SizeOf(typeof(SourceName));
					source.Header.Adapter.Low = (uint)Marshal.ReadInt32(path, 0);
					source.Header.Adapter.High = Marshal.ReadInt32(path, 4);
					source.Header.Id = (uint)Marshal.ReadInt32(path, 8);
					if (DisplayConfigGetDeviceInfo(ref source) != 0 ||
						source.GdiDeviceName != gpu) {
						continue;
					}
					uint mode = (uint)Marshal.ReadInt32(path, 12);
					// An invalid index (-1 read as a huge uint) means the path has no source mode
					// to edit.
					if (mode >= modeCount) {
						return "change failed: no source mode";
					}
					IntPtr modeInfo = modes + (int)mode * ModeSize;
					Marshal.WriteInt32(modeInfo, 16, width);
					Marshal.WriteInt32(modeInfo, 20, height);
					int result = SetDisplayConfig(pathCount, paths,
						modeCount, modes, 1696u);
					return result == 0 ?
						"now " + width + "x" + height :
						"change failed: configuration " + result;
				}
				return "change failed: GPU display not active";
			} finally {
				Marshal.FreeHGlobal(paths);
				Marshal.FreeHGlobal(modes);
			}
		}

		// The percentages Windows offers, one for each scale step.
		static readonly int[] Scales = {
			100, 125, 150, 175, 200, 225, 250, 300, 350, 400, 450, 500
		};

		// Sets the scale of the GPU display on the given target - or of
		// the first GPU display, when the DrataFen display is in use.
		static string SetScalePercent(int target, int percent) {
			HashSet<string> gpuDevices = GpuDevices();
			bool all = DrataFenDisplayDevice() != null;
			// With no GPU device there is nothing to scale.
			if (gpuDevices.Count == 0 || GetDisplayConfigBufferSizes(
				2, out uint pathCount, out uint modeCount) != 0) {
				return "no scale";
			}
			IntPtr paths = Marshal.AllocHGlobal((int)pathCount * PathSize);
			IntPtr modes = Marshal.AllocHGlobal((int)modeCount * ModeSize);
			try {
				if (QueryDisplayConfig(2,
					ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0) {
					return "no display paths";
				}
				for (int i = 0; i < pathCount; i++) {
					IntPtr path = paths + i * PathSize;
					Luid adapter = new Luid {
						Low = (uint)Marshal.ReadInt32(path, 0),
						High = Marshal.ReadInt32(path, 4),
					};
					uint source = (uint)Marshal.ReadInt32(path, 8);
					// With the DrataFen display every GPU path qualifies, so the first GPU path found
					// gets the scale, whatever the target.
					if (Marshal.ReadInt32(path, 28) == target || all) {
						if (IsGpu(path, gpuDevices)) {
							GetScale info = new GetScale();
							// The request type and header size must match the struct passed; the
							// source is named by its adapter LUID and source id.
							info.Header.Type = -3;
							info.Header.Size = Marshal.SizeOf(typeof(GetScale));
							info.Header.Adapter = adapter;
							info.Header.Id = source;
							if (DisplayConfigGetDeviceInfo(ref info) != 0) {
								return "no scale info";
							}
							// Steps are relative: Scales[offset + step] is the percent a step
							// stands for. Example: Minimum -2 and Maximum 3 give offset 2; 150% is
							// index 2, so step 0; 250% is index 6, so step 4, clamped to 3, which
							// the result reports as Scales[5], 225%.
							int offset = -info.Minimum;
							int index = Array.IndexOf(Scales, percent);
							if (index < 0) {
								return "no scale " + percent + "%";
							}
							int step = Math.Max(info.Minimum,
								Math.Min(info.Maximum, index - offset));
							// When the step equals Current, nothing is set.
							if (step == info.Current) {
								return "scale " + percent + "% already";
							}
							SetScale set = new SetScale();
							set.Header.Type = -4;
							set.Header.Size = Marshal.SizeOf(typeof(SetScale));
							set.Header.Adapter = adapter;
							set.Header.Id = source;
							set.Scale = step;
							int result = DisplayConfigSetDeviceInfo(ref set);
							return result == 0 ?
								"scale " + Scales[Math.Min(Scales.Length - 1,
								offset + step)] + "%" :
								"scale failed: " + result;
						}
					}
				}
				return "GPU display not active";
			} finally {
				Marshal.FreeHGlobal(paths);
				Marshal.FreeHGlobal(modes);
			}
		}

		// How a display is to look: its size, scale and position.
		public struct Wanted {
			/// <summary>
			/// A width of 0 or less means the display is wanted off, and a scale of 0 or less
			/// leaves the scale alone; X and Y are the desktop position of its source mode.
			/// </summary>
			public int Width;
			public int Height;
			public int Scale;
			public int X;
			public int Y;
		}

		// One display path, as the display configuration lists it.
		struct DisplayPath {
			/// <summary>
			/// Gpu is true when the source resolves to a GPU device; Available mirrors
			/// targetAvailable and Active the path's active flag.
			/// </summary>
			public bool Gpu;
			public bool Active;
			public bool Available;
			public int Source;
			public int Target;
			public string Device;
		}

		/// <summary>
		/// Mirrors DEVMODEW with the display fields in place of the printer union; Size must be set
		/// before EnumDisplaySettingsW is called.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct DevMode {
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string DeviceName;
			public short SpecVersion;
			public short DriverVersion;
			public short Size;
			public short DriverExtra;
			public int Fields;
			public int PositionX;
			public int PositionY;
			public int DisplayOrientation;
			public int DisplayFixedOutput;
			public short Color;
			public short Duplex;
			public short YResolution;
			public short TTOption;
			public short Collate;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string FormName;
			public short LogPixels;
			public int BitsPerPel;
			public int PelsWidth;
			public int PelsHeight;
			public int DisplayFlags;
			public int DisplayFrequency;
			public int ICMMethod;
			public int ICMIntent;
			public int MediaType;
			public int DitherType;
			public int Reserved1;
			public int Reserved2;
			public int PanningWidth;
			public int PanningHeight;
		}

		/// <summary>
		/// Mirrors DISPLAY_DEVICEW; Size must be set before each EnumDisplayDevicesW call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct DisplayDevice {
			public int Size;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string DeviceName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string DeviceString;
			public int StateFlags;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string DeviceID;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string DeviceKey;
		}

		// How a display's text is to be sized; the driver reports the
		// minimum and maximum it allows.
		struct GetScale {
			public InfoHeader Header;
			public int Minimum;
			public int Current;
			public int Maximum;
		}

		/// <summary>
		/// Mirrors DISPLAYCONFIG_DEVICE_INFO_HEADER: the request type, the total size of the
		/// request struct, the adapter LUID and the source or target id.
		/// </summary>
		struct InfoHeader {
			public int Type;
			public int Size;
			public Luid Adapter;
			public uint Id;
		}

		struct Luid {
			public uint Low;
			public int High;
		}

		struct SetScale {
			/// <summary>
			/// Scale is a step in the same units as GetScale's Current.
			/// </summary>
			public InfoHeader Header;
			public int Scale;
		}

		// The GDI device name of a display source.
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct SourceName {
			/// <summary>
			/// Holds names of the same kind as EnumDisplayDevicesW's DeviceName, which is what
			/// GpuDevices collects for comparison.
			/// </summary>
			public InfoHeader Header;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string GdiDeviceName;
		}
	}
}
