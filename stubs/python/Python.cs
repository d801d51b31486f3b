// Stand-in for the bundled Windows Python runtime (resources/python/python.exe and pythonw.exe): runs Debian's
// /usr/bin/python3 with the same arguments and this folder's Lib/site-packages on PYTHONPATH, lets its output
// through and returns its exit code. Managed, so that Mono starts it without the run bit that unzipping drops.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

static class Python {
  static int Main(string[] args) {
    var info=new ProcessStartInfo("/usr/bin/python3",string.Join(" ",args.Select(a=>"\""+a.Replace("\\","\\\\").Replace("\"","\\\"")+"\""))){UseShellExecute=false};
    string packages=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Lib","site-packages"), path=Environment.GetEnvironmentVariable("PYTHONPATH");
    info.EnvironmentVariables["PYTHONPATH"]=string.IsNullOrEmpty(path)?packages:packages+Path.PathSeparator+path;
    using (var process=Process.Start(info)) { process.WaitForExit(); return process.ExitCode; }
  }
}
