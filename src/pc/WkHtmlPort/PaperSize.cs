namespace pc.WkHtmlPort
{
    /// <summary>
    /// Page sizes by the names that wkhtmltopdf's --page-size takes
    /// </summary>
    public enum PaperSize
    {
        A4, A0, A1, A2, A3, A5, A6, A7, A8, A9,
        B0, B1, B2, B3, B4, B5, B6, B7, B8, B9, B10,
        C5E, Comm10E, DLE, Executive, Folio, Ledger, Legal, Letter, Tabloid
    }
}
