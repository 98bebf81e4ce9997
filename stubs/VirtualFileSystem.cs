// Stand-in for ABP's virtual file system options: keeps the embedded files of the added assemblies.
using System.Collections.Generic;
using Microsoft.Extensions.FileProviders;

namespace Volo.Abp.VirtualFileSystem;

public class AbpVirtualFileSystemOptions
{
    public VirtualFileSetList FileSets { get; } = new();
}

public class VirtualFileSetList : List<IFileProvider>
{
    public void AddEmbedded<T>()
    {
        Add(new EmbeddedFileProvider(typeof(T).Assembly));
    }
}
