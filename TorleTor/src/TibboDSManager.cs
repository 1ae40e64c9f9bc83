/*
 * Discovers Tibbo DS devices over UDP by sending the one-character "X" echo command to port 32767,
 * either to a broadcast address or to one device. Each reply that TibboDS.TryPars accepts becomes
 * a TibboDS stamped with the sender's IP address. Both methods wait by polling the receive buffer
 * every 200 ms while pumping Windows Forms messages, and stop after ten empty polls, roughly two
 * seconds of silence. GetTibboDSState returns the first valid reply or null. ActiveDevices is a
 * lazy iterator, so nothing is sent until enumeration begins.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Text;
using System.Threading;

namespace TorleTor
{
    public class TibboDSManager
    {
        private const string BroadcastEchoCommand = "X";

        /// <summary>
        /// Ten polls of 200 ms give a silence window of about two seconds.
        /// </summary>
        private const int MaxRetryCout = 10;

        /// <summary>
        /// Returns an enumeration of all active TibboDS devices in the network
        /// </summary>
        /// <returns>Returns an enumeration of all active TibboDS devices in the network</returns>
        public static IEnumerable<TibboDS> ActiveDevices()
        {
            return ActiveDevices(IPAddress.Broadcast);
        }

        /// <summary>
        /// Gets status of TibboDS device
        /// </summary>
        /// <param name="ipAddress">TibboDS device ip address</param>
        /// <returns>TibboDS device status</returns>
        public static TibboDS GetTibboDSState(IPAddress ipAddress)
        {
            byte[] replyDatagram;
            var encoding = System.Text.Encoding.GetEncoding(1252);
            // EnableBroadcast lets the same send work when the address given is a broadcast
            // address.
            var udpClient = new UdpClient()
            {
                EnableBroadcast = true
            };
            var remoteEndPoint = new IPEndPoint(ipAddress, 32767);

            try
            {
                replyDatagram = encoding.GetBytes(BroadcastEchoCommand);
                udpClient.Send(replyDatagram, replyDatagram.Length, remoteEndPoint);

                int retryWaitingForReply = 0;

                // Unparsable replies do not end the loop; waiting starts over, and null is
                // returned only after a silent window.
                while (true)
                {
                    //Waiting for reply
                    retryWaitingForReply = 0;
                    while (udpClient.Available == 0)
                    {
                        if (udpClient.Available == 0)
                        {
                            retryWaitingForReply++;
                            if (retryWaitingForReply >= MaxRetryCout)
                            {
                                return null;
                            }
                        }

                        Thread.Sleep(200);
                        Application.DoEvents();
                    }

                    //Retrieve DSs
                    replyDatagram = udpClient.Receive(ref remoteEndPoint);
                    TibboDS tibboDS;
                    // Receive has overwritten remoteEndPoint with the sender, so the IP comes from
                    // the packet source, not from the datagram text.
                    if (TibboDS.TryPars(encoding.GetString(replyDatagram), out tibboDS))
                    {
                        tibboDS.IPAddress = remoteEndPoint.Address.ToString();
                        return tibboDS;
                    }

                    Application.DoEvents();
                }
            }
            catch
            {
                // Any socket or encoding error gives null, the same result as no reply.
                return null;
            }
        }

        /// <summary>
        /// Returns an enumeration of all active TibboDS devices in the network
        /// </summary>
        /// <param name="broadcastAddress">Broadcast Ip of the network</param>
        /// <returns>Returns an enumeration of all active TibboDS devices in the network</returns>
        public static IEnumerable<TibboDS> ActiveDevices(IPAddress broadcastAddress)
        {
            byte[] replyDatagram;
            var encoding = System.Text.Encoding.GetEncoding(1252);
            var udpClient = new UdpClient()
            {
                EnableBroadcast = true
            };
            var remoteEndPoint = new IPEndPoint(broadcastAddress, 32767);


            replyDatagram = encoding.GetBytes(BroadcastEchoCommand);
            // Runs on the first MoveNext, and exceptions from sending reach the code that
            // enumerates.
            udpClient.Send(replyDatagram, replyDatagram.Length, remoteEndPoint);

            int retryWaitingForReply = 0;

            while (true)
            {
                //Waiting for reply
                retryWaitingForReply = 0;
                while (udpClient.Available == 0)
                {
                    if (udpClient.Available == 0)
                    {
                        retryWaitingForReply++;
                        if (retryWaitingForReply >= MaxRetryCout)
                        {
                            // Ends the enumeration after about ten empty polls.
                            yield break;
                        }
                    }

                    Thread.Sleep(200);
                    Application.DoEvents();
                }

                //Retrieve DSs
                replyDatagram = udpClient.Receive(ref remoteEndPoint);
                TibboDS tibboDS;
                if (TibboDS.TryPars(encoding.GetString(replyDatagram), out tibboDS))
                {
                    tibboDS.IPAddress = remoteEndPoint.Address.ToString();
                    // Each valid reply is yielded as soon as it is parsed, and a device that
                    // answers twice is yielded twice.
                    yield return tibboDS;
                }
                
                Application.DoEvents();
            }
        }
    }
}
