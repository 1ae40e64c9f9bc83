/*
 * Record direction codes; Enter takes the implicit value 1, between Exit (0) and None (2).
 */
namespace TorleTor
{
    public enum IOType
    {
        Exit = 0,
        Enter,
        None = 2,
        Error = 3,
        Repeated = 4,
		Vacation = 5,
		Mission = 6,
		
    }
}
