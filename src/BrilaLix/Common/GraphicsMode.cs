namespace BrilaLix.Common
{
    /// <summary>
    /// Graphics mode values as stored in InstallerProperties.GLMode; OpenGL is the compatibility
    /// mode.
    /// </summary>
    public enum GraphicsMode
    {
        OpenGL = 2
    }
}
