namespace BrilaLix.Common
{
    /// <summary>
    /// One graphics mode and renderer pair; also read from the cloud's "gl_settings_order".
    /// </summary>
    public class GlProperty
    {
        public GLMode Gl_mode { get; set; }
        public GLRenderer Gl_renderer { get; set; }
    }
}
