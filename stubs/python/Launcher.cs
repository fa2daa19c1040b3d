// Stand-in for python.exe of the Windows embeddable Python, a Windows binary that can't run here.
// A managed launcher: Mono starts it even without the run bit that unzipping drops. It marks the
// runtime's ffmpeg/*.exe stand-ins runnable, then replaces itself (execv) with Debian's python3
// and the same arguments. Its own path goes as argv[0], so python3 reads python.exe._pth beside
// it: that file (made by build.py) puts Debian's standard library and the site-packages folder
// beside it on sys.path, as the real runtime's ._pth does, and runs Python isolated.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

static class Launcher
{
    [DllImport("libc", SetLastError = true)]
    static extern int execv(string path, string[] argv);

    [DllImport("libc", SetLastError = true)]
    static extern int chmod(string path, uint mode);

    static int Main(string[] args)
    {
        string self = Assembly.GetExecutingAssembly().Location;
        string ffmpeg = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(self)), "ffmpeg");
        if (Directory.Exists(ffmpeg))
        {
            foreach (string tool in Directory.GetFiles(ffmpeg, "*.exe")) chmod(tool, Convert.ToUInt32("755", 8));
        }
        string[] argv = new string[args.Length + 2];
        argv[0] = self;
        args.CopyTo(argv, 1);
        execv("/usr/bin/python3", argv);
        Console.Error.WriteLine("python.exe: cannot start /usr/bin/python3 (errno " + Marshal.GetLastWin32Error() + ")");
        return 127;
    }
}
