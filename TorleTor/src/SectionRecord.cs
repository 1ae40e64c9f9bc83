namespace TorleTor
{
    /// <summary>
    /// The section (department) a person added to the clock belongs to.
    /// </summary>
    public class SectionRecord
    {
        public string Name { get; set; }
    }
}
