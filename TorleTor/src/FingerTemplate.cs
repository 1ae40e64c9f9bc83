namespace TorleTor
{
    /// <summary>
    /// One finger of an EmployeeRecord: its two templates and, optionally, the scanned image.
    /// </summary>
    public class FingerTemplate
    {
        public int FingerIndex { get; set; }
        public int Quality { get; set; }
        public byte[] Template1 { get; set; }
        public byte[] Template2 { get; set; }
        public byte[] TemplateImage { get; set; }
    }
}
