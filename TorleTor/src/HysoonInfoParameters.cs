/*
 * Info parameter keys numbered 1 to 7, with each unset member taking the previous value plus one,
 * so Sendto is 7.
 */
namespace TorleTor
{
    public enum HysoonInfoParameters
    {
        Serialnumber = 1,
        BackupNumber,
        Code,
        Name,
        Web,
        Date,
        Sendto
    }
}
