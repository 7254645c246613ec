/*
 * Stand-in for the workbench that the updater installs and restarts: it carries the product name
 * and file version that Install.Installed reads, and only says which copy was started.
 */
using System;
using System.Diagnostics;
using System.Reflection;

static class Program {
  static void Main() {
    string path = Assembly.GetExecutingAssembly().Location;
    Console.WriteLine("TaldariaWorkbench " + FileVersionInfo.GetVersionInfo(path).FileVersion + " " + AppDomain.CurrentDomain.BaseDirectory);
  }
}
