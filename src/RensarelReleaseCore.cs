/*
 * Checks a signed update manifest and writes its files to disk under fixed rules. Parse verifies
 * an RSA signature over the raw manifest bytes, decodes them as strict UTF-8 JSON into Release and
 * ReleaseFile, and then runs Validate against the given origin. Target turns a checked relative
 * path into an absolute path inside the install root. AtomicBytes writes data through a temporary
 * file that replaces or becomes the destination, and both refuse paths that cross reparse points.
 */
namespace GalleDex
{
 using System;
 using System.Collections.Generic;
 using System.IO;
 using System.Linq;
 using System.Security.Cryptography;
 using System.Text;
 using System.Text.RegularExpressions;
 using System.Web.Script.Serialization;

 /// <summary>
 /// One manifest entry: path is relative with '/' separators, url must be derived from sha256, and
 /// seed is accepted only for four configuration file names.
 /// </summary>
 public sealed class ReleaseFile
 {
  public string path { get; set; }
  public long size { get; set; }
  public string sha256 { get; set; }
  public string url { get; set; }
  public bool seed { get; set; }
 }

 public sealed class Release
 {
  public int schema { get; set; }
  public int version { get; set; }
  public string displayVersion { get; set; }
  public string entry { get; set; }
  public List<ReleaseFile> files { get; set; }
 }

 public sealed class UpdateProgress
 {
  public string Stage;
  public string File;
  public long Done;
  public long Total;
  public UpdateProgress(string stage, string file, long done, long total)
  { Stage=stage; File=file; Done=done; Total=total; }
 }

 public static class Integrity
 {
  public static string Digest(byte[] bytes)
  {
   using (SHA256 sha=SHA256.Create())
    return Hex(sha.ComputeHash(bytes));
  }

  public static string FileDigest(string path)
  {
   using (FileStream input=File.OpenRead(path))
   using (SHA256 sha=SHA256.Create())
    return Hex(sha.ComputeHash(input));
  }

  static string Hex(byte[] value)
  {
   // BitConverter yields "AB-CD" style text, so dropping dashes and lowercasing gives the "abcd"
   // form that Validate's digest pattern requires.
   return BitConverter.ToString(value).Replace("-","").ToLowerInvariant();
  }

  /// <summary>
  /// Caps JSON at 8*1024*1024 characters, matching the byte limit Parse checks first, and nesting
  /// at 30 levels.
  /// </summary>
  public static System.Web.Script.Serialization.JavaScriptSerializer Json()
  { return new JavaScriptSerializer { MaxJsonLength=8*1024*1024, RecursionLimit=30 }; }

  public static Release Parse(byte[] bytes,
   byte[] signature,string publicKey,string origin)
  {
   // Bad sizes are rejected before any key import or hashing happens.
   if (bytes.Length==0 || bytes.Length>8*1024*1024 || signature.Length!=384)
    throw new InvalidDataException("Manifest signature/size");
   using (RSACryptoServiceProvider rsa=new RSACryptoServiceProvider())
   {
    rsa.PersistKeyInCsp=false;
    rsa.FromXmlString(publicKey);
    // The signature covers the exact bytes decoded below, so changing any byte makes the manifest
    // fail here.
    if (!rsa.VerifyData(bytes,CryptoConfig.MapNameToOID("SHA256"),signature))
     throw new InvalidDataException("Untrusted update signature");
   }
   Release release=Json().Deserialize<Release>(
    new UTF8Encoding(false,true).GetString(bytes));
   Validate(release,origin);
   return release;
  }

  public static void Validate(Release release,string origin)
  {
   if (release==null || release.schema!=1 || release.version<161 ||
    release.entry!="Rensarel.exe" || release.files==null ||
    release.files.Count==0 || release.files.Count>20000)
    throw new InvalidDataException("Unsupported release");
   if (string.IsNullOrEmpty(release.displayVersion) ||
    !Regex.IsMatch(release.displayVersion,@"^[0-9A-Za-z. -]{1,40}$"))
    throw new InvalidDataException("Invalid version label");
   // Case-insensitive, so "Data/A.txt" and "data/a.txt" count as duplicates.
   HashSet<string> paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   long total=0; bool exe=false;
   foreach (ReleaseFile f in release.files)
   {
    if (f==null) throw new InvalidDataException("Missing file");
    ValidateRelative(f.path);
    if (!paths.Add(f.path))
     throw new InvalidDataException("Duplicate path");
    if (f.size<0 || f.size>4L*1024*1024*1024 ||
     !Regex.IsMatch(f.sha256 ?? "","^[a-f0-9]{64}$"))
     throw new InvalidDataException("Invalid file metadata");
    // The origin's trailing slashes are trimmed, so origin "x/" with digest d must give exactly
    // "x/client/blobs/d".
    string expected=origin.TrimEnd('/') +
     "/client/blobs/"+f.sha256;
    if (f.url!=expected) throw new InvalidDataException("Invalid download origin");
    if (f.seed && f.path!="metin2.cfg" && f.path!="locale.cfg" &&
     f.path!="rensarel_game_options.cfg" && f.path!="rensarel_qol.cfg")
     throw new InvalidDataException("Invalid preference seed");
    // The entry executable must be listed as a non-seed file with a nonzero size, and exe records
    // that it was found.
    if (f.path==release.entry)
    { if (f.seed || f.size==0) throw new InvalidDataException("Invalid executable"); exe=true; }
    // checked throws OverflowException instead of wrapping, and the running sum may not pass 32
    // GiB.
    total=checked(total+f.size);
    if (total>32L*1024*1024*1024)
     throw new InvalidDataException("Release too large");
   }
   if (!exe) throw new InvalidDataException("Executable absent");
   // For "a/b/c" this tests "a/b" and then "a". If either is also listed as a file, that name
   // would have to be both a file and a directory.
   foreach (string p in paths)
   { string parent=p;
    while (parent.Contains("/"))
    { parent=parent.Substring(0,parent.LastIndexOf('/'));
     if (paths.Contains(parent))
      throw new InvalidDataException("File/directory conflict"); } }
  }

  public static void ValidateRelative(string path)
  {
   if (string.IsNullOrEmpty(path) || path.Length>200 || path.StartsWith("/") ||
    path.Contains("\\") ||
    !Regex.IsMatch(path,@"^[A-Za-z0-9 _./()\-]+$"))
    throw new InvalidDataException("Invalid file path");
   foreach (string part in path.Split('/'))
   {
    // Empty segments catch "a//b" and a trailing slash. Segments ending in a space or dot, or
    // starting with ".rensarel" in any case, are refused.
    if (part.Length==0 || part=="." || part==".." || part.EndsWith(" ") ||
     part.EndsWith(".") ||
     part.StartsWith(".rensarel",StringComparison.OrdinalIgnoreCase))
     throw new InvalidDataException("Invalid path segment");
    // Only the text before the first dot is tested, so "con.txt" and "nul.tar.gz" both count as
    // reserved.
    string stem=part.Split('.')[0];
    if (Regex.IsMatch(stem,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$",
     RegexOptions.IgnoreCase))
     throw new InvalidDataException("Reserved filename");
   }
  }

  public static void RejectReparse(string path)
  {
   // Walks from the full path up to the root and inspects each component that exists.
   // GetDirectoryName returns null at the root, which ends the loop.
   string current=Path.GetFullPath(path);
   while (!string.IsNullOrEmpty(current))
   {
    if (File.Exists(current) || Directory.Exists(current))
    {
     FileAttributes attrs=File.GetAttributes(current);
     if ((attrs & FileAttributes.ReparsePoint)!=0)
      throw new IOException("Linked folders are not supported");
    }
    current=Path.GetDirectoryName(current);
   }
  }

  public static string Target(string root,string relative)
  {
   ValidateRelative(relative);
   string full=Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar));
   // The trailing separator stops root "C:\Game" from accepting "C:\GameX\file".
   string prefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
   string target=Path.GetFullPath(full);
   if (!target.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))
    throw new IOException("Outside installation folder");
   // The prefix test only compares strings and cannot see links, so the reparse check follows it.
   RejectReparse(target);
   return target;
  }

  public static void AtomicBytes(string path,byte[] data)
  {
   RejectReparse(path);
   Directory.CreateDirectory(Path.GetDirectoryName(path));
   // The temporary file sits beside the destination, so Replace or Move stays within one
   // directory.
   string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
   try {
    // CreateNew fails if the name already exists. Flush(true) pushes the data to disk before the
    // swap.
    using (FileStream output=new FileStream(tmp,FileMode.CreateNew,
     FileAccess.Write,FileShare.None))
    { output.Write(data,0,data.Length); output.Flush(true); }
    // Checked again because a link could appear between the first check and the write.
    RejectReparse(path);
    if (File.Exists(path)) File.Replace(tmp,path,null);
    else File.Move(tmp,path);
   } finally {
    // Removes a leftover temporary file after a failure. After success it has already been moved.
    if (File.Exists(tmp)) File.Delete(tmp);
   }
  }
 }
}
