namespace BrilaLix.Common
{
    /// <summary>
    /// The result of probing one GlProperty: whether it works and what the driver reported.
    /// </summary>
    public class GlPropertyData
    {
        public GlProperty glProperty;
        public bool supported;
        public string glRendererString = "";
        public string glVendor = "";
        public string glVersion = "";
    }
}
