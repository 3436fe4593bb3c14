using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace DrataFen {
	// The named pipe to the agent.
	internal static class Port {

		public const string Agent = "\\\\.\\Global\\com.melsavel.dratafen.agent";

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern SafeFileHandle CreateFile(string name, uint access,
			uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

		public static SafeFileHandle Open(string name, out int error, bool overlapped = false) {
			// Read and write access, opened only if it exists, with overlapped I/O on request.
			SafeFileHandle handle = CreateFile(name, 0xC0000000U, 0U, IntPtr.Zero, 3U, overlapped ? 0x40000000U : 0U, IntPtr.Zero);
			error = handle.IsInvalid ? Marshal.GetLastWin32Error() : 0;
			if (!handle.IsInvalid) {
				return handle;
			}
			// A failed handle is disposed and null returned, with the Win32 error kept in error.
			handle.Dispose();
			return null;
		}
	}

	// A Hyper-V socket from the VM to the agent on the host.
	internal static class HyperVSocket {

		// The host as seen from the VM, and the service the agent listens on.
		private static readonly Guid Parent = new Guid("a42e7cda-d03f-480c-9cc2-a4de20abb878");
		private static readonly Guid Agent = new Guid("0000ca45-facb-11e6-bd58-64006a7986d3");

		/// <summary>
		/// 34 is the Hyper-V socket address family, which .NET has no name for.
		/// </summary>
		private const AddressFamily HyperV = (AddressFamily)34;
		private const SocketOptionLevel RawProtocol = (SocketOptionLevel)1;

		// Whether this runs in a Hyper-V VM, read once from the BIOS.
		private static int here = -1;

		public static bool Here {
			get {
				// The registry is read once; later calls use the cached 1 or 0, even if that first
				// read failed.
				if (here < 0) {
					bool vm = false;
					try {
						using (RegistryKey bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS")) {
							vm = bios != null &&
								"Microsoft Corporation".Equals(bios.GetValue("SystemManufacturer")) &&
								"Virtual Machine".Equals(bios.GetValue("SystemProductName"));
						}
					} catch {
					}
					here = vm ? 1 : 0;
				}
				return here == 1;
			}
		}

		// A Hyper-V socket address: the family, then the VM id at 4 and the
		// service id at 20.
		private sealed class Address : EndPoint {
			private readonly Guid vm;
			private readonly Guid service;

			public Address(Guid vm, Guid service) {
				this.vm = vm;
				this.service = service;
			}

			public override AddressFamily AddressFamily => HyperV;

			public override SocketAddress Serialize() {
				// 36 bytes: the family, a 16-byte VM id at offset 4 and a 16-byte service id at
				// offset 20.
				SocketAddress address = new SocketAddress(HyperV, 36);
				byte[] id = vm.ToByteArray();
				for (int x = 0; x < 16; x++) address[4 + x] = id[x];
				id = service.ToByteArray();
				for (int x = 0; x < 16; x++) address[20 + x] = id[x];
				return address;
			}

			public override EndPoint Create(SocketAddress address) {
				byte[] id = new byte[16];
				for (int x = 0; x < 16; x++) {
					id[x] = address[4 + x];
				}
				Guid vm = new Guid(id);
				for (int x = 0; x < 16; x++) {
					id[x] = address[20 + x];
				}
				return new Address(vm, new Guid(id));
			}
		}

		public static Socket Connect(out string failure) {
			Socket socket = null;
			try {
				// The Hyper-V raw protocol is 1, which ProtocolType names Icmp.
				socket = new Socket(HyperV, SocketType.Stream, ProtocolType.Icmp);
				try {
					// A connect timeout of 5 seconds.
					socket.SetSocketOption(RawProtocol, SocketOptionName.Debug, 5000);
				} catch (SocketException) {
					// Without it the connect goes on with the default timeout.
				}
				socket.Connect(new Address(Parent, Agent));
				failure = null;
				return socket;
			} catch (SocketException x) {
				// The socket is closed on failure so that only a connected socket is ever handed
				// back.
				if (socket != null) socket.Close();
				failure = "no Hyper-V socket to DrataFen: " + x.Message + " (" + x.SocketErrorCode + ")";
				return null;
			}
		}
	}
}
