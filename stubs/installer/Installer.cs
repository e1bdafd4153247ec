// Stand-in for the maker's installer (PelvoTor-Setup-X.Y.Z-x64.exe): it installs nothing; it writes
// the arguments it was started with to a file beside itself (NAME.args) and exits.
using System;
using System.IO;
using System.Reflection;

static class Installer
{
  static int Main(string[] args)
  {
    string self = Assembly.GetExecutingAssembly().Location;
    File.WriteAllText(Path.ChangeExtension(self, ".args"), string.Join(" ", args) + Environment.NewLine);
    return 0;
  }
}
