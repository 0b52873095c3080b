/*
 * What happened to the editor buffer after the engine wrote its file.
 */
namespace Brironix.VisualStudio.Core.Bridge
{
    public enum ReloadOutcome
    {
        /// <summary>O arquivo não estava aberto.</summary>
        NotOpen,
        Reloaded,
        /// <summary>O buffer tinha alterações não salvas e ficou como estava.</summary>
        SkippedDirty,
        Failed,
    }
}
