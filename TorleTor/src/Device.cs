using System;

namespace TorleTor
{
    /// <summary>
    /// Device.VirtualMembers.cs holds the members; the connection field, SetConnection and SetProtocol that stood here are
    /// Hardware's, shared with the readers and sensors.
    /// </summary>
    public partial class Device
    {
    }
}
