// Stand-in for the game Rensarel.exe: it only records that it started, appending its working
// folder and the time to Rensarel.log beside it.
using System;
using System.IO;
static class Rensarel { static void Main() { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Rensarel.log"), Environment.CurrentDirectory + " " + DateTime.UtcNow.ToString("o") + Environment.NewLine); } }
