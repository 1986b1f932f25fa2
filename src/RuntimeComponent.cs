/*
 * Describes a runtime component by name, relative path, digest and launch arguments.
 */
namespace GalleDex {
public sealed class RuntimeComponent{public string Name,RelativePath,Digest,Arguments;public RuntimeComponent(string name,string path,string digest,string arguments){Name=name;RelativePath=path;Digest=digest;Arguments=arguments;}}
}
