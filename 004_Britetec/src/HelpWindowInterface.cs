namespace Britetec
{
    /// <summary> Interface that all HelpWindows must implement. </summary>
    public interface HelpWindowInterface
    {
        /// <summary>
        /// Each implementing help window returns the text it shows here.
        /// </summary>
        string GetHelpText();
    }
}
