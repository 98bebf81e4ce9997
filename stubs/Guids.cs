// Stand-in for ABP's Guid generator.
using System;

namespace Volo.Abp.Guids;

public interface IGuidGenerator
{
    Guid Create();
}

public class GuidGenerator : IGuidGenerator
{
    public Guid Create()
    {
        return Guid.NewGuid();
    }
}
