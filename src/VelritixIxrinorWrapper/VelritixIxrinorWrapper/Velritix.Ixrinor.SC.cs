using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SpaceClaim.Api.V5;

namespace Velritix.Ixrinor
{
    [Guid("72CBC9E6-CA75-48d7-BA24-25E79E3FEC6F")]
    [ProgId("Velritix.Ixrinor.SpaceClaim")]
    [ClassInterface(ClassInterfaceType.None)]
    public class SCWrapper : ISpaceClaim
    {
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);

        // Load SC API and Open SC App
        public int RunSC()
        {
            // Talk to SC API
            Api.Initialize();

            // Start SpaceClaim -- When the application starts,
            // it loads the Wrapper Add-In
            Process proc = Application.Start(40000);
            if (proc == null)
                return 0;

            // Wait for SC to launch
            Window wnd = Application.MainWindow;

            // Robustly detect if the user closes the application
            proc.EnableRaisingEvents = true;
            // Exited is raised only because EnableRaisingEvents is set above; closing SpaceClaim
            // then ends this process's Windows Forms message loop.
            proc.Exited += delegate
            {
                System.Windows.Forms.Application.Exit();
            };

            return 0;
        }

        // Open a DMP text file
        public int OpenDocument(string file)
        {
            // Every call starts SpaceClaim before the path is written.
            RunSC();

            // Write the path/to/dmp file to a text file in Windows Temp directory
            string scFile = Path.GetTempPath() + "\\sc_file.txt";
            // StreamWriter overwrites any earlier sc_file.txt, and Close flushes it before the
            // command runs.
            TextWriter tw = new StreamWriter(scFile);
            tw.WriteLine(file);
            tw.Close();

            // Launch SC Command Line:  OpenFile
            Command command = Command.GetCommand("Velritix.Ixrinor.OpenFile");
            // A missing command is skipped silently.
            if (command != null)
            {
                command.Execute();
            }

            return 0;
        }
    }
}
