/*
 * Reserved food choices: None is 0, then Food1 to Food3 take 1 to 3.
 */
namespace TorleTor
{
    public enum ReservedFood
    {
        None = 0,
        Food1,
        Food2,
        Food3
    }
}
