namespace TorleTor
{
    /// <summary>
    /// A card that a restaurant clock lets eat, and the meals (1 to 5) it may take. A card made from its number alone,
    /// as a plain valid-card list gives it, may take every meal.
    /// </summary>
    public class RestaurantValidList
    {
        public RestaurantValidList(string cardNo)
        {
            CardNo = cardNo;
            HasMeal1Access = HasMeal2Access = HasMeal3Access = HasMeal4Access = HasMeal5Access = true;
        }

        public string CardNo { get; set; }
        public bool HasMeal1Access { get; set; }
        public bool HasMeal2Access { get; set; }
        public bool HasMeal3Access { get; set; }
        public bool HasMeal4Access { get; set; }
        public bool HasMeal5Access { get; set; }
    }
}
