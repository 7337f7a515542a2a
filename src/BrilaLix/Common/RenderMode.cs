/*
 * Render modes numbered from 1, so the default value 0 names no member.
 */
namespace BrilaLix.Common
{
    public enum RenderMode
    {
        Gles = 1,
        Dx = 2,
        Vulkan = 3
    }
}
