namespace TorleTor
{
    /// <summary>
    /// How the barcode reader gives the ID (BarcodeMode parameter).
    /// </summary>
    public enum BarcodeMode
    {
        Numeric = 0,
        Text = 1
    }
}
