/*
 * The panel port of the router: one JSON message per call, in order.
 */
using System.Threading.Tasks;

namespace Brironix.VisualStudio.Core.Bridge
{
    public interface IUiChannel
    {
        Task PostAsync(string json);
    }
}
