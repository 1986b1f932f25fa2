/*
 * Checks a fixed origin for a newer launcher, caches it and hands off to it. CheckAsync downloads
 * a manifest and its signature and verifies both with Parse. GuardVersion compares the manifest
 * against the running version and the stored highest accepted manifest. CheckAsync then saves that
 * manifest and downloads or reuses the executable in a per-version cache folder, checking its
 * size, SHA-256 and assembly version. CheckAsync must succeed before StartVerified, which only
 * accepts the path it returned. StartVerified re-checks the saved manifest and file before
 * starting the process, and one semaphore serializes the two calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GalleDex
{
    public sealed class LauncherUpdate : IDisposable
    {
        public const string Origin = "https://downloads.game-updates.example";
        /// <summary>
        /// Caps of 16 KiB for manifest bytes and 32 MiB for the executable.
        /// </summary>
        const int MetadataLimit=16384; const long ExecutableLimit=33554432;
        readonly string root,key,statePath; readonly int currentVersion;
        readonly HttpClient http; readonly IProgress<UpdateProgress> progress; readonly Action<ProcessStartInfo> starter;
        /// <summary>
        /// Lets only one CheckAsync or StartVerified run at a time on this instance; Dispose does
        /// not take it.
        /// </summary>
        readonly SemaphoreSlim gate=new SemaphoreSlim(1,1);
        /// <summary>
        /// Handoff state, set only at the end of a successful CheckAsync. It is cleared when a
        /// check starts, on Dispose and after a launch.
        /// </summary>
        byte[] readyRaw,readySignature; string readyPath; bool disposed;
        /// <summary>
        /// The handler follows no redirects, so any 3xx reply fails the status-200 checks. It also
        /// does no decompression and sends no cookies.
        /// </summary>
        public LauncherUpdate(string root,string publicKey,int currentVersion,IProgress<UpdateProgress> receiver):this(root,publicKey,currentVersion,receiver,new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None,UseCookies=false},StartProcess){}
        /// <summary>
        /// Takes an injected handler and process starter. Setting
        /// ServicePointManager.SecurityProtocol changes TLS settings for the whole process, not
        /// just this client.
        /// </summary>
        internal LauncherUpdate(string root,string publicKey,int currentVersion,IProgress<UpdateProgress> receiver,HttpMessageHandler handler,Action<ProcessStartInfo> start)
        { if(currentVersion<162) throw new ArgumentOutOfRangeException("currentVersion"); this.root=Path.GetFullPath(root); Integrity.RejectReparse(this.root); key=publicKey; this.currentVersion=currentVersion; progress=receiver; starter=start; statePath=Path.Combine(this.root,"highest-accepted.json"); ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; http=new HttpClient(handler); http.Timeout=TimeSpan.FromMinutes(5); http.DefaultRequestHeaders.UserAgent.ParseAdd("GalleDex/"+currentVersion.ToString(CultureInfo.InvariantCulture)); }
        /// <summary>
        /// A null Process from Process.Start counts as failure. Disposing it only releases the
        /// handle; the child keeps running.
        /// </summary>
        static void StartProcess(ProcessStartInfo info){ using(Process p=Process.Start(info)){ if(p==null) throw new IOException("Launcher start failed"); } }
        public void Dispose(){ disposed=true; ClearReady(); http.Dispose(); }
        void ClearReady(){ readyPath=null; readyRaw=null; readySignature=null; }
        void CheckDisposed(){ if(disposed) throw new ObjectDisposedException("LauncherUpdate"); }
        /// <summary>
        /// A new serializer each call, capped at 64 KiB of JSON and nesting depth 8.
        /// </summary>
        static JavaScriptSerializer Json(){ return new JavaScriptSerializer{MaxJsonLength=65536,RecursionLimit=8}; }
        sealed class Metadata { public int Version; public long Size; public string Sha; public string Url; }
        /// <summary>
        /// Lowercase property names are the JSON keys written to and read from the state file.
        /// </summary>
        sealed class Accepted { public string manifest { get; set; } public string signature { get; set; } }
        Metadata Parse(byte[] raw,byte[] signature,bool legacyCache=false)
        {
            // A 3072-bit RSA signature is exactly 384 bytes, so any other length fails before any
            // crypto work.
            if(raw==null||raw.Length==0||raw.Length>MetadataLimit||signature==null||signature.Length!=384) throw new InvalidDataException("Launcher metadata size/signature");
            // The signature is checked over the raw bytes before they are decoded or parsed. The
            // key must also be exactly 3072 bits.
            using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider())
            { rsa.PersistKeyInCsp=false; rsa.FromXmlString(key); if(rsa.KeySize!=3072|| !rsa.VerifyData(raw,CryptoConfig.MapNameToOID("SHA256"),signature)) throw new InvalidDataException("Untrusted launcher metadata"); }
            // Strict UTF-8 decoding that throws on invalid byte sequences instead of replacing
            // them.
            string json=new System.Text.UTF8Encoding(false,true).GetString(raw);
            var values=Json().Deserialize<Dictionary<string,object>>(json);
            var expected=new HashSet<string>(new string[]{"schema","version","sha256","size","url"},StringComparer.Ordinal);
            if(values==null||values.Count!=5||!expected.SetEquals(values.Keys)) throw new InvalidDataException("Launcher metadata fields");
            // Scans the raw text for every quoted name followed by a colon. This catches a
            // repeated key that the dictionary alone would not show.
            MatchCollection keys=Regex.Matches(json,"\"(?<key>[A-Za-z0-9_]+)\"\\s*:"); HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
            foreach(Match match in keys) if(!seen.Add(match.Groups["key"].Value)) throw new InvalidDataException("Duplicate launcher field");
            // Needs exactly five name-colon matches, so extra nested keys or key-like text also
            // fail.
            if(keys.Count!=5||!expected.SetEquals(seen)) throw new InvalidDataException("Noncanonical launcher fields");
            // The serializer returns whole numbers as int or long. Only values it returns as int
            // pass here, so a fractional version fails.
            if(!(values["schema"] is int)||(int)values["schema"]!=1||!(values["version"] is int)) throw new InvalidDataException("Launcher schema/version");
            // Size may arrive as long when it exceeds the Int32 range; the 32 MiB cap below still
            // applies.
            if(!(values["size"] is int)&&!(values["size"] is long)) throw new InvalidDataException("Launcher size type");
            Metadata meta=new Metadata{Version=(int)values["version"],Size=Convert.ToInt64(values["size"],CultureInfo.InvariantCulture),Sha=values["sha256"] as string,Url=values["url"] as string};
            // \A and \z anchor the whole string, unlike $, which also matches before a trailing
            // newline. A missing sha becomes "" and fails.
            if(meta.Version<162||meta.Size<=0||meta.Size>ExecutableLimit||!Regex.IsMatch(meta.Sha??"", "\\A[a-f0-9]{64}\\z")) throw new InvalidDataException("Launcher metadata bounds");
            // The download URL must be derived from the digest: Origin + "/launcher/blobs/" + sha.
            // A second fixed host is accepted only when legacyCache is true, which only
            // LoadAccepted passes.
            if(!string.Equals(meta.Url,Origin+"/launcher/blobs/"+meta.Sha,StringComparison.Ordinal)) { if(!legacyCache || !string.Equals(meta.Url,"https://downloads.old-game-updates.example/launcher/blobs/"+meta.Sha,StringComparison.Ordinal)) throw new InvalidDataException("Launcher download origin"); }
            return meta;
        }
        /// <summary>
        /// Returns null when nothing was accepted before. A stored manifest must pass the same
        /// signature check on every load.
        /// </summary>
        Metadata LoadAccepted()
        {
            Integrity.RejectReparse(statePath); if(!File.Exists(statePath)) return null;
            if(new FileInfo(statePath).Length>65536) throw new InvalidDataException("Launcher state too large");
            // IO and access errors pass through unchanged. Bad base64, JSON or signature data
            // become InvalidDataException.
            try { Accepted value=Json().Deserialize<Accepted>(File.ReadAllText(statePath)); if(value==null) throw new InvalidDataException("Empty launcher state"); return Parse(Convert.FromBase64String(value.manifest),Convert.FromBase64String(value.signature),true); }
            catch(Exception e) { if(e is IOException || e is UnauthorizedAccessException) throw; throw new InvalidDataException("Invalid accepted launcher state",e); }
        }
        /// <summary>
        /// Example: running version 170 with stored version 175. A candidate at 174 is refused, a
        /// 175 with a different sha or size is refused, and an identical 175 passes.
        /// </summary>
        void GuardVersion(Metadata candidate,Metadata prior){ if(candidate.Version<currentVersion||(prior!=null&&candidate.Version<prior.Version)) throw new InvalidDataException("Launcher rollback refused"); if(prior!=null&&candidate.Version==prior.Version&&(candidate.Sha!=prior.Sha||candidate.Size!=prior.Size)) throw new InvalidDataException("Launcher version reused with different bytes"); }
        /// <summary>
        /// Fetches a path under Origin with a 30-second limit linked to the caller's token. An
        /// absent Content-Length makes the header check false, so the streamed byte count is the
        /// real cap.
        /// </summary>
        async Task<byte[]> Small(string path,int limit,CancellationToken token)
        {
            using(CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(token)) { timeout.CancelAfter(TimeSpan.FromSeconds(30));
            using(HttpResponseMessage response=await http.GetAsync(Origin+path,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false))
            { if(response.StatusCode!=HttpStatusCode.OK) throw new HttpRequestException("Launcher metadata unavailable"); long? length=response.Content.Headers.ContentLength; if(length>limit) throw new InvalidDataException("Launcher response too large");
            using(Stream input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) using(MemoryStream memory=new MemoryStream()) { byte[] buffer=new byte[4096]; int read; while((read=await input.ReadAsync(buffer,0,buffer.Length,timeout.Token).ConfigureAwait(false))>0) { if(memory.Length+read>limit) throw new InvalidDataException("Launcher response too large"); memory.Write(buffer,0,read); } return memory.ToArray(); }
            } }
        }
        /// <summary>
        /// Each version and digest pair gets its own folder, for example
        /// versions/175-&lt;sha&gt;/GalleDex.exe.
        /// </summary>
        string CachePath(Metadata meta){ string path=Path.Combine(root,"versions",meta.Version.ToString(CultureInfo.InvariantCulture)+"-"+meta.Sha,"GalleDex.exe"); Integrity.RejectReparse(path); return path; }
        /// <summary>
        /// Returns false for a missing file, wrong length or wrong digest, so the caller downloads
        /// again. An assembly version mismatch throws instead.
        /// </summary>
        bool VerifiedFile(string path,Metadata meta){ Integrity.RejectReparse(path); if(!File.Exists(path)||new FileInfo(path).Length!=meta.Size||Integrity.FileDigest(path)!=meta.Sha) return false; VerifyAssembly(path,meta); return true; }
        /// <summary>
        /// The assembly version must be 1.0.&lt;manifest version&gt;.0, so manifest version 175
        /// requires 1.0.175.0. An unmanaged file becomes InvalidDataException.
        /// </summary>
        static void VerifyAssembly(string path,Metadata meta){ try { Version version=AssemblyName.GetAssemblyName(path).Version; if(version==null||version.Major!=1||version.Minor!=0||version.Build!=meta.Version||version.Revision!=0) throw new InvalidDataException("Launcher assembly version differs from advertised release"); } catch(BadImageFormatException e) { throw new InvalidDataException("Launcher is not a managed executable",e); } }
        /// <summary>
        /// Compares full paths without case against this process's own executable.
        /// </summary>
        static bool IsRunningPath(string path){ using(Process self=Process.GetCurrentProcess()) return string.Equals(Path.GetFullPath(self.MainModule.FileName),Path.GetFullPath(path),StringComparison.OrdinalIgnoreCase); }
        async Task Download(Metadata meta,string target,CancellationToken token)
        {
            if(IsRunningPath(target)) throw new IOException("Cannot replace running launcher");
            // The unique .part file sits in the target's folder, so the final Move or Replace
            // stays on one volume. CreateNew fails if that name already exists.
            string parent=Path.GetDirectoryName(target); Integrity.RejectReparse(parent); Directory.CreateDirectory(parent); string partial=Path.Combine(parent,"download-"+Guid.NewGuid().ToString("N")+".part");
            try {
                // Each download gets its own five-minute limit, linked to the caller's token.
                using(CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(token)) { timeout.CancelAfter(TimeSpan.FromMinutes(5));
                using(HttpResponseMessage response=await http.GetAsync(meta.Url,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false))
                { if(response.StatusCode!=HttpStatusCode.OK) throw new HttpRequestException("Launcher download unavailable"); if(response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value!=meta.Size) throw new InvalidDataException("Launcher download length");
                // Progress reports the running total against the advertised size. Flush(true)
                // pushes the bytes to disk before they are verified, and a short stream fails with
                // IOException.
                using(Stream input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) using(FileStream output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true)) { byte[] buffer=new byte[65536]; long total=0; int read; while((read=await input.ReadAsync(buffer,0,buffer.Length,timeout.Token).ConfigureAwait(false))>0) { if(total+read>meta.Size) throw new InvalidDataException("Launcher download exceeds size"); await output.WriteAsync(buffer,0,read,timeout.Token).ConfigureAwait(false); total+=read; if(progress!=null) progress.Report(new UpdateProgress("launcher-download","GalleDex.exe",total,meta.Size)); } await output.FlushAsync(timeout.Token).ConfigureAwait(false); output.Flush(true); if(total!=meta.Size) throw new IOException("Launcher download interrupted"); } } }
                // The partial file is fully verified before it can take the target name, so the
                // target never holds unchecked bytes.
                token.ThrowIfCancellationRequested(); if(!VerifiedFile(partial,meta)) throw new InvalidDataException("Launcher download integrity failed");
                // Repeats the running-path check just before the swap. The finally block deletes
                // the .part file if it is left behind.
                Integrity.RejectReparse(target); if(IsRunningPath(target)) throw new IOException("Cannot replace running launcher"); if(File.Exists(target)) File.Replace(partial,target,null); else File.Move(partial,target);
            } finally { if(File.Exists(partial)) File.Delete(partial); }
        }
        /// <summary>
        /// Returns null when the manifest version equals the running version. Otherwise it returns
        /// the path of a verified cached launcher.
        /// </summary>
        public async Task<string> CheckAsync(CancellationToken token)
        {
            CheckDisposed(); await gate.WaitAsync(token).ConfigureAwait(false);
            // The lock file is opened with FileShare.None, so a second process running a check at
            // the same time fails to open it.
            try { ClearReady(); Integrity.RejectReparse(root); Directory.CreateDirectory(root); string lockPath=Path.Combine(root,"update.lock"); Integrity.RejectReparse(lockPath); using(FileStream transaction=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
            {
                byte[] raw=await Small("/launcher/manifest.json",MetadataLimit,token).ConfigureAwait(false); byte[] signature=await Small("/launcher/manifest.sig",384,token).ConfigureAwait(false);
                Metadata meta=Parse(raw,signature,false); Metadata prior=LoadAccepted(); GuardVersion(meta,prior); token.ThrowIfCancellationRequested();
                Accepted accepted=new Accepted{manifest=Convert.ToBase64String(raw),signature=Convert.ToBase64String(signature)};
                // The manifest is stored before the equal-version return and before any download.
                // This raises the rollback floor even when no download follows.
                Integrity.AtomicBytes(statePath,System.Text.Encoding.UTF8.GetBytes(Json().Serialize(accepted)));
                if(meta.Version==currentVersion) return null;
                string cache=CachePath(meta); if(!VerifiedFile(cache,meta)) await Download(meta,cache,token).ConfigureAwait(false);
                // Checks the cache again after a download, or after reuse, before recording the
                // handoff.
                token.ThrowIfCancellationRequested(); if(!VerifiedFile(cache,meta)) throw new InvalidDataException("Launcher cache changed");
                // Keeps its own copies of the bytes for StartVerified.
                readyRaw=(byte[])raw.Clone(); readySignature=(byte[])signature.Clone(); readyPath=cache; return cache;
            } } finally { gate.Release(); }
        }
        /// <summary>
        /// Only the exact path from the last successful CheckAsync is accepted, compared without
        /// case. The saved bytes go through the signature and rollback checks again against the
        /// current state file.
        /// </summary>
        public void StartVerified(string path)
        {
            CheckDisposed(); gate.Wait(); try {
                if(readyPath==null||!string.Equals(path,readyPath,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("No verified launcher handoff");
                Metadata meta=Parse(readyRaw,readySignature); GuardVersion(meta,LoadAccepted());
                // The launcher must be newer than the one running, at the recomputed cache path,
                // and not the running executable.
                if(meta.Version<=currentVersion||!string.Equals(CachePath(meta),path,StringComparison.OrdinalIgnoreCase)||IsRunningPath(path)) throw new InvalidDataException("Invalid launcher handoff path");
                // The file is hashed through the same handle used for the size check.
                // FileShare.Read keeps other writers out until after the start. The handoff is
                // cleared only if the starter returns normally.
                Integrity.RejectReparse(path); using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) { using(SHA256 sha=SHA256.Create()) { string digest=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); if(stream.Length!=meta.Size||digest!=meta.Sha) throw new InvalidDataException("Launcher changed before handoff"); } VerifyAssembly(path,meta); starter(new ProcessStartInfo(path){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(path),Arguments=""}); ClearReady(); }
            } finally { gate.Release(); }
        }
    }
}
