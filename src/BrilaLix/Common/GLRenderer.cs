/*
 * Renderer choices with fixed values, so a stored number keeps naming the same member.
 */
namespace BrilaLix.Common
{
    public enum GLRenderer
    {
        OpenGLES = 0,
        OPENGL = 1,
        DX11 = 2,
        VULKAN = 3,
        FallbackMode = 4
    }
}
