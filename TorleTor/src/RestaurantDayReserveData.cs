namespace TorleTor
{
    /// <summary>
    /// A person's reserves for the two meals of one day of the week.
    /// </summary>
    public class RestaurantDayReserveData
    {
        public RestaurantMealReserveData Meal1 { get; } = new RestaurantMealReserveData();
        public RestaurantMealReserveData Meal2 { get; } = new RestaurantMealReserveData();
    }
}
