namespace TorleTor
{
    /// <summary>
    /// How the barcode reader gives the ID (BarcodeMode parameter); the code names none of its values.
    /// </summary>
    public enum BarcodeMode
    {
    }
}
