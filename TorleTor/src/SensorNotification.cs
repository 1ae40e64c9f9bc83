/*
 * Sensor prompts numbered 0 to 2, given in the order of a punch cycle.
 */
namespace TorleTor
{
    public enum SensorNotification
    {
        PunchSensor = 0,
        GetYourHandAndPunchAgain = 1,
        GetYourHandFromSensor = 2
    }
}
