// Stand-in for the Windows host's installed Visual C++ 2008 runtime: registers
// "Microsoft Visual C++ 2008 Redistributable - x86" at 9.0.30729.6161 in Mono's file registry,
// where RuntimeSetup.Has2008 looks (LocalMachine needs root). Run by stubs/vc-runtimes.sh.
using Microsoft.Win32;
static class VcRuntimes {
    static void Main() {
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)) using (var key = machine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{9BE518E6-ECC6-35A9-88E4-87755C07200F}")) {
            key.SetValue("DisplayName", "Microsoft Visual C++ 2008 Redistributable - x86 9.0.30729.6161"); key.SetValue("DisplayVersion", "9.0.30729.6161");
        }
    }
}
