/*
 * Declares a connection factory type whose constructor and static ConnectTo have empty bodies.
 */
namespace Dalrarel.iXare.Core.Connections
{
    internal class ConnectionFactory
    {
        internal ConnectionFactory()
        {
        }

        internal static void ConnectTo()
        {
        }
    }
}
