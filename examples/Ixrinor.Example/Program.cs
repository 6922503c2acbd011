using System;
using System.IO;
using SpaceClaim.Api.V5;

namespace Velritix.Ixrinor.Example
{
    // Does the part of the two hosts that don't run here: "open" is the Ixrinor application calling the COM
    // wrapper; "export" and "save" are a SpaceClaim user who opens a document and presses a ribbon button.
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 2 || Array.IndexOf(new[] { "open", "export", "save" }, args[0]) < 0)
            {
                Console.Error.WriteLine("usage: Ixrinor.Example.exe open|export|save DOCUMENT");
                return 2;
            }

            string document = Path.GetFullPath(args[1]);
            if (args[0] == "open")
            {
                new SCWrapper().OpenDocument(document);
            }
            else
            {
                Application.Start(40000);
                Document.Open(document, false);
                Command.GetCommand(args[0] == "export" ? "Velritix.Ixrinor.RedsExport" : "Velritix.Ixrinor.RedsExportAs").Execute();
            }

            if (args[0] != "save")
            {
                // The add-in leaves the export file's path and the document's path here.
                string[] lines = File.ReadAllLines(Path.GetTempPath() + "\\sc_file.txt");
                Console.WriteLine(string.Join(Environment.NewLine, lines));
                Console.Write(File.ReadAllText(lines[0]));
            }
            return 0;
        }
    }
}
