using System;

namespace TorleTor
{
    /// <summary>
    /// One line of a restaurant clock's week reserve list: a valid card and its meals, how often it may be shown for a
    /// meal (up to 255), and its reserves for each day of the week.
    /// </summary>
    public class RestaurantPersonWeekReserveData : RestaurantValidList
    {
        private readonly RestaurantDayReserveData[] _days = new RestaurantDayReserveData[7];

        public RestaurantPersonWeekReserveData(string cardNo)
            : base(cardNo)
        {
            for (int i = 0; i < _days.Length; i++)
                _days[i] = new RestaurantDayReserveData();
        }

        public int MaxRepeatCount { get; set; }

        public RestaurantDayReserveData this[DayOfWeek dayOfWeek]
        {
            get { return _days[(int)dayOfWeek]; }
        }
    }
}
