/*
 * Installs a desktop application's runtime into a local folder and reports whether that install is
 * usable. The constructor fixes every folder path from the chosen location and reads a JSON lock
 * of pinned assets (name, URL, SHA-256, size) from an embedded resource. Prepare verifies a
 * bundled archive and unpacks it into a temporary work folder. It then fetches FFmpeg, wheels and
 * model files through a Python helper script, test-imports the runtime and moves the staged
 * folders into place. Ready checks the expected files on disk, and Check and Open launch the
 * installed executable.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Melretro.Release {
	/// <summary>
	/// One pinned download from the lock, which Fetch serializes back to JSON for the helper
	/// script. Matches skips the length check when size is zero or less, but Ready compares model
	/// lengths against size directly.
	/// </summary>
	public sealed class Asset {
		public string name { get; set; }
		public string url { get; set; }
		public string sha256 { get; set; }
		public long size { get; set; }
	}

	/// <summary>
	/// Root of the embedded lock JSON. Ready and Prepare use models and wheels without null checks,
	/// and Prepare takes the repository URL from the first model, so the lock must supply both
	/// arrays.
	/// </summary>
	public sealed class AssetLock {
		public Asset python { get; set; }
		public Asset ffmpeg { get; set; }
		public Asset[] wheels { get; set; }
		public Asset[] models { get; set; }
	}

	internal sealed class Install {
		/// <summary>
		/// The app and runtime folder names include this string. The download cache uses a fixed
		/// name, so changing it does not move the cache.
		/// </summary>
		internal const string Version = "1.1.0-preview.2";

		private readonly AssetLock pins;
		private readonly string root;
		private readonly string cache;
		private readonly string runtime;
		private readonly string package;
		private readonly string model;
		internal readonly string Payload;
		internal readonly string Python;
		internal readonly string FFmpeg;
		internal readonly string FFprobe;
		private static readonly Encoding Utf8 = new UTF8Encoding(false);
		/// <summary>
		/// Rejects empty, relative and UNC locations and whole drives before any path is derived.
		/// For example, "D:\" trims to "D:" on both sides and throws, while "D:\Apps" passes.
		/// </summary>
		internal Install(string location) {
			if (string.IsNullOrWhiteSpace(location) || !Path.IsPathRooted(location) || location.StartsWith(@"\\", StringComparison.Ordinal))
				throw new IOException("اختار مجلد على قرص محلي.");
			root = Path.GetFullPath(location);
			if (root.TrimEnd('\\') == Path.GetPathRoot(root).TrimEnd('\\'))
				throw new IOException("اختار مجلد فرعي بدل القرص كله.");
			Payload = Path.Combine(root, "app-" + Version);
			runtime = Path.Combine(root, "runtime-" + Version);
			cache = Path.Combine(root, "downloads-1.0.0-beta.1");
			model = Path.Combine(root, "models", "turbo");
			Python = Path.Combine(runtime, "python", "python.exe");
			FFmpeg = Path.Combine(runtime, "ffmpeg", "ffmpeg.exe");
			FFprobe = Path.Combine(runtime, "ffmpeg", "ffprobe.exe");
			package = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources.zip");
			using (StreamReader r = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("melretro.assets"), Utf8)) {
				// Deserialization is capped at 1,000,000 characters of lock JSON.
				pins = new JavaScriptSerializer { MaxJsonLength = 1000000 }.Deserialize<AssetLock>(r.ReadToEnd());
			}
		}

		/// <summary>
		/// Checks only that files exist and, for models, that their lengths match. No hashes are
		/// computed, so the check is cheap enough that Prepare calls it before taking the lock,
		/// inside it, and at the end.
		/// </summary>
		internal bool Ready() {
			return File.Exists(Path.Combine(runtime, "ready")) && File.Exists(Python) && File.Exists(FFmpeg) && File.Exists(FFprobe) && File.Exists(Path.Combine(Payload, "engine", "desktop_engine.py")) && File.Exists(ApplicationPath) && File.Exists(Path.Combine(runtime, "python", "msvcp140.dll")) && File.Exists(Path.Combine(runtime, "python", "msvcp140_1.dll")) && File.Exists(Path.Combine(root, "data", "arabic.json")) && File.Exists(Path.Combine(root, "data", "Hafs_20.ttf")) && File.Exists(Path.Combine(model, "model-source.json")) && pins.models.All(a => File.Exists(Path.Combine(model, a.name)) && new FileInfo(Path.Combine(model, a.name)).Length == a.size);
		}

		internal string ApplicationPath { get { return Path.Combine(Payload, "Melretro.exe"); } }
		internal string RootPath { get { return root; } }

		internal void Open() {
			using (Process.Start(ApplicationPath)) {
			}
		}
		/// <summary>
		/// Returns 2 when the install is not ready and 3 when the --check run exceeds 120 seconds
		/// and is killed. Otherwise it returns the application's own exit code.
		/// </summary>
		internal int Check() {
			if (!Ready()) return 2;
			ProcessStartInfo psi = new ProcessStartInfo(ApplicationPath, "--check") { UseShellExecute = false, CreateNoWindow = true };
			using (Process p = Process.Start(psi)) {
				if (!p.WaitForExit(120000)) {
					p.Kill(); return 3;
				}
				return p.ExitCode;
			}
		}

		/// <summary>
		/// The embedded resource wins over resources.zip beside the executable, and null means
		/// neither exists. The caller owns and disposes the returned stream.
		/// </summary>
		private Stream PackageStream() {
			Stream embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("melretro.bundle");
			if (embedded != null)
				return embedded;
			return File.Exists(package) ? File.OpenRead(package) : null;
		}

		/// <summary>
		/// Hashes from the stream's current position to its end and returns lowercase hex without
		/// dashes. For example, bytes AB 01 give "AB-01" and then "ab01".
		/// </summary>
		private static string Digest(Stream input) { using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant(); } }
		private static string Digest(string path) { using (FileStream s = File.OpenRead(path)) return Digest(s); }
		private static bool Matches(string path, Asset a) { return File.Exists(path) && (a.size <= 0 || new FileInfo(path).Length == a.size) && Digest(path) == a.sha256; }
		/// <summary>
		/// Values under 1 GiB are shown in MB with one decimal and larger ones in GB with two. For
		/// example, 5,242,880 gives "5.0 MB" and 1,610,612,736 gives "1.50 GB".
		/// </summary>
		private static string DisplaySize(long value) {
			return value < 1024*1024*1024 ? (value / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB" : (value / 1073741824.0).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
		}
		/// <summary>
		/// Walks from the path up to its drive root and throws if any existing ancestor is a
		/// reparse point, such as a junction or symlink. Only then does it create the directory.
		/// </summary>
		private static void DirectoryAt(string path) {
			for (DirectoryInfo d = new DirectoryInfo(path); d != null; d = d.Parent) {
				if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0)
					throw new IOException("مجلد التثبيت لا يمكن يكون اختصار أو رابط: " + d.FullName);
			}
			Directory.CreateDirectory(path);
		}

		/// <summary>
		/// Accepts only a bare file name, so the asset cannot point outside the target folder. An
		/// already matching file returns at once, which lets reruns skip finished downloads.
		/// Otherwise the helper runs isolated (-I) without writing bytecode (-B) and receives the
		/// asset as JSON on standard input.
		/// </summary>
		private static string Fetch(Asset a, string folder, string title, Action<string,int> report, CancellationToken token, string python, string downloader) {
			if (string.IsNullOrEmpty(a.name) || Path.GetFileName(a.name) != a.name || a.name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
				throw new InvalidDataException("اسم غير صالح في ملف الإعداد.");
			string path = Path.Combine(folder, a.name);
			token.ThrowIfCancellationRequested();
			if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
				throw new IOException("ملف التنزيل لازم يكون ملف عادي.");
			report("جاري التحقق: " + title, -1);
			if (Matches(path, a)) return path;
			report("جاري تنزيل: " + title, -1);
			ProcessStartInfo psi = new ProcessStartInfo(python, "-I -B \"" + downloader + "\" \"" + folder + "\" --one") { UseShellExecute=false, CreateNoWindow=true, RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true };
			using (Process worker = Process.Start(psi))
			using (token.Register(() => { try { if (!worker.HasExited) worker.Kill(); } catch (InvalidOperationException) { } })) {
				// Standard error is drained in the background so a full error pipe cannot stall
				// the worker while standard output is read line by line.
				Task<string> log = worker.StandardError.ReadToEndAsync();
				byte[] request = Utf8.GetBytes(new JavaScriptSerializer().Serialize(a));
				worker.StandardInput.BaseStream.Write(request, 0, request.Length);
				// Closing the input tells the helper that the request is complete.
				worker.StandardInput.Close();
				string line;
				while ((line = worker.StandardOutput.ReadLine()) != null) {
					string[] part = line.Split(' ');
					long done, total;
					// Only "done total" lines count as progress. For example, "50 200" reports 25
					// percent, while a total of 0 reports -1, shown without a bar.
					if (part.Length == 2 && long.TryParse(part[0], out done) && long.TryParse(part[1], out total))
						report(title + " — " + DisplaySize(done) + (total > 0 ? " / " + DisplaySize(total) : ""), total > 0 ? (int)(Math.Min(done, total) * 100 / total) : -1);
				}
				worker.WaitForExit();
				// A killed worker exits non-zero, so cancellation is checked first and surfaces as
				// a cancellation rather than as a download failure.
				token.ThrowIfCancellationRequested();
				if (worker.ExitCode != 0 || !Matches(path, a)) {
					string last = log.Result.Trim().Split('\n').LastOrDefault();
					throw new IOException("تعذّر تنزيل " + title + ". المحاولة الجاية هتكمل اللي اتنزّل لو أمكن.\n" + last);
				}
			}
			return path;
		}

		private static void Unpack(string zip, string destination, Func<string,string> map, CancellationToken token) { using (FileStream s = File.OpenRead(zip)) Unpack(s, destination, map, token); }
		/// <summary>
		/// The caller's stream stays open because leaveOpen is true. Entries with an empty Name are
		/// directories and are skipped. The map may rename an entry or return null to drop it.
		/// </summary>
		private static void Unpack(Stream zip, string destination, Func<string,string> map, CancellationToken token) {
			DirectoryAt(destination);
			string fullDestination = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Read, true)) {
				foreach (ZipArchiveEntry entry in archive.Entries) {
					token.ThrowIfCancellationRequested();
					if (string.IsNullOrEmpty(entry.Name)) continue;
					string relative = map(entry.FullName.Replace('\\','/'));
					if (relative == null) continue;
					string[] bits = relative.Split('/');
					// Every segment must be a real file name, with no empty, "." or ".." parts,
					// before the path is combined.
					if (bits.Any(part => string.IsNullOrEmpty(part) || part == "." || part == ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
						throw new InvalidDataException("مسار غير متوقع داخل حزمة التنزيل.");
					// The destination prefix ends with a separator, so "C:\a\" cannot match
					// "C:\ab\x".
					string full = Path.GetFullPath(Path.Combine(destination, relative));
					if (!full.StartsWith(fullDestination, StringComparison.OrdinalIgnoreCase))
						throw new InvalidDataException("مسار غير صالح داخل الحزمة.");
					DirectoryAt(Path.GetDirectoryName(full));
					// An existing file is accepted only if its length and hash equal the entry's.
					// Identical files from reruns or overlapping archives pass, and any differing
					// file throws.
					if (File.Exists(full)) {
						if (entry.Length == new FileInfo(full).Length) {
							using (SHA256 sha = SHA256.Create())
							using (Stream s = entry.Open()) {
								string wanted = BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();
								if (wanted == Digest(full)) continue;
							}
						}
						throw new InvalidDataException("Duplicate asset: " + relative);
					}
					entry.ExtractToFile(full, false);
				}
			}
		}
		/// <summary>
		/// Files under a ".data" folder are kept only from purelib or platlib, with those two
		/// segments removed. For example, "pkg.data/purelib/x.py" becomes "x.py",
		/// "pkg.data/scripts/x" becomes null, and "pkg/__init__.py" is unchanged.
		/// </summary>
		private static string WheelPath(string name) {
			string[] bits = name.Split('/');
			if (!bits[0].EndsWith(".data", StringComparison.Ordinal)) return name;
			if (bits.Length <= 2 || (bits[1] != "purelib" && bits[1] != "platlib")) return null;
			return string.Join("/", bits.Skip(2));
		}
		/// <summary>
		/// An existing destination is renamed aside with a unique suffix instead of deleted.
		/// Staging lives under root, so both moves stay on one volume, as Directory.Move requires.
		/// </summary>
		private static void PublishFolder(string readyFolder, string dest) {
			if (Directory.Exists(dest)) Directory.Move(dest, dest + ".retained-" + Guid.NewGuid().ToString("N"));
			Directory.Move(readyFolder, dest);
		}

		internal void Prepare(Action<string,int> report, CancellationToken token) {
			if (Ready()) return;
			DirectoryAt(root);
			string work = null;
			// FileShare.None makes a second Prepare fail to open the lock while one is running.
			// Ready is checked again because the other run may have finished the install
			// meanwhile.
			using (new FileStream(Path.Combine(root, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) try {
				if (Ready()) return;
				work = Path.Combine(root, ".setup-" + Guid.NewGuid().ToString("N").Substring(0,10));
				string runtimeStage = Path.Combine(work, "runtime");
				string pythonDir = Path.Combine(runtimeStage, "python");
				string ffmpegDir = Path.Combine(runtimeStage, "ffmpeg");
				string appStage = Path.Combine(work, "app");
				string dataStage = Path.Combine(work, "data");
				DirectoryAt(cache);
				DirectoryAt(model);
				DirectoryAt(Path.Combine(root, "scratch"));
				report("جاري تجهيز مكتبة القرآن…", -1);
				using (Stream bundle = PackageStream()) {
					// The bundle must match the pinned payload hash. Digest read it to the end, so
					// it is rewound before unpacking.
					if (bundle == null || Digest(bundle) != ReleasePins.PayloadSha256)
						throw new IOException("ملف التثبيت ناقص أو تالف. نزّله من موقع آياتي مرة تانية.");
					bundle.Position = 0;
					// Only app/, data/ and setup/ entries are kept, under their own names.
					Unpack(bundle, work, name => name.StartsWith("app/", StringComparison.Ordinal) || name.StartsWith("data/", StringComparison.Ordinal) || name.StartsWith("setup/", StringComparison.Ordinal) ? name : null, token);
				}
				string pythonZip = Path.Combine(work, "setup", "python.zip");
				// The Python archive from the bundle is also checked against its own pin before
				// use.
				if (!Matches(pythonZip, pins.python)) throw new InvalidDataException("بيئة التشغيل المرفقة غير سليمة.");
				Unpack(pythonZip, pythonDir, name => name, token);
				foreach (string crt in new[]{"msvcp140.dll","msvcp140_1.dll"}) File.Copy(Path.Combine(work,"setup","crt",crt), Path.Combine(pythonDir,crt), false);
				string python = Path.Combine(pythonDir,"python.exe");
				string download = Path.Combine(work,"setup","download_assets.py");
				// Only ffmpeg.exe and ffprobe.exe from a bin folder, plus LICENSE and README.txt
				// at top level, are kept, flattened to their file names. For example,
				// "x/bin/ffmpeg.exe" becomes "ffmpeg.exe", while "x/doc/LICENSE" has two slashes
				// and is dropped.
				Unpack(Fetch(pins.ffmpeg, cache, "محرّك الفيديو", report, token, python, download), ffmpegDir, name => {
					string file = name.Split('/').Last();
					if (!(name.EndsWith("/bin/ffmpeg.exe", StringComparison.OrdinalIgnoreCase) || name.EndsWith("/bin/ffprobe.exe", StringComparison.OrdinalIgnoreCase) || (name.Count(c => c == '/') == 1 && (file == "LICENSE" || file == "README.txt"))))
						return null;
					return file;
				}, token);
				string packages = Path.Combine(pythonDir, "site-packages");
				for (int i = 0; i < pins.wheels.Length; i++) {
					Asset a = pins.wheels[i];
					Unpack(Fetch(a, cache, "مكونات التفريغ " + (i + 1) + " / " + pins.wheels.Length, report, token, python, download), packages, WheelPath, token);
				}
				// Written after the wheels are unpacked. This file sets the embedded interpreter's
				// search path to the standard library zip, its own folder and site-packages.
				File.WriteAllText(Path.Combine(pythonDir, "python313._pth"), "python313.zip\r\n.\r\nsite-packages\r\n", Utf8);
				// Models are fetched straight into the shared model folder, not the work folder,
				// so they survive a failed run.
				foreach (Asset a in pins.models) Fetch(a, model, a.name == "model.bin" ? "محرك Turbo" : "إعدادات Turbo", report, token, python, download);
				string sourcePath = Path.Combine(model, "model-source.json");
				string repository = pins.models[0].url;
				// Turns a file URL into its folder view. For example,
				// ".../org/repo/resolve/main/model.bin" becomes ".../org/repo/tree/main".
				repository = repository.Substring(0, repository.LastIndexOf('/')).Replace("/resolve/", "/tree/");
				string source = new JavaScriptSerializer().Serialize(new { repository, files = pins.models.ToDictionary(a => a.name, a => a.sha256) });
				// The source file is rewritten only when its content changes. The new text is
				// written beside it first, then swapped in, keeping the old copy with a
				// ".previous-" suffix.
				if (!File.Exists(sourcePath) || File.ReadAllText(sourcePath, Utf8) != source) {
					string staged = Path.Combine(model, ".source-" + Guid.NewGuid().ToString("N"));
					File.WriteAllText(staged, source, Utf8);
					if (File.Exists(sourcePath)) File.Replace(staged, sourcePath, sourcePath + ".previous-" + Guid.NewGuid().ToString("N"));
					else File.Move(staged, sourcePath);
				}
				report("جاري تشغيل اختبار أولي…", -1);
				// The runtime is tested before anything is published, so a broken runtime never
				// replaces a working one.
				TestRuntime(Path.Combine(pythonDir,"python.exe"), token);
				token.ThrowIfCancellationRequested();
				string existingData = Path.Combine(root,"data");
				if (Directory.Exists(existingData)) {
					string oldTranslations = Path.Combine(existingData, "translations");
					if (Directory.Exists(oldTranslations)) {
						// Translation files already in the installed data folder are carried over
						// unless the new bundle ships a file with the same name.
						foreach (string file in Directory.EnumerateFiles(oldTranslations, "*.json")) {
							string keep = Path.Combine(dataStage,"translations",Path.GetFileName(file));
							if (!File.Exists(keep)) File.Copy(file,keep,false);
						}
					}
				}
				// Publishes app and data first and the runtime last. Ready needs the runtime's
				// marker, so a partial publish still reads as not ready.
				PublishFolder(appStage,Payload);
				PublishFolder(dataStage,existingData);
				// The ready marker is written into the staged runtime before it is moved, so the runtime
				// folder never holds a marker without the rest of the runtime beside it.
				File.WriteAllText(Path.Combine(runtimeStage,"ready"),Version,Utf8);
				PublishFolder(runtimeStage,runtime);
				// A final Ready check catches anything the publish steps left missing.
				if (!Ready()) throw new IOException("التجهيز لم يكتمل.");
			} finally {
				// The work folder holds only what was not published, so it goes whether the run
				// succeeded, failed or was cancelled; a failed delete must not hide the run's outcome.
				if (Directory.Exists(work)) try { Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
			}
		}

		/// <summary>
		/// Imports the key modules with offline variables set, so nothing reaches the network.
		/// Polling every 200 ms lets cancellation and a 90-second limit interrupt a hung
		/// interpreter. Both output streams are read in the background so neither pipe can fill.
		/// </summary>
		private static void TestRuntime(string python, CancellationToken token) {
			ProcessStartInfo psi = new ProcessStartInfo(python, "-I -B -c \"import numpy, av, onnxruntime, ctranslate2, faster_whisper; print('MELRETRO_RUNTIME_OK')\"") {UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
			psi.EnvironmentVariables["HF_HUB_OFFLINE"]="1"; psi.EnvironmentVariables["TRANSFORMERS_OFFLINE"]="1";
			using (Process p = Process.Start(psi)) {
				Task<string> output = p.StandardOutput.ReadToEndAsync(), error = p.StandardError.ReadToEndAsync();
				Stopwatch w = Stopwatch.StartNew();
				while (!p.WaitForExit(200)) {
					if (token.IsCancellationRequested || w.ElapsedMilliseconds > 90000) {
						p.Kill(); token.ThrowIfCancellationRequested(); throw new IOException("مكونات التفريغ لم تستجب.");
					}
				}
				// Success needs both a zero exit code and the printed marker. The error message
				// carries the last standard error line.
				if (p.ExitCode != 0 || !output.Result.Contains("MELRETRO_RUNTIME_OK")) {
					throw new IOException("مكوّنات التشغيل المرفقة لم تبدأ. حاول تثبيت آياتي مرة ثانية.\n" + error.Result.Trim().Split('\n').LastOrDefault());
				}
			}
		}
	}
}
