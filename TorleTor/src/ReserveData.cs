namespace TorleTor
{
    /// <summary>
    /// What a person reserved for a meal: one food (or a free choice of the three) and the desserts.
    /// </summary>
    public class ReserveData
    {
        public bool AllowSelectFood { get; set; }
        public ReservedFood ReservedFood { get; set; }
        public bool Dessert1Reserved { get; set; }
        public bool Dessert2Reserved { get; set; }
    }
}
