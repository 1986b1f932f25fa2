/*
 * Tests launching the installed game and the runtime restart gate in temporary folders. Installed
 * signs a one-file release of the given game bytes, then runs Check and Install through an offline
 * payload handler and returns the ready engine. The gate tests reuse one JSON file across separate
 * RuntimeGate instances to model restarts.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GalleDex;
using Xunit;

namespace GalleDex.Tests {
public class PlayTests {
    static async Task<UpdateEngine> Installed(string root, byte[] game) {
        // The payload is version 170 and holds only Rensarel.exe. Check runs before Install, as in
        // every test of this suite.
        var engine = new UpdateEngine(root, LauncherForm.PublicKey, null, new OfflinePayloadHandler(Support.Payload(170, new Dictionary<string, byte[]> { { "Rensarel.exe", game } })));
        await engine.Check(CancellationToken.None); await engine.Install(CancellationToken.None); return engine;
    }

    [Fact]
    public async Task Play_starts_the_installed_game_in_its_folder() {
        string root = Support.Dir(), source = Path.Combine(Support.Dir(), "Rensarel.exe"), started = Path.Combine(root, "started.txt");
        // Compiles a tiny program that writes its working directory to a relative started.txt, so
        // the file lands wherever the launcher set the current directory.
        var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = source }, "class Game { static void Main() { System.IO.File.WriteAllText(\"started.txt\", System.Environment.CurrentDirectory); } }");
        Assert.Empty(result.Errors);
        using (var engine = await Installed(root, File.ReadAllBytes(source))) engine.Launch();
        // Polls up to 150 times at 100 ms, about 15 seconds, because the game runs in its own
        // process after Launch returns.
        for (int i = 0; i < 150 && !File.Exists(started); i++) await Task.Delay(100);
        // A match with root proves that Launch started the game with the install folder as its
        // working directory.
        Assert.Equal(root, File.ReadAllText(started));
    }

    [Fact]
    public async Task A_changed_game_executable_is_not_started() {
        string root = Support.Dir(); var game = Support.Bytes(4000, 5);
        using (var engine = await Installed(root, game)) {
            // Flips one bit of the installed executable, so its digest no longer matches the
            // release.
            game[100] ^= 1; File.WriteAllBytes(Path.Combine(root, "Rensarel.exe"), game);
            Assert.Equal("Executable changed", Assert.Throws<InvalidDataException>(() => engine.Launch()).Message); Assert.False(engine.Ready);
        }
    }

    [Fact]
    public async Task Runtime_setup_runs_only_installers_the_release_lists_with_their_digest() {
        string root = Support.Dir();
        using (var engine = await Installed(root, Support.Bytes(4000, 5))) {
            Assert.Equal("Unapproved Microsoft component", Assert.Throws<InvalidDataException>(() => RuntimeSetup.Install(root, engine.Current, new List<RuntimeComponent> { RuntimeSetup.VC14 })).Message);
            // Listing the installer's path with a made-up size and digest still does not approve
            // it.
            engine.Current.files.Add(new ReleaseFile { path = RuntimeSetup.VC14.RelativePath, size = 10, sha256 = new string('0', 64) });
            Assert.Equal("Unapproved Microsoft component", Assert.Throws<InvalidDataException>(() => RuntimeSetup.Install(root, engine.Current, new List<RuntimeComponent> { RuntimeSetup.VC14 })).Message);
        }
    }

    [Fact]
    public void The_restart_gate_opens_only_after_a_different_known_boot() {
        string file = Path.Combine(Support.Dir(), "runtime-restart.json");
        var gate = new RuntimeGate(file, () => "100"); gate.Load(); Assert.False(gate.Blocked);
        gate.RequireRestart(); Assert.True(gate.Blocked);
        // Both the recorded boot id and an empty one leave a fresh gate blocked.
        foreach (string boot in new[] { "100", "" }) { var same = new RuntimeGate(file, () => boot); same.Load(); Assert.True(same.Blocked); }
        // A different boot id opens the gate and deletes the file.
        var later = new RuntimeGate(file, () => "200"); later.Load(); Assert.False(later.Blocked); Assert.False(File.Exists(file));
    }

    [Fact]
    public void The_restart_gate_stays_blocked_on_an_oversized_or_unreadable_file() {
        string file = Path.Combine(Support.Dir(), "runtime-restart.json");
        // Valid JSON padded with 5000 spaces and broken JSON both keep the gate blocked, even
        // under a new boot id.
        foreach (string text in new[] { "{\"Boot\":\"100\"" + new string(' ', 5000) + "}", "{not json" }) { File.WriteAllText(file, text); var gate = new RuntimeGate(file, () => "200"); gate.Load(); Assert.True(gate.Blocked); }
    }
}
}
