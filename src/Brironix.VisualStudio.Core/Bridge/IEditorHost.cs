/*
 * The editor port of the router: the IDE captures context, shows diffs, reports and saves or
 * discards buffers, and reloads files the engine wrote.
 */
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Context;
using Brironix.VisualStudio.Core.Editing;
using Brironix.VisualStudio.Core.Protocol;

namespace Brironix.VisualStudio.Core.Bridge
{
    public interface IEditorHost
    {
        /// <summary>Arquivo ativo, seleção e abas abertas neste momento.</summary>
        Task<EditorContextSnapshot> CaptureContextAsync();

        /// <summary>Abre o diff do pedido <paramref name="requestId"/>.</summary>
        Task ShowDiffAsync(DiffPreview preview, string requestId);

        Task<EditorBufferSnapshot> GetBufferAsync(string path);

        /// <summary>Salva o buffer; false quando não deu.</summary>
        Task<bool> SaveAsync(string path);

        /// <summary>Descarta as alterações não salvas; false quando não deu.</summary>
        Task<bool> DiscardChangesAsync(string path);

        /// <summary>Chamado antes de o engine escrever o arquivo.</summary>
        Task BeforeExternalWriteAsync(string path);

        /// <summary>Chamado depois da escrita: recarrega o buffer se ele estiver limpo.</summary>
        Task<ReloadOutcome> AfterExternalWriteAsync(string path);

        /// <summary>Pasta da solução ou da pasta aberta; null quando não há.</summary>
        Task<string> GetWorkspaceFolderAsync();
    }
}
