/*
 * In/out modes numbered 0 to 5; each value is set explicitly.
 */
namespace TorleTor
{
    public enum InOutMode
    {
        On_duty = 0,
        Off_duty = 1,
        Check_out = 2,
        Check_out_back = 3,
        Overtime_check_in = 4,
        Overtime_check_out = 5
    }
}
