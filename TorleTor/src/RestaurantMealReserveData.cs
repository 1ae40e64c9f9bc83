namespace TorleTor
{
    /// <summary>
    /// One meal of a person's day in the week reserve list: the reserve, whether reserving is allowed, and whether
    /// the clock limits how often the card is shown for it (RestaurantPersonWeekReserveData.MaxRepeatCount).
    /// </summary>
    public class RestaurantMealReserveData : ReserveData
    {
        public bool LimitCardRepeat { get; set; }
        public bool AllowReserve { get; set; }
    }
}
