/*
 * Sends restaurant data to a clock device over the inherited connection: valid-card lists with
 * meal access masks, weekly reservation records, per-day meal menus, and the PC check answer for a
 * reservation. Card lists and weekly reservations become fixed-format hex strings, and both go out
 * through the base SendValidCards. Menus are sent as a command-and-acknowledge dialogue. It opens
 * with RSTW and the company name, then enters RSTW and the day id, then sends each meal's lines
 * with stepped acknowledgements. Displayed texts pass through PrepareString, which fixes their
 * width and applies the code-page and byte-order conversion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace TorleTor
{
    /// <summary>
    /// Uses the inherited _connection for command exchanges, and the base SendValidCards and
    /// SetPcCheck for the actual transfers.
    /// </summary>
    public class RestaurantClock : Clock
    {
        #region Constructors
        /// <summary>
        /// Only the connection is passed on; any other settings are left to the Clock base
        /// constructor.
        /// </summary>
        public RestaurantClock(Connection connection)
            : base(connection)
        {
        }

        /// <summary>
        /// Protocol, trtNumber and sensorProtocolType are passed to Clock unchanged.
        /// </summary>
        public RestaurantClock(Connection connection, ProtocolType protocol, int trtNumber, ProtocolType sensorProtocolType)
            : base(connection, protocol, trtNumber, sensorProtocolType)
        {
        }
        #endregion

        #region Privates
        private static string PrepareString(string data, int len)
        {
            // Text is cut or right-padded with spaces to exactly len characters before code-page
            // and byte-order conversion; a null data throws.
            string newString = (data.Length <= len) ? data.PadRight(len, ' ') : data.Substring(0, len);
            // Width is fixed before conversion, so len counts characters of the input text; for
            // example, "Rice" with len 9 becomes "Rice" plus five spaces before WinToIran and
            // HighLow run.
            newString = PCCheckFunctions.HighLow(PCCheckFunctions.WinToIran(newString),false);
            return newString;
        }

        /// <summary>
        /// Device day ids run from 1 for Sunday to 7 for Saturday, one more than the DayOfWeek
        /// value.
        /// </summary>
        private static int GetDayOfWeekId(DayOfWeek dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case DayOfWeek.Sunday:
                    return 1;
                case DayOfWeek.Monday:
                    return 2;
                case DayOfWeek.Tuesday:
                    return 3;
                case DayOfWeek.Wednesday:
                    return 4;
                case DayOfWeek.Thursday:
                    return 5;
                case DayOfWeek.Friday:
                    return 6;
                case DayOfWeek.Saturday:
                    return 7;
            }
            // Only reached for a value outside the seven named DayOfWeek members, such as an
            // integer cast to DayOfWeek.
            throw new ArgumentOutOfRangeException("dayOfWeek");
        }

        /// <summary>
        /// Maps 0 to 6 onto Sunday to Saturday, the same numbering DayOfWeek uses, so the weekly
        /// record can be walked in device order.
        /// </summary>
        private static DayOfWeek GetDayOfWeek(int i)
        {
            switch (i)
            {
                case 0:
                    return DayOfWeek.Sunday;
                case 1:
                    return DayOfWeek.Monday;
                case 2:
                    return DayOfWeek.Tuesday;
                case 3:
                    return DayOfWeek.Wednesday;
                case 4:
                    return DayOfWeek.Thursday;
                case 5:
                    return DayOfWeek.Friday;
                case 6:
                    return DayOfWeek.Saturday;
            }
            throw new ArgumentOutOfRangeException("dayOfWeek");
        }

        /// <summary>
        /// Record layout: card number left-padded with zeros to 8, meal-access mask and
        /// MaxRepeatCount as two hex digits each, then two hex bytes per day from Sunday to
        /// Saturday for Meal1 and Meal2.
        /// </summary>
        private static string ConvertPersonWeekReserveDataToString(RestaurantPersonWeekReserveData reserveData)
        {
            // 40 is the length with an 8-character card number: 8 + 2 + 2 + 7 days × 2 meals × 2
            // digits. PadLeft does not cut, so a longer CardNo makes the builder grow and
            // lengthens the record.
            StringBuilder line = new StringBuilder(40); // default length

            line.Append(reserveData.CardNo.PadLeft(8, '0'));
            // Access bits for Meal3 to Meal5 are encoded here, but the per-day bytes below cover
            // only Meal1 and Meal2.
            int mask = 0;
            mask |= (reserveData.HasMeal1Access) ? 1 : 0;
            mask |= (reserveData.HasMeal2Access) ? 2 : 0;
            mask |= (reserveData.HasMeal3Access) ? 4 : 0;
            mask |= (reserveData.HasMeal4Access) ? 8 : 0;
            mask |= (reserveData.HasMeal5Access) ? 16 : 0;
            // Meal access bits are 1 to 16 for meals 1 to 5, so Meal1 plus Meal3 gives 05.
            line.Append(string.Format("{0:X2}", mask).ToUpper());
            // MaxRepeatCount above 255 would give more than two digits and shift the rest of the
            // record.
            line.Append(string.Format("{0:X2}", reserveData.MaxRepeatCount).ToUpper());

            // Days are taken Sunday first, and the reserveData indexer supplies each day's Meal1
            // and Meal2 entries.
            for (int i = 0; i < 7; i++)
            {
                DayOfWeek dayOfWeek = GetDayOfWeek(i);
                mask = 0;
                // Per-meal byte: 0x80 limit repeat, 0x40 allow reserve, 0x20 dessert 2, 0x10
                // dessert 1, low bits food 1, 2 or 3; Food2 with dessert 1 gives 12.
                mask |= reserveData[dayOfWeek].Meal1.LimitCardRepeat ? 0x0080 : 0x0000;
                mask |= reserveData[dayOfWeek].Meal1.AllowReserve ? 0x0040 : 0x0000;
                mask |= reserveData[dayOfWeek].Meal1.Dessert2Reserved ? 0x0020 : 0x0000;
                mask |= reserveData[dayOfWeek].Meal1.Dessert1Reserved ? 0x0010 : 0x0000;
                // At most one food bit is set. A ReservedFood other than Food1, Food2 or Food3,
                // such as None, leaves the low bits zero.
                mask |= reserveData[dayOfWeek].Meal1.ReservedFood == ReservedFood.Food3 ? 0x0004 : 0;
                mask |= reserveData[dayOfWeek].Meal1.ReservedFood == ReservedFood.Food2 ? 0x0002 : 0;
                mask |= reserveData[dayOfWeek].Meal1.ReservedFood == ReservedFood.Food1 ? 0x0001 : 0;
                line.Append(string.Format("{0:X2}", mask).ToUpper());

                // Meal2 uses the same bit layout. If Meal1 has LimitCardRepeat with Food1 and
                // Meal2 has only AllowReserve, the day adds "81" then "40".
                mask = 0;
                mask |= reserveData[dayOfWeek].Meal2.LimitCardRepeat ? 0x0080 : 0x0000;
                mask |= reserveData[dayOfWeek].Meal2.AllowReserve ? 0x0040 : 0x0000;
                mask |= reserveData[dayOfWeek].Meal2.Dessert2Reserved ? 0x0020 : 0x0000;
                mask |= reserveData[dayOfWeek].Meal2.Dessert1Reserved ? 0x0010 : 0x0000;
                mask |= reserveData[dayOfWeek].Meal2.ReservedFood == ReservedFood.Food3 ? 0x0004 : 0;
                mask |= reserveData[dayOfWeek].Meal2.ReservedFood == ReservedFood.Food2 ? 0x0002 : 0;
                mask |= reserveData[dayOfWeek].Meal2.ReservedFood == ReservedFood.Food1 ? 0x0001 : 0;
                line.Append(string.Format("{0:X2}", mask).ToUpper());
            }

            return line.ToString();
        }
        #endregion

        #region Publics
        /// <summary>
        /// Wraps each plain card number in a RestaurantValidList and sends the list through the
        /// typed overload, so both paths share one encoding. The access flags are whatever that
        /// constructor sets.
        /// </summary>
        public override bool SendValidCards(List<string> validList)
        {
            if (validList == null)
                throw new ArgumentNullException("validList");
            // An empty list sends nothing and counts as success.
            if (validList.Count == 0)
                return true;

            var validCards = new List<RestaurantValidList>();
            foreach (var strCardNo in validList) 
                validCards.Add(new RestaurantValidList(strCardNo));

            return SendValidCards(validCards);
        }

        /// <summary>
        /// A null list throws. An empty list returns true without contacting the device.
        /// </summary>
        public bool SendValidCards(List<RestaurantValidList> validList)
        {
            if (validList == null)
                throw new ArgumentNullException("validList");
            if (validList.Count == 0)
                return true;

            // Example: card "123" with Meal1 and Meal2 access gives "00000123" + "03" =
            // "0000012303".
            var list = new List<string>(validList.Count);
            foreach (var personRestaurant in validList)
            {
                int mealAccessMask = 0;
                mealAccessMask |= (personRestaurant.HasMeal1Access) ? 1 : 0;
                mealAccessMask |= (personRestaurant.HasMeal2Access) ? 2 : 0;
                mealAccessMask |= (personRestaurant.HasMeal3Access) ? 4 : 0;
                mealAccessMask |= (personRestaurant.HasMeal4Access) ? 8 : 0;
                mealAccessMask |= (personRestaurant.HasMeal5Access) ? 16 : 0;

                // Each entry is the 8-digit card number followed by the two-hex-digit meal access
                // mask.
                list.Add(personRestaurant.CardNo.PadLeft(8, '0') + string.Format("{0:X2}", mealAccessMask).ToUpper());
            }

            // The encoded strings go out through the same base send the weekly reservation list
            // uses.
            return base.SendValidCards(list);
        }

        /// <summary>
        /// If RSTW or the company name is rejected, the method returns false at once without
        /// retrying. Only the day-and-meals part is repeated.
        /// </summary>
        public bool SendDayMealsData(RestaurantDayMealsData restaurantDayMealsData)
        {
            // RSTW must be acknowledged with OK before the company name is accepted.
            if (!_connection.SendCommandAndCheckResult("RSTW", "OK"))
                return false;

            Logger.Log(TraceEventType.Verbose, "Successfully transport clock to 'recieving Day Meals Data' in SendDayMealsData method,RestaurantClock class");
            // The company name is cut or padded to 29 characters after the "RF:" prefix.
            if (!_connection.SendCommandAndCheckResult("RF:" + PrepareString(restaurantDayMealsData.CompanyName, 29), "OK"))
                return false;

            Logger.Log(TraceEventType.Verbose, "Successfully Send CompanyName in SendDayMealsData method,RestaurantClock class");
            // Each attempt re-enters with RSTW and the day id before resending every meal, so a
            // partial failure restarts the whole day.
            for (int i = 0; i < _connection.RetryCount; i++)
            {
                // The || short-circuits, so RD is sent only after RSTW is acknowledged. The day id
                // comes from GetDayOfWeekId, so Wednesday sends "RD:4".
                if (
                    !_connection.SendCommandAndCheckResult("RSTW", "OK") ||
                    !_connection.SendCommandAndCheckResult("RD:" + (GetDayOfWeekId(restaurantDayMealsData.DayOfWeek)),
                        "OK"))
                    continue;

                // A failed meal line also moves on to the next attempt, which begins again with
                // RSTW.
                if (!SendMealsData(restaurantDayMealsData))
                    continue;

                Logger.Log(TraceEventType.Verbose, "Successfully Send DayMealsData in SendDayMealsData method,RestaurantClock class");
                return true;
            }

            // Reached when every attempt fails, and also with no attempt at all when RetryCount is
            // zero or negative.
            Logger.Log(TraceEventType.Error, "SendDayMealsData completed with error");
            return false;
        }

        /// <summary>
        /// Each meal i is sent as seven lines prefixed "R" plus its 1-based number. The first
        /// rejected line returns false and leaves the device mid-sequence; SendDayMealsData then
        /// restarts the day.
        /// </summary>
        private bool SendMealsData(RestaurantDayMealsData restaurantDayMealsData)
        {
            for (int i = 0; i < restaurantDayMealsData.MealsData.Length; i++)
            {
                // The device acknowledges each line with an increasing step number: S1 for the
                // meal name, S2 to S6 for the five food and dessert names, S7 for the times.
                int n = 1;
                // The meal name line expects "S1 OK".
                string expectation = string.Format("S{0} OK", n);

                string cmd = string.Format("R{0};{1}", i + 1,
                    PrepareString(restaurantDayMealsData.MealsData[i].MealName, 6));
                if (!_connection.SendCommandAndCheckResult(cmd, expectation))
                    return false;

                // Widths are 9 characters for the three food names and 6 for the two dessert
                // names, in the fixed order Food1, Food2, Food3, Dessert1, Dessert2.
                for (int j = 0; j < 5; j++)
                {
                    switch (j)
                    {
                        case 0:
                            cmd = string.Format("R{0};{1}", i + 1,
                                PrepareString(restaurantDayMealsData.MealsData[i].Food1Name, 9));
                            break;
                        case 1:
                            cmd = string.Format("R{0};{1}", i + 1,
                                PrepareString(restaurantDayMealsData.MealsData[i].Food2Name, 9));
                            break;
                        case 2:
                            cmd = string.Format("R{0};{1}", i + 1,
                                PrepareString(restaurantDayMealsData.MealsData[i].Food3Name, 9));
                            break;
                        case 3:
                            cmd = string.Format("R{0};{1}", i + 1,
                                PrepareString(restaurantDayMealsData.MealsData[i].Dessert1Name, 6));
                            break;
                        case 4:
                            cmd = string.Format("R{0};{1}", i + 1,
                                PrepareString(restaurantDayMealsData.MealsData[i].Dessert2Name, 6));
                            break;
                    }
                    // n is increased before each send, so the foods expect S2 to S4 and the
                    // desserts S5 and S6.
                    n++;
                    expectation = string.Format("S{0} OK", n);
                    if (!_connection.SendCommandAndCheckResult(cmd, expectation))
                        return false;
                }

                // n is now 7, the acknowledgement expected for the time line.
                n++;
                expectation = string.Format("S{0} OK", n);

                // Validate Times
                if (string.IsNullOrEmpty(restaurantDayMealsData.MealsData[i].StartTime))
                    restaurantDayMealsData.MealsData[i].StartTime = "00:00";
                // Defaults are written into restaurantDayMealsData.MealsData itself, so "00:00"
                // stays in the caller's data after the call.
                if (string.IsNullOrEmpty(restaurantDayMealsData.MealsData[i].EndTime))
                    restaurantDayMealsData.MealsData[i].EndTime = "00:00";
                // convert time to valid clock format (HHMM-HHMM) like: 1400-1600
                String timeSchedule =
                    restaurantDayMealsData.MealsData[i].StartTime.Substring(0, 2) +
                    restaurantDayMealsData.MealsData[i].StartTime.Substring(3, 2) + "-" +
                    restaurantDayMealsData.MealsData[i].EndTime.Substring(0, 2) +
                    restaurantDayMealsData.MealsData[i].EndTime.Substring(3, 2);

                // Times are read as HH:MM by position. For the second meal, "14:00" and "16:30"
                // send "R2;1400-1630". A non-empty time shorter than five characters makes
                // Substring throw.
                cmd = string.Format("R{0};{1}", i + 1, timeSchedule);
                if (!_connection.SendCommandAndCheckResult(cmd, expectation))
                    return false;
            }

            return true;
        }

        public bool SendWeekReserveList(List<RestaurantPersonWeekReserveData> weekReserveList)
        {
            // A null list throws here; an empty one still goes to the base send.
            var list = new List<string>(weekReserveList.Count);
            // Each person becomes one 40-character record, given an 8-digit card number, through
            // ConvertPersonWeekReserveDataToString.
            foreach (var reserveData in weekReserveList)
                list.Add(ConvertPersonWeekReserveDataToString(reserveData));
            return base.SendValidCards(list);
        }

        /// <summary>
        /// Builds the food-id byte for the device's answer to a reservation check and passes it to
        /// SetPcCheck.
        /// </summary>
        public bool SetReservePcCheck(bool isOk, string message1, string message2, ReserveData reserveData)
        {
            // Bit 0x40 is always set; when isOk is false, no food bits are added.
            byte foodIds = 0x40;
            if (isOk)
            {
                if (reserveData.AllowSelectFood)
                {
                    // Free selection enables all three foods, 0x47, and sends no dessert bits.
                    foodIds |= 0x07;
                }
                else
                {
                    // None adds nothing, leaving 0x40. Food2 with Dessert1 gives 0x52. A value
                    // outside these cases throws before anything is sent.
                    switch (reserveData.ReservedFood)
                    {
                        case ReservedFood.None:
                            foodIds |= 0x00;
                            break;
                        case ReservedFood.Food1:
                            foodIds |= 0x01;
                            break;
                        case ReservedFood.Food2:
                            foodIds |= 0x02;
                            break;
                        case ReservedFood.Food3:
                            foodIds |= 0x04;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    if (reserveData.Dessert1Reserved)
                        foodIds |= 0x10;
                    if (reserveData.Dessert2Reserved)
                        foodIds |= 0x20;
                }
            }
            // The fourth argument to SetPcCheck is always true here, whatever isOk and reserveData
            // hold.
            return SetPcCheck(isOk, message1, message2, true, foodIds);
        }
        #endregion

    }
}
