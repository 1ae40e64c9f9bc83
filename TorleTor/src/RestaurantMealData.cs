namespace TorleTor
{
    /// <summary>
    /// A meal of a restaurant clock's day: its name, the three foods and two desserts it offers, and when it is
    /// served ("HH:MM"; empty is 00:00).
    /// </summary>
    public class RestaurantMealData
    {
        public string MealName { get; set; }
        public string Food1Name { get; set; }
        public string Food2Name { get; set; }
        public string Food3Name { get; set; }
        public string Dessert1Name { get; set; }
        public string Dessert2Name { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
    }
}
