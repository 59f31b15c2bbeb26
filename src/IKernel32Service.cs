/*
 * Exposes one Kernel32 processor-feature check through an interface.
 */
using PInvoke;
using static PInvoke.Kernel32;

public interface IKernel32Service
{
    bool IsProcessorFeaturePresent(ProcessorFeature feature);
}
