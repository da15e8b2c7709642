using System.Text.Json;

namespace OSViewer.Ai
{
    /// <summary>Intended role for a configured model.</summary>
    public enum ModelUse
    {
        /// <summary>
        /// OneStep is zero, so default or unset values mean one-step use.
        /// </summary>
        OneStep,
        Speech,
        Translation
    }
}
