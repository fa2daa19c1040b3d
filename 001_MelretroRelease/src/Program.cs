/*
 * Finds the bundled runtime one folder above the executable and confirms that python.exe,
 * ffmpeg.exe, ffprobe.exe and a "ready" marker file are all there, then creates a "scratch" folder
 * beside them. With the single argument "--check" it runs Python in a hidden child process that
 * imports the native modules, and if that succeeds it returns Studio.Check's result. Otherwise it
 * passes the same paths to Studio.Open and returns 0. Exit codes are 2 for a failed or timed-out
 * import and 1 for any exception.
 */
using System;
using System.Windows.Forms;

namespace Melretro.Release
{
    static class OnlineApp
    {
        [STAThread]
        internal static int Main(string[] args)
        {
            // Check mode needs exactly one argument equal to "--check"; any other argument list
            // opens the normal window.
            bool check = args.Length == 1 && args[0] == "--check";
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // BaseDirectory ends with a separator. Without the trim, GetDirectoryName would
                // return the exe folder itself instead of its parent install folder.
                string exeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar);
                // Example: an exe in C:\App\bin\ gives exeDir C:\App\bin and installDir C:\App, so
                // the runtime is looked up as a sibling of bin.
                string installDir = System.IO.Path.GetDirectoryName(exeDir);
                string runtime = System.IO.Path.Combine(installDir, "runtime-1.1.0-preview.2");
                string python = System.IO.Path.Combine(runtime, "python", "python.exe");
                string ffmpeg = System.IO.Path.Combine(runtime, "ffmpeg", "ffmpeg.exe");
                string ffprobe = System.IO.Path.Combine(runtime, "ffmpeg", "ffprobe.exe");
                // If any of the four paths is missing, this throws an IOException, and the catch
                // below turns its message into the error dialog.
                if (!System.IO.File.Exists(python) || !System.IO.File.Exists(ffmpeg) ||
                    !System.IO.File.Exists(ffprobe) ||
                    !System.IO.File.Exists(System.IO.Path.Combine(runtime, "ready")))
                {
                    throw new System.IO.IOException(
                        "التثبيت ناقص. افتح مثبّت آياتي واضغط تثبيت مرة تانية؛ التنزيل المكتمل مش هيبدأ من جديد.");
                }
                // CreateDirectory leaves an existing folder untouched, so the scratch folder is
                // reused from run to run.
                string tempDir = System.IO.Directory.CreateDirectory(
                    System.IO.Path.Combine(installDir,"scratch")).FullName;
                if (check)
                {
                    // -I runs Python in isolated mode, which ignores user site-packages and
                    // PYTHON* variables; -B stops it writing .pyc files. The command only imports
                    // the modules, so a zero exit means they all load.
                    var info = new System.Diagnostics.ProcessStartInfo(python,
                        "-I -B -c \"import av,numpy,onnxruntime,ctranslate2,faster_whisper\"")
                    { UseShellExecute = false, CreateNoWindow = true };
                    // These variables are set only on the child's environment: the model libraries
                    // are forced offline and their temp files go to scratch.
                    info.EnvironmentVariables["HF_HUB_OFFLINE"] = "1";
                    info.EnvironmentVariables["TRANSFORMERS_OFFLINE"] = "1";
                    info.EnvironmentVariables["TMP"] = tempDir;
                    info.EnvironmentVariables["TEMP"] = tempDir;
                    using (var dependencies = System.Diagnostics.Process.Start(info))
                    {
                        // After 55 seconds the child is killed; a timeout and a failed import both
                        // return 2, so the caller cannot tell them apart.
                        if (!dependencies.WaitForExit(55000))
                        {
                            dependencies.Kill();
                            return 2;
                        }
                        if (dependencies.ExitCode != 0)
                        {
                            return 2;
                        }
                    }
                    return Studio.Check(exeDir, installDir, python, ffmpeg, ffprobe);
                }
                Studio.Open(exeDir, installDir, python, ffmpeg, ffprobe);
                return 0;
            }
            catch (Exception error)
            {
                // In check mode errors are never shown; exit code 1 is the only report.
                if (!check) MessageBox.Show(error.Message, "آياتي — تعذّر التشغيل",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }

}
