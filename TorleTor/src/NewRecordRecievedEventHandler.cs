/*
 * Handler signature for a new record, giving the device, the record and a record count.
 */
namespace TorleTor
{
    public delegate void NewRecordRecievedEventHandler(Device sender,AccessControlRecord record,int recordCount);
}
