using System;

namespace TorleTor
{
    /// <summary>
    /// What a restaurant clock shows for one day of the week: the company's name and the day's meals.
    /// </summary>
    public class RestaurantDayMealsData
    {
        public string CompanyName { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
        public RestaurantMealData[] MealsData { get; set; }
    }
}
