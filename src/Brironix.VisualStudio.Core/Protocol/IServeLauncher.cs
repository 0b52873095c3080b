/*
 * The port through which the client starts the engine. The default one runs a real process;
 * tests hand in their own.
 */
namespace Brironix.VisualStudio.Core.Protocol
{
    public interface IServeLauncher
    {
        /// <summary>Sobe o engine e devolve a conexão com ele; falhas saem como exceção.</summary>
        IServeConnection Launch(ServeLaunchSpec spec);
    }
}
