/*
 * Hardware contract: connect, check for records, read and advance records, then disconnect.
 */
namespace TorleTor
{
    public interface IHardware
    {
        bool IsEmpty();
        void NextRecord();
        Record GetRecord();
        void Connect();
        bool Connected { get; }
        void Disconnect();
    }
}
