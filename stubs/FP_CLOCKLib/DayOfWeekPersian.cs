// Stand-in for the outside library FP_CLOCKLib: the days of the Persian week, which the access controller sends as one
// digit, Saturday = 1 through Friday = 7.
namespace FP_CLOCKLib
{
    public enum DayOfWeekPersian
    {
        Saturday = 1,
        Sunday,
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday
    }
}
