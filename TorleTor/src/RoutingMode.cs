/*
 * Routing roles: Server 0, ServerClient 1, Client 2.
 */
namespace TorleTor
{
    public enum RoutingMode
    {
        Server = 0,
        ServerClient = 1,
        Client = 2
    }
}
