/*
 * Registers the extension's two menu commands with the shell: open the Brironix window (View >
 * Other Windows and the Tools menu) and ask about the selection (the code editor's context menu).
 * The ids match BrironixPackage.vsct; each handler hands its work to the package off the click.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

namespace Brironix.VisualStudio.Commands
{
    internal static class BrironixCommands
    {
        // Ids iguais aos do .vsct (IDSymbol no guidBrironixCmdSet).
        public const int ShowBrironixId = 0x0100;
        public const int AskAboutSelectionId = 0x0101;

        public static async Task InitializeAsync(BrironixPackage package)
        {
            await package.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
            if (!(await package.GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService commands))
                return;

            commands.AddCommand(new MenuCommand(
                (s, e) => package.JoinableTaskFactory.RunAsync(package.ShowBrironixAsync).FileAndForget("brironix/comando/abrir"),
                new CommandID(PackageGuids.CmdSet, ShowBrironixId)));
            commands.AddCommand(new MenuCommand(
                (s, e) => package.JoinableTaskFactory.RunAsync(package.AskAboutSelectionAsync).FileAndForget("brironix/comando/selecao"),
                new CommandID(PackageGuids.CmdSet, AskAboutSelectionId)));
        }
    }
}
