namespace LibraryEditor2.Dialogs
{
    /// <summary>
    /// Record equality compares both Caption and Ext.
    /// </summary>
    public sealed record FileFormat(string Caption, string Ext)
    {
        /// <summary>
        /// Returns only Caption, so Ext never appears in the text form.
        /// </summary>
        public override string ToString()
        {
            return Caption;
        }
    }

}
