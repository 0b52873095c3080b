/*
 * Holds the package, command set, tool window and output pane identifiers as string constants for
 * attributes, and as parsed Guid values for runtime calls.
 */
using System;

namespace Brironix.VisualStudio
{
    // GUIDs do pacote e dos comandos.
    // Não invente GUID novo aqui nem em outro lugar: um comando registrado com GUID diferente do que o XML
    // declara não aparece no menu, e não dá erro nenhum. Se precisar criar um, crie no .vsct E aqui, igual.
    internal static class PackageGuids
    {
        public const string PackageString = "ec731c1e-94d0-42a6-86ae-f8f7bb7a57ff";
        public const string CmdSetString = "5d050151-8a50-42a2-b0fd-0df77fa98281";
        public const string ToolWindowString = "af3c8ada-a9a4-4e25-83e7-d69c3bfff5b3";
        public const string OutputPaneString = "002160d1-df4d-44ea-a557-8819370d19e1";

        /// <summary>
        /// These are parsed once, when the type is initialized, from the string constants above, so
        /// each pair of forms always holds the same value.
        /// </summary>
        public static readonly Guid Package = new Guid(PackageString);
        public static readonly Guid CmdSet = new Guid(CmdSetString);
        public static readonly Guid OutputPane = new Guid(OutputPaneString);
    }
}
