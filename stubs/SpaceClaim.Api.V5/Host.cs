// Stand-in for SpaceClaim itself and its API (SpaceClaim.Api.V5): the host runs in the caller's process,
// without any window of its own, and loads the add-ins named by the *.Manifest.xml files beside this assembly.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using SpaceClaim.Api.V5.Extensibility;

namespace SpaceClaim.Api.V5
{
    public static class Api
    {
        public static void Initialize()
        {
        }
    }

    public static class Application
    {
        static Process process;

        public static Window MainWindow { get; } = new Window(null);

        public static Process Start(int timeout)
        {
            if (process != null)
                return process;
            process = Process.GetCurrentProcess();

            string folder = Path.GetDirectoryName(typeof(Application).Assembly.Location);
            foreach (string manifest in Directory.GetFiles(folder, "*.Manifest.xml"))
            {
                foreach (XElement addInElement in XDocument.Load(manifest).Root.Elements("AddIn"))
                {
                    Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, (string)addInElement.Attribute("assembly")));
                    var addIn = (IExtensibility)Activator.CreateInstance(assembly.GetType((string)addInElement.Attribute("typename"), true));
                    if (addIn.Connect() && addIn is ICommandExtensibility)
                        ((ICommandExtensibility)addIn).Initialize();
                }
            }
            return process;
        }
    }

    public class Command
    {
        static readonly Dictionary<string, Command> commands = new Dictionary<string, Command>();

        public static Command Create(string id)
        {
            var command = new Command();
            commands[id] = command;
            return command;
        }

        public static Command GetCommand(string id)
        {
            Command command;
            commands.TryGetValue(id, out command);
            return command;
        }

        public string Text { get; set; }
        public string Hint { get; set; }
        public Image Image { get; set; }
        public bool Journal { get; set; }
        public bool IsEnabled { get; set; } = true;

        public event EventHandler Updating;
        public event EventHandler Executing;
        public event EventHandler Executed;

        public void Execute()
        {
            Updating?.Invoke(this, EventArgs.Empty);
            if (!IsEnabled)
                return;
            Executing?.Invoke(this, EventArgs.Empty);
            Executed?.Invoke(this, EventArgs.Empty);
        }
    }

    // The stand-in shows nothing: its windows have no handle, which Windows Forms takes as no owner.
    public class Window : IWin32Window
    {
        static readonly List<Window> openWindows = new List<Window>();

        internal Window(Document document)
        {
            Document = document;
        }

        public static Window ActiveWindow => openWindows.LastOrDefault();
        public Document Document { get; }
        public Part SubjectMatter => Document.MainPart;
        /// <summary>
        /// Fixed to millimetres in this stub, whereas SpaceClaim reports the length unit chosen by
        /// the user.
        /// </summary>
        public string LengthSymbol => "mm";
        public double LengthConversion => 1000;
        public IntPtr Handle => IntPtr.Zero;

        internal static Window Open(Document document)
        {
            var window = new Window(document);
            openWindows.Add(window);
            return window;
        }

        public void Close()
        {
            openWindows.Remove(this);
        }
    }

    public class CoreProperties
    {
        public string Creator { get; set; }
        public DateTime Created { get; set; }
        public string Description { get; set; }
    }

    public class Document
    {
        Document(string path)
        {
            Path = path;
            CoreProperties = new CoreProperties { Creator = Environment.UserName, Created = File.GetLastWriteTime(path), Description = "" };
        }

        public string Path { get; }
        public bool IsComplete { get; private set; }
        public Part MainPart { get; } = new Part();
        public CoreProperties CoreProperties { get; }

        // Reads a stand-in document file (see DocumentFile) and shows it in a new active window.
        public static ICollection<Window> Open(string path, bool import)
        {
            var document = new Document(path);
            DocumentFile.Read(path, document.MainPart);
            document.IsComplete = true;
            return new[] { Window.Open(document) };
        }
    }
}

namespace SpaceClaim.Api.V5.Extensibility
{
    public interface IExtensibility
    {
        bool Connect();
        void Disconnect();
    }

    public interface ICommandExtensibility
    {
        void Initialize();
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI();
    }

    public abstract class AddInBase
    {
        protected static void ExecuteWindowsFormsCode(Action code)
        {
            // Runs the code at once on the calling thread in this stub, whereas SpaceClaim runs it
            // on its Windows Forms thread.
            code();
        }
    }
}
