/*
 * Defines a settings page whose values the IDE persists: the confirmation mode, the helper path
 * and the reply language. It raises Applied only when the user applies changes, so the controller
 * can react.
 */
using System.ComponentModel;
using Brironix.VisualStudio.Core.Bridge;
using Microsoft.VisualStudio.Shell;

namespace Brironix.VisualStudio.Services
{
    // Página de opções guardada pelo próprio Visual Studio (Ferramentas > Opções > Brironix).
    public sealed class BrironixOptionsPage : DialogPage
    {
        [Category("Confirmação")]
        [DisplayName("Modo de confirmação de escrita")]
        [Description("Confirm: toda escrita pergunta. EditWithoutAsking: escrita SEM conflito com o editor é aprovada sozinha; com conflito, pergunta sempre. É memória de confirmação do Visual Studio — a política continua sendo a da organização.")]
        public ConfirmationMode Mode { get; set; }

        [Category("Binário")]
        [DisplayName("Caminho do binário")]
        [Description("Caminho de um brironix.exe específico. Vazio: %LOCALAPPDATA%\\Programs\\Brironix, depois o PATH. Preenchido, é o ÚNICO usado (se não servir, a extensão avisa e não procura outro).")]
        public string BinaryPath { get; set; } = string.Empty;

        [Category("Idioma")]
        [DisplayName("Idioma das respostas")]
        [Description("pt, en ou es.")]
        public string Lang { get; set; } = "pt";

        public event System.EventHandler? Applied;

        protected override void OnApply(PageApplyEventArgs e)
        {
            base.OnApply(e);
            // Applied fires only for ApplyKind.Apply, after the base class has stored the values;
            // other apply kinds raise nothing.
            if (e.ApplyBehavior == ApplyKind.Apply)
                Applied?.Invoke(this, System.EventArgs.Empty);
        }
    }
}
