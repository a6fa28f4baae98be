namespace OPT1_Controls.Controls
{
    /// <summary>
    /// Derives from Xamarin.Forms.Entry and adds no members of its own.
    /// </summary>
    public class OPT1_Entry : Xamarin.Forms.Entry
    {
        /// <summary>
        /// Only calls the parameterless base Entry constructor.
        /// </summary>
        public OPT1_Entry() : base()
        {
        }
    }
}
