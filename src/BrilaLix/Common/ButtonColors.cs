namespace BrilaLix.Common
{
    /// <summary>
    /// Colour of a button in a CustomMessageWindow.
    /// </summary>
    public enum ButtonColors
    {
        Blue,
        Green,
        Grey,
        White
    }
}
