// Stand-in for the downloaded ffmpeg.exe: runs Debian's ffmpeg with the same arguments,
// its standard streams passed through, and returns its exit code.
using System.Diagnostics;
using System.Linq;

static class FFmpeg
{
    static int Main(string[] args)
    {
        var start = new ProcessStartInfo("ffmpeg", string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
        {
            UseShellExecute = false
        };
        using (var process = Process.Start(start))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
