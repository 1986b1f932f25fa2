/*
 * Fetches a signed release manifest, downloads and verifies game files into a root folder, and
 * starts the game executable. Check must run first: it sets Current, which Install uses to hash
 * local files, download the missing or changed ones as resumable parts, and move them into place.
 * Install sets Ready and writes a release journal. Launch requires Ready and checks the entry
 * executable's hash again before starting it. Install and Launch each hold the same lock file open
 * exclusively, so while one holds it, the other fails to open it.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
namespace GalleDex
{
 public sealed class UpdateEngine:IDisposable
 {
  /// <summary>
  /// startGame is a readonly field initialised to Process.Start, and Launch starts the game through
  /// it.
  /// </summary>
  public const string Origin="https://downloads.launcher.example";readonly HttpClient http;readonly string key;readonly IProgress<UpdateProgress> progress;readonly Func<ProcessStartInfo,Process>startGame=Process.Start;
  public Release Current{get;private set;}
  public string Root{get;private set;}
  public bool Ready{get;private set;}
  /// <summary>
  /// The handler follows no redirects, does no automatic decompression and keeps no cookies, so
  /// each response is read exactly as the origin sends it.
  /// </summary>
  public UpdateEngine(string root,string publicKey,IProgress<UpdateProgress> receiver):this(root,publicKey,receiver,new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None,UseCookies=false}){}
  internal UpdateEngine(string root,string publicKey,IProgress<UpdateProgress> receiver,HttpMessageHandler handler)
  {
   // Setting ServicePointManager.SecurityProtocol changes the TLS setting for the whole process,
   // not just for this instance.
   Root=Path.GetFullPath(root);Integrity.RejectReparse(Root);key=publicKey;progress=receiver;ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
   http=new HttpClient(handler);
   // The 30-minute timeout applies to every request, including the large file downloads made by
   // Download.
   http.Timeout=TimeSpan.FromMinutes(30);http.DefaultRequestHeaders.UserAgent.ParseAdd("GalleDex/1.0.166");
  }
  public void Dispose(){http.Dispose();}
  void Report(string stage,string file,long done,long total){if(progress!=null)progress.Report(new UpdateProgress(stage,file,done,total));}
  /// <summary>
  /// Downloads a small file from Origin into memory and fails once it would pass limit bytes. Check
  /// uses it with a limit of 8 MiB for the manifest and 384 bytes for the signature.
  /// </summary>
  async Task<byte[]> SmallFile(string suffix,int limit,CancellationToken token)
  {
   using(var cancellationSource=CancellationTokenSource.CreateLinkedTokenSource(token)){cancellationSource.CancelAfter(TimeSpan.FromSeconds(30));using(var response=await http.GetAsync(Origin+suffix,HttpCompletionOption.ResponseHeadersRead,cancellationSource.Token).ConfigureAwait(false)){
   // The declared Content-Length is checked first, but chunked or unlabelled responses are also
   // capped by the running total in the read loop.
   if(response.StatusCode!=HttpStatusCode.OK)throw new HttpRequestException("Download service unavailable");if(response.Content.Headers.ContentLength>limit)throw new InvalidDataException("Update response too large");using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))using(var output=new MemoryStream()){var buffer=new byte[32768];int read;while((read=await input.ReadAsync(buffer,0,buffer.Length,cancellationSource.Token).ConfigureAwait(false))>0){if(output.Length+read>limit)throw new InvalidDataException("Update response too large");output.Write(buffer,0,read);}return output.ToArray();}
  }}}
  public async Task<Release> Check(CancellationToken token)
  {
   Ready=false;Current=null;Report("check","",0,0);
   var file=await SmallFile("/client/manifest.json",8*1024*1024,token).ConfigureAwait(false);
   var sig=await SmallFile("/client/manifest.sig",384,token).ConfigureAwait(false);
   // If the saved journal records a higher version than the signed manifest, the update is refused
   // as a rollback. A journal that is unreadable as a version number (argument, format or cast
   // errors) is ignored, and any other error is rethrown.
   var release=Integrity.Parse(file,sig,key,Origin);string journal=Path.Combine(Root,".rensarel-release.json");Integrity.RejectReparse(journal);if(File.Exists(journal))try{var previous=Integrity.Json().Deserialize<Dictionary<string,object>>(File.ReadAllText(journal));if(previous.ContainsKey("version")&&Convert.ToInt32(previous["version"])>release.version)throw new InvalidDataException("Update rollback refused");}catch(InvalidDataException){throw;}catch(Exception error){if(!(error is ArgumentException||error is FormatException||error is InvalidCastException))throw;}Current=release;return Current;
  }
  public static bool GameRunning(string root)
  {
   // A Win32Exception while reading the main module counts as running, because the path cannot be
   // ruled out. InvalidOperationException, such as when the process has already exited, skips to
   // the next process.
   foreach(Process process in Process.GetProcessesByName("Rensarel"))using(process)try{if(String.Equals(process.MainModule.FileName,Path.Combine(root,"Rensarel.exe"),StringComparison.OrdinalIgnoreCase))return true;}catch(Win32Exception){return true;}catch(InvalidOperationException){}
   return false;
  }
  public async Task Install(CancellationToken token)
  {
   // The exclusive lock is held until the journal is written, so Launch cannot open the lock in
   // the meantime.
   Ready=false;if(Current==null)throw new InvalidOperationException("Check first");Integrity.RejectReparse(Root);Directory.CreateDirectory(Root);string lockPath=Path.Combine(Root,".rensarel-update.lock");Integrity.RejectReparse(lockPath);using(new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
   var plan=new List<ReleaseFile>();long total=0,verified=0;foreach(var item in Current.files)
   {
    // Seed files count as ready whenever they exist, whatever their contents. Other files must
    // match both the size and the SHA-256 digest.
    token.ThrowIfCancellationRequested();string dest=Integrity.Target(Root,item.path);Report("verify",item.path,verified,Current.files.Count);bool ready=item.seed&&File.Exists(dest);
    if(!ready&&File.Exists(dest)&&new FileInfo(dest).Length==item.size)ready=await Task.Run(()=>Integrity.FileDigest(dest)==item.sha256,token).ConfigureAwait(false);if(!ready){plan.Add(item);total=checked(total+item.size);}verified++;
   }
   // If the game is running but nothing needs downloading, Ready is set without rewriting the
   // journal.
   if(GameRunning(Root)){if(plan.Count>0)throw new IOException("GAME_RUNNING");Ready=true;Report("ready","",0,0);return;}
   // For example, 1 GiB of planned downloads needs at least 1.25 GiB free, because 256 MiB of
   // headroom is added.
   if(new DriveInfo(Path.GetPathRoot(Root)).AvailableFreeSpace<total+256*1024*1024)throw new IOException("DISK_SPACE");
   string downloads=Path.Combine(Root,".rensarel-downloads");Integrity.RejectReparse(downloads);Directory.CreateDirectory(downloads);long completed=0;foreach(var item in plan)
   {
    // Parts are named by digest, so an interrupted download resumes from the same file on the next
    // run. A part that fails validation is deleted and the install stops, so its next download
    // starts from zero.
    token.ThrowIfCancellationRequested();if(GameRunning(Root))throw new IOException("GAME_RUNNING");string part=Path.Combine(downloads,item.sha256+".part");Integrity.RejectReparse(part);await Download(item,part,completed,total,token).ConfigureAwait(false);token.ThrowIfCancellationRequested();Report("validate",item.path,completed+item.size,total);if(new FileInfo(part).Length==item.size&&await Task.Run(()=>Integrity.FileDigest(part),token).ConfigureAwait(false)==item.sha256){if(GameRunning(Root))throw new IOException("GAME_RUNNING");string dest=Integrity.Target(Root,item.path);Directory.CreateDirectory(Path.GetDirectoryName(dest));Integrity.RejectReparse(dest);if(item.seed&&File.Exists(dest))File.Delete(part);else if(File.Exists(dest))File.Replace(part,dest,null);else File.Move(part,dest);completed+=item.size;}else{File.Delete(part);throw new InvalidDataException("Downloaded file integrity failed");}
   }
   // The journal is written only after every planned file is in place. Check later reads its
   // version for the rollback test.
   var local=new{version=Current.version,displayVersion=Current.displayVersion,verified=DateTime.UtcNow.ToString("o")};Integrity.AtomicBytes(Path.Combine(Root,".rensarel-release.json"),System.Text.Encoding.UTF8.GetBytes(Integrity.Json().Serialize(local)));Ready=true;Report("ready","",total,total);}
  }
  async Task Download(ReleaseFile file,string part,long completed,long total,CancellationToken token)
  {
   // A part longer than the expected size is discarded. A part of exactly the expected size is
   // kept as-is for Install to validate.
   if(File.Exists(part)&&new FileInfo(part).Length>file.size)File.Delete(part);long initial=File.Exists(part)?new FileInfo(part).Length:0;if(initial==file.size&&File.Exists(part))return;
   using(var request=new HttpRequestMessage(HttpMethod.Get,file.url)){if(initial>0)request.Headers.Range=new System.Net.Http.Headers.RangeHeaderValue(initial,null);
   using(var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false)){
    // On resume, a 200 response means the server sent the whole file, so the write restarts from
    // zero. A 206 response must match the request exactly: with 400 of 1000 bytes on disk, the
    // range must be 400–999 of 1000.
    if(response.StatusCode==HttpStatusCode.OK)initial=0;else if(response.StatusCode==HttpStatusCode.PartialContent&&initial>0){var range=response.Content.Headers.ContentRange;if(range==null||range.From!=initial||range.Length!=file.size||range.To!=file.size-1)throw new InvalidDataException("Invalid resume range");}else throw new HttpRequestException("File download failed: "+(int)response.StatusCode);
    // In the same example, Content-Length must be 600.
    if(response.Content.Headers.ContentLength.HasValue&&response.Content.Headers.ContentLength.Value!=file.size-initial)throw new InvalidDataException("Incorrect download length");
    // Progress is reported at most about every 100 ms. Flush(true) forces the part to disk, and a
    // short stream leaves the part in place so the next call can resume.
    Integrity.RejectReparse(part);using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))using(var output=new FileStream(part,initial==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.None,131072,true)){var buffer=new byte[131072];long written=initial;int read;var watch=Stopwatch.StartNew();while((read=await input.ReadAsync(buffer,0,buffer.Length,token).ConfigureAwait(false))>0){if(written+read>file.size)throw new InvalidDataException("Download exceeds expected size");await output.WriteAsync(buffer,0,read,token).ConfigureAwait(false);written+=read;if(watch.ElapsedMilliseconds>100){Report("download",file.path,completed+written,total);watch.Restart();}}await output.FlushAsync(token).ConfigureAwait(false);output.Flush(true);if(written!=file.size)throw new IOException("Incomplete download; retry to resume");}
   }}
  }
  public void Launch()
  {
   if(!Ready||Current==null)throw new InvalidOperationException("Client not ready");string lockPath=Path.Combine(Root,".rensarel-update.lock");Integrity.RejectReparse(lockPath);using(var exclusive=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
   // The executable is held open with read-only sharing while its size and digest are rechecked
   // and the process starts, so it cannot be rewritten in between. A mismatch clears Ready.
   var item=Current.files.Find(x=>x.path==Current.entry);string exe=Integrity.Target(Root,Current.entry);using(var stream=new FileStream(exe,FileMode.Open,FileAccess.Read,FileShare.Read)){ if(stream.Length!=item.size||Integrity.FileDigest(exe)!=item.sha256){Ready=false;throw new InvalidDataException("Executable changed");}using(var process=startGame(new ProcessStartInfo(exe){WorkingDirectory=Root,UseShellExecute=true,Verb="open"})){if(process==null)throw new IOException("GAME_START_FAILED");}}}
  }
 }
}
