using Core.Network;

namespace Ralvirix.Core
{
    public class RalvirixTcpProvider : TcpProvider
    {
        /// <summary>
        /// The port the embedded app listens on.
        /// </summary>
        public const int Port = 9102;

        public RalvirixTcpProvider(ElraNo terminal) : base(terminal, Port)
        {
        }
    }
}
