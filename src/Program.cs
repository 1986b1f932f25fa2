/*
 * Runs the launcher as a single instance: a named mutex stops a second copy, then it either
 * renders a preview to a file or runs the main form. An update handed over through PrepareHandoff
 * starts only after the form exits and the mutex is released. A startup failure disposes that
 * update so it does not run, then logs the error and shows its type name.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace GalleDex
{
  internal static class Program
  {
    /// <summary>
    /// Takes the Build component of the assembly version, not Major.
    /// </summary>
    internal static readonly int Version = typeof(Program).Assembly.GetName().Version.Build;
    static LauncherUpdate pendingUpdate;
    static string pendingPath;

    /// <summary>
    /// Main runs this update after the form closes; a later call replaces an earlier one.
    /// </summary>
    internal static void PrepareHandoff(LauncherUpdate update, string path)
    {
      pendingUpdate = update;
      pendingPath = path;
    }

    [STAThread]
    static void Main(string[] args)
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // ThrowException lets UI-thread exceptions leave Application.Run and reach the catch below.
      Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
      bool created;
      using (var mutex = new System.Threading.Mutex(true, "Local\\GalleDex.Public.v1", out created))
      {
        if (!created)
        {
          MessageBox.Show("GalleDex is already open.", "Rensarel", MessageBoxButtons.OK, MessageBoxIcon.Information);
          return;
        }
        try
        {
          // Expects "--render-preview <output> [language]", and the language defaults to "es".
          if ((args.Length == 2 || args.Length == 3) && args[0] == "--render-preview")
          {
            using (var app = new LauncherForm(true, args.Length == 3 ? args[2] : "es")) app.Render(Path.GetFullPath(args[1]));
            return;
          }
          // Any other arguments exit without showing a window.
          if (args.Length != 0) return;
          Application.Run(new LauncherForm(false, "es"));
        }
        catch (Exception error)
        {
          if (pendingUpdate != null) { pendingUpdate.Dispose(); pendingUpdate = null; }
          ShowFailure(error);
        }
        finally { mutex.ReleaseMutex(); }
      }
      // Runs outside the using block so the mutex is already released when the update starts.
      if (pendingUpdate != null)
        try { pendingUpdate.StartVerified(pendingPath); }
        catch (Exception error) { ShowFailure(error); }
        finally { pendingUpdate.Dispose(); }
    }

    static void ShowFailure(Exception error)
    {
      LauncherDiagnostics.Record(error, "startup");
      MessageBox.Show(LocalText.Translate("auto", "El launcher se ha detenido. Tu descarga se conserva: vuelve a abrirlo para continuar. Si se repite, contacta con soporte e indica este código: ", "The launcher stopped. Your download is preserved: reopen it to continue. If it happens again, contact support with this code: ") + error.GetType().Name, "Rensarel", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }
}
