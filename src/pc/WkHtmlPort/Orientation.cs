namespace pc.WkHtmlPort
{
    /// <summary>
    /// PDF file print orientation options
    /// </summary>
    public enum Orientation : int
    {
        /// <summary>
        /// Orient page in a landscape way
        /// </summary>
        LANDSCAPE = 0,

        /// <summary>
        /// Orient the page in a portrait way
        /// </summary>
        PORTRAIT = 1
    }
}
