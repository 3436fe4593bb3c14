/*
 * Receives files into a new folder under the temp folder and sends offered files out as text
 * lines. BeginPut checks space and opens the folder, PutFolder, PutFile and PutData write into it
 * under Windows-safe names, and EndPut closes the last file and returns the top-level items,
 * deleting them all when cancelled. On the outgoing side, Offer remembers a clipboard or drag file
 * list and its size, and each Get call answers with the next line from a lazy enumerator over
 * those files. Put and get state live in fields, so only one put and one get run at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DrataFen {

	// Files that the Mac and Windows hand each other for the clipboard and
	// for drag and drop. Incoming files land in a dated folder under the
	// temp folder. Outgoing ones go out as lines of text.
	internal sealed class Transfers {

		/// <summary>
		/// IsFromMac treats any path under this folder as something received from the Mac.
		/// </summary>
		private static readonly string Root = Path.Combine(Path.GetTempPath(), "DrataFen Transfers");
		private readonly UTF8Encoding utf8 = new UTF8Encoding(false);

		private string putFolder;
		private string putPurpose;
		/// <summary>
		/// Holds only top-level places, each at most once, for EndPut to return.
		/// </summary>
		private List<string> putItems;
		private FileStream putFile;
		private string putFilePath;
		/// <summary>
		/// Seconds since the Unix epoch; zero or less leaves the write time as Windows set it.
		/// </summary>
		private long putModified;

		/// <summary>
		/// Clipboard and drag offers have separate slots, so a drag does not replace the clipboard
		/// offer.
		/// </summary>
		private string clipboardID;
		private string dragID;
		private string[] clipboardFiles;
		private string[] dragFiles;
		private IEnumerator<string> outgoing;

		// Incoming files.

		public string BeginPut(string id, string purpose, long bytes) {
			// An unfinished put is cancelled and its folder deleted before a new one starts.
			EndPut(true);
			Directory.CreateDirectory(Root);
			long free = new DriveInfo(Path.GetPathRoot(Root)).AvailableFreeSpace;
			// For example, a 1 GB transfer needs about 1.25 GB free.
			if (bytes + 268435456L > free) { // keep 256 MB to spare
				return "no there isn't enough space on Windows' disk";
			}
			CleanUp();
			// Two begins with the same id in the same second share one folder.
			putFolder = Path.Combine(Root, DateTime.Now.ToString("yyyyMMdd-HHmmss") + " " + id);
			Directory.CreateDirectory(putFolder);
			putPurpose = purpose;
			putItems = new List<string>();
			return "ok";
		}

		public void PutFolder(string encoded) {
			Directory.CreateDirectory(Place(encoded));
		}

		public void PutFile(string encoded, long modified) {
			CloseFile();
			string place = Place(encoded);
			Directory.CreateDirectory(Path.GetDirectoryName(place));
			// FileMode.Create truncates a file already at that place.
			putFile = new FileStream(place, FileMode.Create, FileAccess.Write);
			putFilePath = place;
			putModified = modified;
		}

		public void PutData(byte[] bytes) {
			if (putFile == null) {
				throw new IOException("data before a file");
			}
			putFile.Write(bytes, 0, bytes.Length);
		}

		public void EndPut(bool cancel) {
			string purpose;
			EndPut(cancel, out purpose);
		}

		// The top-level items received, none when cancelled.
		public string[] EndPut(bool cancel, out string purpose) {
			purpose = putPurpose;
			CloseFile();
			// A put that never began yields an empty array.
			string[] items = putItems != null ? putItems.ToArray() : new string[0];
			if (cancel && putFolder != null) {
				try {
					Directory.Delete(putFolder, true);
				} catch {
				}
				items = new string[0];
			}
			putFolder = null;
			putItems = null;
			putPurpose = null;
			return items;
		}

		public bool IsFromMac(string[] files) {
			foreach (string file in files) {
				if (!file.StartsWith(Root, StringComparison.OrdinalIgnoreCase)) {
					return false;
				}
			}
			return true;
		}

		// Where a slash-separated path, in base64, goes in the put folder.
		private string Place(string encoded) {
			if (putFolder == null) {
				throw new IOException("files without put-begin");
			}
			// A path such as a/b.txt becomes putFolder\a\b.txt; empty, "." and ".." parts are
			// refused so a path can't leave the put folder.
			string[] parts = utf8.GetString(Convert.FromBase64String(encoded)).Split('/');
			List<string> names = new List<string>();
			foreach (string part in parts) {
				if (part.Length == 0 || part == "." || part == "..") {
					throw new IOException("a bad path");
				}
				names.Add(WindowsName(part));
			}
			string place = Path.Combine(putFolder, string.Join("\\", names.ToArray()));
			// Only a single-part path is a top-level item.
			if (names.Count == 1 && !putItems.Contains(place)) {
				putItems.Add(place);
			}
			return place;
		}

		private void CloseFile() {
			if (putFile == null) {
				return;
			}
			putFile.Dispose();
			putFile = null;
			if (putModified > 0L) {
				try {
					// Turns the epoch seconds back into a UTC time; a failure keeps the file's
					// current time.
					File.SetLastWriteTimeUtc(putFilePath, new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(putModified));
				} catch {
				}
			}
		}

		// A name that Windows accepts for a file or a folder.
		private static string WindowsName(string name) {
			StringBuilder builder = new StringBuilder();
			foreach (char c in name) {
				// Control characters and characters Windows forbids become underscores, so a:b?
				// becomes a_b_.
				builder.Append(c < ' ' || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c);
			}
			// Windows drops trailing dots and spaces, so they are trimmed; a name left empty
			// becomes an underscore.
			string result = builder.ToString().TrimEnd('.', ' ');
			if (result.Length == 0) {
				result = "_";
			}
			// Device names are checked on the part before the first dot, so con.txt becomes
			// _con.txt and COM1 becomes _COM1.
			string stem = result.Split('.')[0].ToUpperInvariant();
			if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL"
				|| stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3])) {
				result = "_" + result;
			}
			return result;
		}

		// Folders older than a day are removed.
		private static void CleanUp() {
			try {
				foreach (string folder in Directory.GetDirectories(Root)) {
					if (Directory.GetCreationTimeUtc(folder) < DateTime.UtcNow.AddDays(-1d)) {
						try {
							Directory.Delete(folder, true);
						} catch {
						}
					}
				}
			} catch {
			}
		}

		// Outgoing files.

		public int Offer(string id, string[] files, out long bytes) {
			// Ids starting with "drag" go to the drag slot, all others to the clipboard slot.
			if (id.StartsWith("drag")) {
				dragID = id;
				dragFiles = files;
			} else {
				clipboardID = id;
				clipboardFiles = files;
			}
			bytes = 0L;
			foreach (string file in files) {
				// Folders are sized recursively, with links left out and unreadable entries
				// counted as zero.
				bytes += Size(file);
			}
			return files.Length;
		}

		public void EndGet() {
			if (outgoing != null) {
				outgoing.Dispose();
			}
			outgoing = null;
		}

		// The next line of an offer being fetched.
		public string Get(string line) {
			string[] words = line.Split(' ');
			if (words[0] == "get-begin") {
				EndGet();
				string id = words.Length > 1 ? words[1] : "";
				// An id matching neither offer gets get-none.
				string[] files = id == clipboardID ? clipboardFiles : id == dragID ? dragFiles : null;
				if (files == null) {
					return "get-none " + id;
				}
				outgoing = Lines(files, id).GetEnumerator();
			} else if (words[0] == "get-cancel") {
				EndGet();
				return "get-end";
			}
			// A get-begin returns its first line in the same call; any other line fetches the next
			// one.
			if (outgoing != null && outgoing.MoveNext()) {
				return outgoing.Current;
			}
			// Once the lines are used up, or no get is running, the answer is get-fail.
			EndGet();
			return "get-fail the copy was interrupted";
		}

		private IEnumerable<string> Lines(string[] roots, string id) {
			foreach (string root in roots) {
				// Trimming the backslash makes C:\dir\ give dir instead of an empty name.
				string name = Path.GetFileName(root.TrimEnd('\\'));
				if (Directory.Exists(root)) {
					foreach (string line in FolderLines(root, name)) {
						yield return line;
					}
				} else if (File.Exists(root)) {
					foreach (string line in FileLines(root, name)) {
						yield return line;
					}
				}
			}
			yield return "get-end " + id;
		}

		private IEnumerable<string> FolderLines(string folder, string path) {
			yield return "get-dir " + Encode(path);
			string[] files, folders;
			List(folder, out files, out folders);
			// Files are sent before subfolders, each under a slash-separated path from the root's
			// name.
			foreach (string file in files) {
				foreach (string line in FileLines(file, path + "/" + Path.GetFileName(file))) {
					yield return line;
				}
			}
			foreach (string subfolder in folders) {
				foreach (string line in FolderLines(subfolder, path + "/" + Path.GetFileName(subfolder))) {
					yield return line;
				}
			}
		}

		private IEnumerable<string> FileLines(string file, string path) {
			FileStream stream;
			try {
				// The sharing flags let other programs keep writing or deleting the file while it
				// is read.
				stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
			} catch (Exception x) {
				Log.Write("can't read " + file + ": " + x.Message);
				// An unreadable file is logged and skipped, and the rest of the offer goes on.
				yield break;
			}
			using (stream) {
				// Same epoch-seconds form that CloseFile reads on the receiving side.
				long modified = (long)(File.GetLastWriteTimeUtc(file) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
				yield return "get-file " + Encode(path) + " " + stream.Length + " " + modified;
				// Each 1 MB chunk becomes one base64 get-data line of about 1.4 MB.
				byte[] buffer = new byte[1048576];
				int count;
				while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) {
					yield return "get-data " + Convert.ToBase64String(buffer, 0, count);
				}
			}
		}

		// A folder's files and subfolders, leaving out links.
		private static void List(string folder, out string[] files, out string[] folders) {
			List<string> fileList = new List<string>();
			List<string> folderList = new List<string>();
			try {
				foreach (string file in Directory.GetFiles(folder)) {
					// Reparse points such as links are left out so a link cannot lead into a loop
					// or outside the folder.
					if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) {
						fileList.Add(file);
					}
				}
				foreach (string subfolder in Directory.GetDirectories(folder)) {
					if ((File.GetAttributes(subfolder) & FileAttributes.ReparsePoint) == 0) {
						folderList.Add(subfolder);
					}
				}
			} catch (Exception x) {
				// A listing failure keeps whatever entries were gathered before it.
				Log.Write("can't list " + folder + ": " + x.Message);
			}
			files = fileList.ToArray();
			folders = folderList.ToArray();
		}

		private static long Size(string path) {
			try {
				if (File.Exists(path)) {
					return new FileInfo(path).Length;
				}
				if (!Directory.Exists(path)) {
					return 0L;
				}
				string[] files, folders;
				List(path, out files, out folders);
				long total = 0L;
				foreach (string file in files) {
					total += Size(file);
				}
				foreach (string folder in folders) {
					total += Size(folder);
				}
				return total;
			} catch {
				return 0L;
			}
		}

		private string Encode(string path) {
			return Convert.ToBase64String(utf8.GetBytes(path));
		}
	}
}
