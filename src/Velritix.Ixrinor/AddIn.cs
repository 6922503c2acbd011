/*
 * Exports the visible bodies of the active SpaceClaim document through a native writer library.
 * Each body is written as vertices, edge curves, and face surfaces with their loops; closed bodies
 * also get shells, a lump and a solid, and mesh and model parameters follow. The stages run in a
 * fixed order because each later stage looks up names that an earlier stage stored. The Dump and
 * write helpers read the current body, edge, face and identifier from static fields, so they work
 * only when called from the dispatchers that set those fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using SpaceClaim.Api.V5;
using SpaceClaim.Api.V5.Extensibility;
using SpaceClaim.Api.V5.Geometry;
using SpaceClaim.Api.V5.Modeler;
using Application = SpaceClaim.Api.V5.Application;
using Frame = SpaceClaim.Api.V5.Geometry.Frame;
using Matrix = SpaceClaim.Api.V5.Geometry.Matrix;
using Point = SpaceClaim.Api.V5.Geometry.Point;

namespace Velritix.Ixrinor
{
    /// <summary>
    /// Add-in entry point whose export state is all static, so one export runs at a time and each
    /// run relies on Export resetting the counters and tables first.
    /// </summary>
    public class AddIn : AddInBase, IExtensibility, IRibbonExtensibility, ICommandExtensibility
    {

#region COM
        // Window message sent to the receiving application after an export.
        public const int WM_USER = 0x0400; // 1024 Dec

        /// <summary>
        /// Finds a top-level window by class name and title and returns 0 when none matches, which
        /// Export_Executing checks before signalling.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Posts the message to the window's queue and returns without waiting for the receiver to
        /// handle it.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern int PostMessage(int hWnd, int Msg, int wParam, int lParam);

        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern int SetFocus(int hWnd);
#endregion COM

#region Dll External Call
        /// <summary>
        /// Every writer entry point below appends to the file opened here, so the write calls only
        /// make sense between openFile and closeFile; the callers in this class ignore the returned
        /// values.
        /// </summary>
        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi, EntryPoint="openFile")]
        public static extern int openFile(string file);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi, EntryPoint="closeFile")]
        public static extern int closeFile();

        /// <summary>
        /// The first argument is a per-kind code chosen by the surface Dump methods (0 NURBS, 1
        /// sphere, 2 cylinder, 3 cone, 4 torus, 5 plane), and every caller here passes 1 as the
        /// second because each face is written on its own.
        /// </summary>
        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi, EntryPoint="writeSurfacesCount")]
        public static extern bool writeSurfacesCount(int type, int nfaces);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint="writeLoopsCount")]
        public static extern bool writeLoopsCount(int nloops);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeCoedgeCount")]
        public static extern bool writeCoedgeCount(int ncoedges);

        /// <summary>
        /// Called once per fin with the edge name read back from the edge's text attribute; rev is
        /// the combined orientation computed in writeFin.
        /// </summary>
        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeCoedge")]
        public static extern bool writeCoedge(string curve_name, bool rev);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeData")]
        public static extern bool writeData(string name, string family, string id);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeVertexCount")]
        public static extern bool writeVertexCount(int nvertex);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeVertex")]
        public static extern bool writeVertex(string name, string family, double x, double y, double z);

        /// <summary>
        /// The matrix arrays taken by the sphere, cone, cylinder, torus, circle, arc and ellipse
        /// writers are the 16 doubles laid out row by row by GetTransformationMatrix; origin and
        /// direction arrays hold x, y, z.
        /// </summary>
        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeSphere")]
        public static extern bool writeSphere(double radius, double[] origin, double[] matrix);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeCone")]
        public static extern bool writeCone(double radius, double[] origin, double[] dir, double angle, double[] matrix);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeCylinder")]
        public static extern bool writeCylinder(double radius, double[] origin, double[] dir, double[] matrix);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeTorus")]
        public static extern bool writeTorus(double minorRadius, double majorRadius, double[] matrix);

        /// <summary>
        /// writeCircle takes the matrix before the endpoint names, while writeArc takes it after
        /// them, so the arguments must follow each signature's own order.
        /// </summary>
        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi, EntryPoint="writeCircle")]
        public static extern bool writeCircle(string name, string family, string id, double radius, double[] origin, double[] matrix, string startPoint, string endPoint);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi, EntryPoint="writeArc")]
        public static extern bool writeArc(string name, string family, string id, double radius, double[] origin, string startPoint, string endPoint, double[] matrix);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeEllipse")]
        public static extern bool writeEllipse(string name, string family, string id, double minorRadius, double majorRadius, double[] origin, double[] matrix, string startPoint, string endPoint);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeLine")]
        public static extern bool writeLine(string name, string family, string id, string startPoint, string endPoint);

        /// <summary>
        /// knots is the expanded knot vector with one entry per multiplicity, control_points holds
        /// x, y, z for each point, and weights holds one value per point.
        /// </summary>
        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeNurbsCurve")]
        public static extern bool writeNurbsCurve(string name, string family, string id, int nCntrlPts, int order, int nKnots, bool rational, double[] knots, double[] control_points, double[] weights, string startPoint, string endPoint);

        /// <summary>
        /// Control points arrive with u varying fastest, as flattened by DumpNurbsSurface.
        /// </summary>
        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet=CharSet.Ansi, EntryPoint="writeSurface")]
        public static extern bool writeSurface(int nuPts, int nvPts, int uOrder, int vOrder, int nuKnots, int nvKnots, bool IsRational, double[] uKnots, double[] vKnots, double[] control_points, double[] weights);

        /// <summary>
        /// Takes 12 doubles, the x, y, z of the four corner points evaluated by DumpPlane.
        /// </summary>
        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writePlane")]
        public static extern bool writePlane(double[] vertices);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeBasicSet")]
        public static extern bool writeBasicSet(string name, int color);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeShellsCount")]
        public static extern bool writeShellsCount(int nshells);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeCofacesCount")]
        public static extern bool writeCofacesCount(string name, string family, int ncofaces);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeCoface")]
        public static extern bool writeCoface(string face_name, bool rev);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeLumpsCount")]
        public static extern bool writeLumpsCount(int nlumps);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeShellCount")]
        public static extern bool writeShellCount(string name, string family, int nshells);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeShell")]
        public static extern bool writeShell(string shell_name, bool rev);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeLumpCount")]
        public static extern bool writeLumpCount(string name, string family, int nlumps);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeLump")]
        public static extern bool writeLump(string lump_name, bool rev);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeSolidCount")]
        public static extern bool writeSolidCount(int nsolids);

        /// <summary>
        /// Receives the diagonal length of the box enclosing all exported bodies.
        /// </summary>
        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeMeshParams")]
        public static extern bool writeMeshParams(double diag);

        [DllImport("data_stream.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "writeModelParams")]
        public static extern bool writeModelParams(string units, string author, string created, string notes, double scale, double tolerance, double model_size);

#endregion Dll External Call

        /// <summary>
        /// Always reports a successful connection; no setup happens here.
        /// </summary>
        public bool Connect()
        {
            return true;
        }

        public void Disconnect()
        {
        }

        /// <summary>
        /// Creates the ribbon tab command first, then the Export, Save and OpenFile commands with
        /// their handlers.
        /// </summary>
        public void Initialize()
        {
            InitializeRibbonCommands();
            InitializeExport();
            InitializeOpenFile();
        }

        public string GetCustomUI()
        {
            // Returns the ribbon definition stored in the add-in's resources.
            return Resource.Ribbon;
        }

        static void InitializeRibbonCommands()
        {
            // Only labels the tab; this command gets no handlers.
            var command = Command.Create("Velritix.Ixrinor.RibbonTab");
            command.Text = "Ixrinor";
        }

        #region export
        const double PI = 3.14159265359;
        /// <summary>
        /// These hold the item currently being written so the Dump helpers can read it without
        /// parameters; they are overwritten for every edge and face.
        /// </summary>
        private static Face currentFace = null;
        private static Edge currentEdge = null;
        private static DesignBody currentBodyMaster = null;
        /// <summary>
        /// Counters are reset only at the start of Export, not per body, so the "v_", "c_", "s_",
        /// "shell_" and "lump_" names stay unique across one output file.
        /// </summary>
        private static int vertexCounter = 0;
        private static int curveCounter = 0;
        private static int surfaceCounter = 0;
        private static int shellCounter = 0;
        private static int lumpCounter = 0;
        private static ITrimmedCurve trimmedCurve = null;
        private static ITrimmedSurface trimmedSurface = null;
        /// <summary>
        /// Maps vertices, shells and bodies to their written names; ExportBodies clears it per
        /// body, so lookups only ever find items of the current body.
        /// </summary>
        private static Hashtable hashtable = null;
        /// <summary>
        /// Counts how many bodies have used each name, which drives the suffixes added in
        /// ExportBodies.
        /// </summary>
        private static Hashtable familyHashtable = null;
        private static string bodyName = null;
        private static Command exportCommand = null;
        private static Command saveAsCommand = null;
        private static Command openFileCommand = null;

        /// <summary>
        /// Union of the bounds of all exported bodies, feeding both the mesh parameters and the
        /// model size.
        /// </summary>
        private static Box boundingBox;
        /// <summary>
        /// Export identifier of the design edge or face being written; Write_ds_curves and
        /// Write_ds_surfaces set it before dispatching.
        /// </summary>
        private static string id;
        #endregion export

        private static void InitializeExport()
        {
            // Export writes to a temporary file and then signals the Ixrinor window; its Executed
            // handler does nothing.
            exportCommand = Command.Create("Velritix.Ixrinor.RedsExport");
            exportCommand.Text = "Export";
            exportCommand.Hint = "export to ixrinor";
            exportCommand.Image = Resource.Export;
            exportCommand.Updating += Export_Updating;
            exportCommand.Executing += Export_Executing;
            exportCommand.Executed += Export_Executed;
            exportCommand.Journal = false;

            // Save asks for a .reds path and writes there without signalling any other window.
            saveAsCommand = Command.Create("Velritix.Ixrinor.RedsExportAs");
            saveAsCommand.Text = "Save";
            saveAsCommand.Hint = "Writes out geometry details of the document in Reds format";
            saveAsCommand.Image = Resource.Export;
            saveAsCommand.Updating += SaveAs_Updating;
            saveAsCommand.Executing += SaveAs_Executing;
            saveAsCommand.Journal = false;
        }

        /// <summary>
        /// This command has no Updating handler, so its enabled state is never changed here.
        /// </summary>
        private static void InitializeOpenFile()
        {
            openFileCommand = Command.Create("Velritix.Ixrinor.OpenFile");
            openFileCommand.Executing += OpenFile_Executing;
            openFileCommand.Journal = false;
        }

        /// <summary>
        /// Reads the first line of sc_file.txt in the temp folder as a document path, opens that
        /// document, waits for it to load, runs the Export command, and then closes the windows it
        /// opened.
        /// </summary>
        private static void OpenFile_Executing(object sender, EventArgs e)
        {
            string scFile = Path.GetTempPath() + "\\sc_file.txt";
            TextReader objReader = new StreamReader(scFile);

            if (objReader != null)
            {
                String documentPath = objReader.ReadLine();
                objReader.Close();

                ICollection<Window> windows = Document.Open(documentPath, false);
                foreach (Window win in windows)
                {
                    // Polls every 100 ms until each opened document reports it is complete,
                    // blocking this thread so the export never starts on a partly loaded document.
                    while (!win.Document.IsComplete)
                    {
                        Thread.Sleep(100);
                    }
                }

                // Export reads Window.ActiveWindow, so this exports whichever window is active
                // after the open.
                exportCommand.Execute();

                // The opened windows are closed only after the export has returned.
                foreach (Window win in windows)
                {
                    win.Close();
                }
            }
        }

        static void Export_Updating(object sender, EventArgs e)
        {
            Command command = (Command)sender;
            // Disabled when no window is active, because Export reads the active window's
            // document.
            command.IsEnabled = Window.ActiveWindow != null;
        }

        static void SaveAs_Updating(object sender, EventArgs e)
        {
            Command command = (Command)sender;
            command.IsEnabled = Window.ActiveWindow != null;
        }

        static void SaveAs_Executing(object sender, EventArgs e)
        {
            // The dialog is shown through ExecuteWindowsFormsCode with the main window as its
            // owner.
            ExecuteWindowsFormsCode(delegate
            {
                using (var dialog = new SaveFileDialog())
                {
                    dialog.Filter = "Reds files (*.reds)|*.reds|All files (*.*)|*.*";
                    dialog.FilterIndex = 1;
                    dialog.RestoreDirectory = true;
                    // Cancelling the dialog leaves no file written.
                    if (dialog.ShowDialog(Application.MainWindow) != DialogResult.OK)
                        return;

                    Export(dialog.FileName);
                }
            });
        }

        static void Export_Executing(object sender, EventArgs e)
        {
            ExecuteWindowsFormsCode(delegate
               {
                    // GetTempFileName creates an empty, uniquely named file and returns its path;
                    // the export then writes into that file.
                    string tempFile = Path.GetTempFileName();
                    string scFile = Path.GetTempPath()+"\\sc_file.txt";

                    // sc_file.txt receives two lines: the export file path, then the document
                    // path, or "Untitled.scdoc" when the document has never been saved.
                    TextWriter objWriter = new StreamWriter(scFile);

                    if (objWriter == null) return;
                    objWriter.WriteLine(tempFile);

                    Document doc = Window.ActiveWindow.Document;
                    if (doc != null)
                    {
                        if (doc.Path.Length > 0)
                            objWriter.WriteLine(doc.Path);
                        else
                            objWriter.WriteLine("Untitled.scdoc");
                    }

                    // Closed before exporting, so the list file is complete on disk before the
                    // receiver is signalled.
                    objWriter.Close();

                    bool success = Export(tempFile);
                    if (!success) return;

                    // Signals only after a successful export, by finding a window with class
                    // "QWidget" and title "Ixrinor" and posting WM_USER with both parameters 0.
                    int ixrinorWindow = FindWindow("QWidget", "Ixrinor");
                    if (ixrinorWindow != 0)
                    {
                        SetFocus(ixrinorWindow);
                        PostMessage(ixrinorWindow, WM_USER, 0, 0);
                    }
            });
        }

        static void Export_Executed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Plain runtime type test used by the dispatchers, equivalent to the is operator.
        /// </summary>
        static bool IfType<T>(object obj) where T : class
        {
            return obj is T;
        }

        /// <summary>
        /// Runs one full export to filePath and returns whether any bodies were gathered.
        /// Exceptions are shown in a message box, and the finally block always restores the cursor
        /// and re-enables both commands.
        /// </summary>
        private static bool Export(string filePath)
        {
            bool success = false;
            try
            {
                exportCommand.IsEnabled = false;
                saveAsCommand.IsEnabled = false;
                Cursor.Current = Cursors.WaitCursor;

                // Resetting here makes every file's names start from 0; the tables are recreated
                // rather than cleared.
                vertexCounter = 0;
                curveCounter = 0;
                surfaceCounter = 0;
                shellCounter = 0;
                lumpCounter = 0;

                hashtable = new Hashtable();
                familyHashtable = new Hashtable();

                Document doc = Window.ActiveWindow.Document;
                if (doc == null)
                    return false;

                // The native writer must be opened before any write call. ExportPart writes every
                // body, and WriteModel appends the model parameters only when at least one body
                // was gathered.
                openFile(filePath);

                success = ExportPart(doc.MainPart);
                if (success)
                    WriteModel(doc);

                closeFile();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
                exportCommand.IsEnabled = true;
                saveAsCommand.IsEnabled = true;
            }
            return success;
        }

        /// <summary>
        /// Walks the part depth-first, adding the part's own bodies and then recursing into each
        /// component's content in order. A null part adds nothing, and content reached through
        /// several components is visited once per component.
        /// </summary>
        private static void GatherBodies(IPart part, List<IDesignBody> allBodies)
        {
            if (part != null)
            {
                foreach (IDesignBody designBody in part.DesignBodies)
                {
                    allBodies.Add(designBody);
                }

                // For each component, gather bodies recursively
                foreach (IComponent component in part.Components)
                {
                    GatherBodies(component.Content, allBodies);
                }
            }
        }

        /// <summary>
        /// Returns false without writing when the tree has no bodies. Otherwise it hands every body
        /// to ExportBodies, which skips hidden ones, and returns true even if all were hidden.
        /// </summary>
        static bool ExportPart(IPart mainPart)
        {
            List<IDesignBody> allBodies = new List<IDesignBody>();
            GatherBodies(mainPart, allBodies);

            if (allBodies.Count == 0) return false;
           
            ExportBodies(allBodies);

            return true;
        }

        /// <summary>
        /// Uses the object's own visibility in the active window's context when that is set, and
        /// otherwise the visibility of its master's layer.
        /// </summary>
        static bool IsVisible(IHasVisibility obj)
        {
            Window window = Window.ActiveWindow;
            IAppearanceContext context = window.SubjectMatter as IAppearanceContext;
            bool? isVisible = obj.IsVisible(context);

            return isVisible ?? obj.Master.Layer.IsVisible(context);
        }

        /// <summary>
        /// Builds a temporary body placed like the occurrence. It copies the master's shape, adds
        /// the copy to the parent's master part under the trimmed master name, and applies the
        /// inverse of TransformToMaster. ExportBodies deletes the copy after writing it.
        /// </summary>
        private static DesignBody CreateTransformedCopy(IDesignBody desBody)
        {
            DesignBody db = desBody.Master;
            Body body=db.Shape;
            Body new_transformed_body = body.CreateCopy();

            DesignBody new_copy_design_body = DesignBody.Create(desBody.Parent.Master,db.Name.Trim(), new_transformed_body);
            new_copy_design_body.Transform(desBody.TransformToMaster.Inverse);
            
            return new_copy_design_body;
        }


        /// <summary>
        /// Writes each visible body in the order vertices, curves, surfaces, shells, body. Curves
        /// read vertex names from hashtable, fins read edge attributes set by Write_ds_curves,
        /// shells read face attributes, and the lump reads shell names, so the order matters.
        /// </summary>
        static void ExportBodies(List<IDesignBody> allDesignBodies)
        {
            boundingBox = Box.Empty;
            // for each body visibly selected
            foreach (IDesignBody selectedBody in allDesignBodies)
            {
                
               
                if (!IsVisible(selectedBody))
                    continue;

                // Lookups are per body, while the counters keep running, so names continue from
                // the previous body.
                hashtable.Clear();

                currentBodyMaster = selectedBody.Master;
                bool remove = false;
                // A body reached through a component differs from its master, so it is written
                // through a transformed copy that carries the master's colour.
                if (!ReferenceEquals(selectedBody,currentBodyMaster))
                {
                    currentBodyMaster = CreateTransformedCopy(selectedBody);
                    currentBodyMaster.SetColor(null,selectedBody.Master.GetColor(null));
                    remove = true; //(so we can get rid of it after) 
                }

                int iColor = 0;
      
                // Colour comes from the body, else from its layer, else from the fixed RGB (186,
                // 227, 186). It is passed as a Win32 value packed as R + G*256 + B*65536, which is
                // 12247994 for the fallback.
                Color? clr = currentBodyMaster.GetColor(null) ??
                             currentBodyMaster.Layer.GetColor(null);

                if (clr==null)
                {
                    iColor = ColorTranslator.ToWin32(Color.FromArgb(186,227,186));
                }
                else
                {
                    iColor = ColorTranslator.ToWin32(clr.Value);
                }
                bodyName = currentBodyMaster.Name;

                // Repeated names get a suffix from the count of earlier uses: three bodies named
                // "Solid" are written as "Solid", "Solid_1" and "Solid_2", while the stored count
                // goes 1, 2, 3.
                if (familyHashtable.ContainsKey(bodyName))
                {
                     
                    int count = (int)familyHashtable[bodyName];
                    familyHashtable.Remove(bodyName);
                    familyHashtable.Add(bodyName, count + 1);
                    bodyName += "_" + count;
                }
                else
                    familyHashtable.Add(bodyName, 1);
                    
                // The identity matrix keeps the bounds in the body's own coordinates, which for a
                // transformed copy are already the occurrence's placement.
                Box bounds = currentBodyMaster.GetBoundingBox(Matrix.Identity);
                boundingBox |= bounds;

                // write out a basic set for each body
                writeBasicSet(bodyName, iColor);

                ICollection<Vertex> vertices = currentBodyMaster.Shape.Vertices;

                // The count precedes the vertex records, so the writer knows how many to expect.
                writeVertexCount(vertices.Count);

                // write out all vertices
                foreach (Vertex vertex in vertices)
                {
                    
                    writeVertex("v_" + vertexCounter, bodyName, vertex.Position.X, vertex.Position.Y, vertex.Position.Z);
                    
                    // A vertex already in the table keeps its first name, while the counter still
                    // advances, so that number is skipped.
                    try
                    {
                        hashtable.Add(vertex, "v_" + vertexCounter);
                    }
                    catch (ArgumentException)
                    {
                    }
                    vertexCounter++;
                }

                // gather body information from each edge, write curves
                foreach (Edge edge in currentBodyMaster.Shape.Edges)
                {
                    Write_ds_curves(edge);
                }

                // gather body information from each face, write surfaces
                foreach (Face face in currentBodyMaster.Shape.Faces)
                {
                    Write_ds_surfaces(face);
                }

                // Shell, lump and solid records are written only for closed bodies; open bodies
                // end after their faces.
                if (currentBodyMaster.Shape.IsClosed)
                {
                    foreach (Shell shell in currentBodyMaster.Shape.Shells)
                    {
                        writeShellsCount(currentBodyMaster.Shape.Shells.Count);
                        Write_ds_shells(shell);
                    }

                    Write_ds_body(currentBodyMaster);
                }

                // Removes the temporary copy created above from the document.
                if (remove)
                    currentBodyMaster.Delete();
            }
            // Written once after all bodies, and only when at least one visible body added bounds.
            if (!boundingBox.IsEmpty)
            {
                writeMeshParams(boundingBox.Size.Magnitude);
            }
        }
        /// <summary>
        /// Swaps two endpoint names in place for curves whose trimmed direction runs against the
        /// edge's vertex order.
        /// </summary>
        static void changeDirection(ref string v1, ref string v2)
        {
            string temp = v1;
            v1 = v2;
            v2 = temp;
        }

        /// <summary>
        /// Flattens the frame's mapping matrix row by row, so element (row, col) lands at index
        /// row*4+col; for example, (2, 3) goes to index 11.
        /// </summary>
        private static double[] GetTransformationMatrix(Frame frame)
        {
            Matrix m = Matrix.CreateMapping(frame);
            double[] matrix = new double[16];
            int ii = 0;
            for (int iRow = 0; iRow < 4; iRow++)
            {
                for (int iCol = 0; iCol < 4; iCol++)
                {
                    matrix[ii++] = m[iRow, iCol];
                }
            }
            return matrix;
        }

        /// <summary>
        /// Writes a circle edge as a full circle when the trimmed start and end points are equal,
        /// and otherwise as an arc. Both use the vertex names from hashtable and the name "c_" plus
        /// the counter, which Write_ds_curves then stores on the edge.
        /// </summary>
        private static void DumpCircle(Circle circle)
        {
            string familyName = bodyName;
            string name = "c_" + curveCounter;
            double[] origin = new double[3] { circle.Frame.Origin.X, circle.Frame.Origin.Y, circle.Frame.Origin.Z };

            Vertex startVertex = currentEdge.StartVertex;
            Vertex endVertex = currentEdge.EndVertex;

            String startPoint = hashtable[startVertex].ToString();
            String endPoint = hashtable[endVertex].ToString();

            // When the trimmed curve is reversed, the endpoint names are swapped so that start and
            // end follow the trimmed direction.
            if (trimmedCurve.IsReversed)
                changeDirection(ref startPoint, ref endPoint);

            double[] matrix = GetTransformationMatrix(circle.Frame);
            
            if (trimmedCurve.StartPoint == trimmedCurve.EndPoint)
                writeCircle(name, familyName, id, circle.Radius, origin, matrix, startPoint, endPoint);
            else
                writeArc(name, familyName, id, circle.Radius, origin, startPoint, endPoint, matrix);
        }

        /// <summary>
        /// Ellipses always go out as a single record with both endpoint names, whether or not the
        /// ends coincide.
        /// </summary>
        private static void DumpEllipse(Ellipse ellipse)
        {
            string familyName = bodyName;
            string name = "c_" + curveCounter;
            double[] origin = new double[3] { ellipse.Frame.Origin.X, ellipse.Frame.Origin.Y, ellipse.Frame.Origin.Z };

            double[] matrix = GetTransformationMatrix(ellipse.Frame);

            Vertex startVertex = currentEdge.StartVertex;
            Vertex endVertex = currentEdge.EndVertex;

            string startPoint = hashtable[startVertex].ToString();
            string endPoint = hashtable[endVertex].ToString();

            if (trimmedCurve.IsReversed)
                changeDirection(ref startPoint, ref endPoint);

            writeEllipse(name, familyName, id, ellipse.MinorRadius, ellipse.MajorRadius, origin, matrix, startPoint, endPoint);
        }

        /// <summary>
        /// Lines carry no geometry beyond the two endpoint names; the positions come from the
        /// vertex records written earlier.
        /// </summary>
        private static void DumpLine(Line line)
        {
            string familyName = bodyName;
            string name = "c_" + curveCounter;

            Vertex startVertex = currentEdge.StartVertex;
            Vertex endVertex = currentEdge.EndVertex;

            String startPoint = hashtable[startVertex].ToString();
            String endPoint = hashtable[endVertex].ToString();

            if (trimmedCurve.IsReversed)
                changeDirection(ref startPoint, ref endPoint);

            writeLine(name, familyName, id, startPoint, endPoint);
        }

        /// <summary>
        /// Flattens the curve: control point ii lands at indices 3ii to 3ii+2 because count grows
        /// by 2 each step (ii=1 with count=2 gives 3, 4, 5). Weights are filled for rational and
        /// non-rational curves alike.
        /// </summary>
        private static void DumpNurbsCurve(NurbsCurve nurbsCurve)
        {
            string familyName = bodyName;
            string name = "c_" + curveCounter;
            double[] controlPoints = new double[nurbsCurve.ControlPoints.Length * 3];
            double[] weights = new double[nurbsCurve.ControlPoints.Length];
            int count = 0;
            for (int ii = 0; ii < nurbsCurve.ControlPoints.Length; ii++)
            {
                ControlPoint controlPoint = nurbsCurve.ControlPoints[ii];

                controlPoints[ii + count] = controlPoint.Position.X;
                controlPoints[ii + count + 1] = controlPoint.Position.Y;
                controlPoints[ii + count + 2] = controlPoint.Position.Z;

                weights[ii] = controlPoint.Weight;
                count += 2;
            }
            // Knots are stored with their multiplicities and expanded here, so knots 0 (x4) and 1
            // (x4) give numKnotPts 8 and the entries 0,0,0,0,1,1,1,1.
            int numKnotPts = 0;
            for (int ii = 0; ii < nurbsCurve.Data.Knots.Count; ii++)
            {
                Knot knot = nurbsCurve.Data.Knots[ii];
                numKnotPts += knot.Multiplicity;
            }

            double[] knots = new double[numKnotPts];

            count = 0;
            for (int ii = 0; ii < nurbsCurve.Data.Knots.Count; ii++)
            {
                Knot knot = nurbsCurve.Data.Knots[ii];
                for (int k = 0; k < knot.Multiplicity; k++)
                {
                    knots[count] = knot.Parameter;
                    count++;
                }
            }
            Vertex startVertex = currentEdge.StartVertex;
            Vertex endVertex = currentEdge.EndVertex;

            String startPoint = hashtable[startVertex].ToString();
            String endPoint = hashtable[endVertex].ToString();

            if (trimmedCurve.IsReversed)
                changeDirection(ref startPoint, ref endPoint);

            writeNurbsCurve(name, familyName, id, nurbsCurve.ControlPoints.Length, nurbsCurve.Data.Order, numKnotPts, nurbsCurve.IsRational, knots, controlPoints, weights, startPoint, endPoint);
        }

        /// <summary>
        /// Records the edge in currentEdge, trimmedCurve and id, then dispatches on its geometry
        /// type. The procedural test runs first, so such curves are converted to a spline over the
        /// edge's bounds.
        /// </summary>
        private static void Write_ds_curves(Edge edge)
        {
            trimmedCurve = edge;
            currentEdge = edge;
            Curve curve = edge.Geometry;
            DesignEdge designEdge = currentBodyMaster.GetDesignEdge(edge);

            id = designEdge.ExportIdentifier;

            ProceduralCurve procCurve = curve as ProceduralCurve;
            if (procCurve != null)
            {
                DumpNurbsCurve(procCurve.AsSpline(edge.Bounds));
            }
            else if (IfType<Line>(curve))
            {
                Line line = curve as Line;
                DumpLine(line);
            }
            else if (IfType<Ellipse>(curve))
            {
                Ellipse ellipse = curve as Ellipse;
                DumpEllipse(ellipse);
            }
            else if (IfType<Circle>(curve))
            {
                Circle circle = curve as Circle;
                DumpCircle(circle);
            }
            else if (IfType<NurbsCurve>(curve))
            {
                NurbsCurve nurbsCurve = curve as NurbsCurve;
                DumpNurbsCurve(nurbsCurve);
            }
            else
            {
                // Unknown geometry is reported and no curve is written, but the edge is still
                // tagged and the counter still advances.
                MessageBox.Show(String.Format("Unexpected case: unhandled Edge type : {0} .", edge.Geometry.GetType().ToString()));
            }

            // now that we've converted to a nurbs curve to fit the given exent, 
            // tag the actual edge with the matching nurbs.  Since we are only 
            // interested in closed bodies, assume that each edge will have a 
            // match from each direction and is not required to be done for each face
            designEdge.SetTextAttribute("Ixrinor", "c_" + curveCounter);

            // Incremented only after tagging, so the Dump call and the attribute share one name
            // and the next edge gets a new one.
            curveCounter++;
        }


        /// <summary>
        /// Mirrors Write_ds_curves for faces. Procedural surfaces are converted over the face's UV
        /// box, and a null conversion writes nothing while the face is still tagged and counted.
        /// </summary>
        private static void Write_ds_surfaces(Face face)
        {
            trimmedSurface = face;
            currentFace = face;
            Surface surface = face.Geometry;
            DesignFace designFace = currentBodyMaster.GetDesignFace(face);

            id = designFace.ExportIdentifier;

            ProceduralSurface procSurface = surface as ProceduralSurface;
            if (procSurface != null)
            {
                // the second parameter must be given to periodic surface  
                NurbsSurface nurbsSurf = procSurface.AsSpline(face.BoxUV);
                if (nurbsSurf != null)
                {
                    DumpNurbsSurface(nurbsSurf);
                }
            }

            else if (IfType<NurbsSurface>(surface))
            {
                NurbsSurface nurbsSurface = surface as NurbsSurface;
                DumpNurbsSurface(nurbsSurface);
            }
            else if (IfType<Sphere>(surface))
            {
                Sphere sphere = surface as Sphere;
                DumpSphere(sphere);
            }
            else if (IfType<Cylinder>(surface))
            {
                Cylinder cylinder = surface as Cylinder;
                DumpCylinder(cylinder);
            }
            else if (IfType<Cone>(surface))
            {
                Cone cone = surface as Cone;
                DumpCone(cone);
            }
            else if (IfType<Torus>(surface))
            {
                Torus torus = surface as Torus;
                DumpTorus(torus);
            }
            else if (IfType<Plane>(surface))
            {
                Plane plane = surface as Plane;
                DumpPlane(plane);
            }
            else
            {
                MessageBox.Show(String.Format("Unexpected case: unhandled surface type : {0} .", face.Geometry.GetType().ToString()));
            }

            // now that we've converted to a nurbs surface to fit the given exent, 
            // tag the actual face with the matching nurbs.  Since we are only 
            // interested in closed bodies, assume that each face will have a 
            // match from each direction and is not required to be done for each face
            designFace.SetTextAttribute("Ixrinor", "s_" + surfaceCounter);

            surfaceCounter++;
        }

        /// <summary>
        /// Writes one coedge using the edge name stored as a text attribute, with rev = fin
        /// reversal XOR edge reversal, inverted on reversed faces. For example, a reversed fin on
        /// an unreversed edge gives true, which becomes false on a reversed face.
        /// </summary>
        private static void writeFin(Fin fin,bool isFaceReverse)
        {
            string edgeName;

            DesignEdge designEdge = currentBodyMaster.GetDesignEdge(fin.Edge);
            designEdge.TryGetTextAttribute("Ixrinor", out edgeName);

            bool rev = fin.IsReversed ^ fin.Edge.IsReversed;
            if (isFaceReverse)
                rev = !rev;
            writeCoedge(edgeName, rev);
        }
        
 
        /// <summary>
        /// Writes the loop count, then for each loop its fin count and fins. On a reversed face the
        /// fins go through ReverseEnumerator over the collection cast to IList, so Loop.Fins must
        /// implement IList there.
        /// </summary>
        private static void writeSurfaceData(Face face)
        {
            ICollection<Loop> loops = face.Loops;
            writeLoopsCount(loops.Count);

            foreach (Loop loop in loops)
            {
                ICollection<Fin> fins = loop.Fins;

                writeCoedgeCount(fins.Count);
                if (face.IsReversed)
                {
                    foreach (Fin fin in new ReverseEnumerator((System.Collections.IList)fins))
                        writeFin(fin, true);
                }
                else
                {
                    foreach (Fin fin in fins)
                        writeFin(fin, false);
                }
            }
        }

        /// <summary>
        /// Writes the surface header: name "s_" plus the current counter, the body name as family,
        /// and the current face's id.
        /// </summary>
        private static void writeSurfaceEntityData()
        {
            string familyName = bodyName;
            string name = "s_" + surfaceCounter;
            writeData(name, familyName, id);
        }

        /// <summary>
        /// Each surface Dump method writes, in order, the count with its kind code, the entity
        /// data, the loops, and then the geometry record.
        /// </summary>
        private static void DumpNurbsSurface(NurbsSurface nurbsSurface)
        {
            writeSurfacesCount(0, 1);
            writeSurfaceEntityData();
            writeSurfaceData(currentFace);

            // Flattens the grid with u varying fastest, so point (ui, vi) starts at (vi*uiMax +
            // ui)*3; with uiMax 3, point (1, 2) starts at 21 and its weight sits at 7.
            double[] controlPoints = new double[nurbsSurface.ControlPoints.Length * 3];
            double[] wts = new double[nurbsSurface.ControlPoints.Length];
            // GetUpperBound gives the last index in each dimension, so adding 1 gives the point
            // counts in u and v.
            int uiMax = nurbsSurface.ControlPoints.GetUpperBound(0) + 1;
            int viMax = nurbsSurface.ControlPoints.GetUpperBound(1) + 1;

            int pointIndex = 0;
            int weightIndex = 0;
            for (int vi = 0; vi < viMax; vi++)
            {
                for (int ui = 0; ui < uiMax; ui++)
                {
                    ControlPoint controlPoint = nurbsSurface.ControlPoints[ui, vi];
                    controlPoints[pointIndex++] = controlPoint.Position.X;
                    controlPoints[pointIndex++] = controlPoint.Position.Y;
                    controlPoints[pointIndex++] = controlPoint.Position.Z;
                    wts[weightIndex++] = controlPoint.Weight;
                }
            }

            // Each direction's count sums the multiplicities, and the loops below expand the knots
            // as in DumpNurbsCurve.
            int numUKnots = 0;
            for (int ii = 0; ii < nurbsSurface.DataU.Knots.Count; ++ii)
            {
                Knot knot = nurbsSurface.DataU.Knots[ii];
                numUKnots += knot.Multiplicity;
            }
            int numVKnots = 0;
            for (int ii = 0; ii < nurbsSurface.DataV.Knots.Count; ++ii)
            {
                Knot knot = nurbsSurface.DataV.Knots[ii];
                numVKnots += knot.Multiplicity;
            }
            double[] uKnots = new double[numUKnots];
            int uKnotIndex = 0;
            for (int ii = 0; ii < nurbsSurface.DataU.Knots.Count; ++ii)
            {
                Knot knot = nurbsSurface.DataU.Knots[ii];
                for (int k = 0; k < knot.Multiplicity; ++k)
                {
                    uKnots[uKnotIndex] = knot.Parameter;
                    ++uKnotIndex;
                }
            }
            double[] vKnots = new double[numVKnots];
            int vKnotIndex = 0;
            for (int ii = 0; ii < nurbsSurface.DataV.Knots.Count; ++ii)
            {
                Knot knot = nurbsSurface.DataV.Knots[ii];
                for (int k = 0; k < knot.Multiplicity; ++k)
                {
                    vKnots[vKnotIndex] = knot.Parameter;
                    ++vKnotIndex;
                }
            }
            writeSurface(uiMax, viMax, nurbsSurface.DataU.Order, nurbsSurface.DataV.Order, numUKnots, numVKnots, nurbsSurface.IsRational, uKnots, vKnots, controlPoints, wts);
        }

        /// <summary>
        /// Describes the plane by four points evaluated at the corners of the face's UV box, in the
        /// order (umin,vmin), (umax,vmin), (umin,vmax), (umax,vmax). They bound the parameter box,
        /// not the trimmed outline.
        /// </summary>
        private static void DumpPlane(Plane plane)
        {
            writeSurfacesCount(5, 1);
            writeSurfaceEntityData();
            writeSurfaceData(currentFace);

            //*** write out the side of the face based on it's position to work out 
            //the U and V vectors 
            Point[] cornerPts = new Point[4];
            BoxUV boxUV = trimmedSurface.BoxUV;

            Interval rU = boxUV.RangeU;
            Interval rV = trimmedSurface.BoxUV.RangeV;

            SurfaceEvaluation uv = trimmedSurface.Geometry.Evaluate(PointUV.Create(rU.Min, rV.Min));
            cornerPts[0] = uv.Point;
            uv = trimmedSurface.Geometry.Evaluate(PointUV.Create(rU.Max, rV.Min));
            cornerPts[1] = uv.Point;
            uv = trimmedSurface.Geometry.Evaluate(PointUV.Create(rU.Min, rV.Max));
            cornerPts[2] = uv.Point;
            uv = trimmedSurface.Geometry.Evaluate(PointUV.Create(rU.Max, rV.Max));
            cornerPts[3] = uv.Point;

            double[] pts = new double[12];

            int j = 0;
            foreach (Point p in cornerPts)
            {
                pts[j++] = p.X;
                pts[j++] = p.Y;
                pts[j++] = p.Z;
            }
            writePlane(pts);
        }

        /// <summary>
        /// Writes the sphere's radius, frame origin and frame matrix.
        /// </summary>
        private static void DumpSphere(Sphere sphere)
        {
            writeSurfacesCount(1, 1);
            writeSurfaceEntityData();
            writeSurfaceData(currentFace);
     
            // form the transformation matrix from the tm
            double[] matrix = GetTransformationMatrix(sphere.Frame);

            double[] origin = new double[3] { sphere.Frame.Origin.X, sphere.Frame.Origin.Y, sphere.Frame.Origin.Z };

            // write out the sphere
            writeSphere(sphere.Radius, origin, matrix);
        }

        /// <summary>
        /// Takes the origin and direction from the cylinder's axis and the matrix from its frame.
        /// </summary>
        private static void DumpCylinder(Cylinder cylinder)
        {
            writeSurfacesCount(2, 1);
            writeSurfaceEntityData();
            writeSurfaceData(currentFace);
            
            // form the transformation matrix from the tm
            double[] matrix = GetTransformationMatrix(cylinder.Frame);

            double[] origin = new double[3] { cylinder.Axis.Origin.X, cylinder.Axis.Origin.Y, cylinder.Axis.Origin.Z };
            double[] dir = new double[3] { cylinder.Axis.Direction.X, cylinder.Axis.Direction.Y, cylinder.Axis.Direction.Z };
            writeCylinder(cylinder.Radius, origin, dir, matrix);
        }

        /// <summary>
        /// Like the cylinder, with the cone's half angle passed through unchanged.
        /// </summary>
        private static void DumpCone(Cone cone)
        {
            writeSurfacesCount(3, 1);
            writeSurfaceEntityData();
            writeSurfaceData(currentFace);
 
            // form the transformation matrix from the tm
            double[] matrix = GetTransformationMatrix(cone.Frame);

            double[] origin = new double[3] { cone.Axis.Origin.X, cone.Axis.Origin.Y, cone.Axis.Origin.Z };
            double[] dir = new double[3] { cone.Axis.Direction.X, cone.Axis.Direction.Y, cone.Axis.Direction.Z };
            writeCone(cone.Radius, origin, dir, cone.HalfAngle, matrix);
        }

        /// <summary>
        /// The torus passes only its radii and matrix, so its position travels in the matrix.
        /// </summary>
        private static void DumpTorus(Torus torus)
        {
            writeSurfacesCount(4, 1);
            writeSurfaceEntityData();
            writeSurfaceData(currentFace);
 
            // form the transformation matrix from the tm
            double[] matrix = GetTransformationMatrix(torus.Frame);

            writeTorus(torus.MinorRadius, torus.MajorRadius, matrix);
        }

        /// <summary>
        /// Writes a shell named "shell_" plus the counter, with its face count and each face by
        /// attribute name, flagged forward when the face is not reversed. It then stores the name
        /// so Write_ds_lump can list the shell.
        /// </summary>
        private static void Write_ds_shells(Shell shell)
        {
            writeCofacesCount("shell_" + shellCounter, bodyName, shell.Faces.Count);
           
            foreach (Face face in shell.Faces)
            {
                DesignFace designFace = currentBodyMaster.GetDesignFace(face);
                string faceName;
                designFace.TryGetTextAttribute("Ixrinor", out faceName);
                bool forward = !face.IsReversed;
                writeCoface(faceName, forward);
            }
            // save index for shell lookup in body
            hashtable.Add(shell, "shell_" + shellCounter);
            shellCounter++;
        }

        /// <summary>
        /// Writes one lump per body that lists every shell by its table name with the flag false.
        /// Every shell must already have been written by Write_ds_shells, or the lookup yields null
        /// and ToString throws.
        /// </summary>
        private static void Write_ds_lump(Body body)
        {
            writeLumpsCount(1);
            writeShellCount("lump_" + lumpCounter, bodyName, body.Shells.Count);

            foreach (Shell shell in body.Shells)
            {
                string shellName = hashtable[shell].ToString();
                bool forward = false;
                writeShell(shellName, forward);
            }
            // save index for body lookup in body
            hashtable.Add(body, "lump_" + lumpCounter);
            lumpCounter++;
        }

        /// <summary>
        /// Writes the lump, then a solid count of 1, then the solid's lump list named after the
        /// body, which holds the single lump found through the entry Write_ds_lump just added.
        /// </summary>
        private static void Write_ds_body(DesignBody body)
        {
            Write_ds_lump(body.Shape);
            writeSolidCount(1);

            writeLumpCount(bodyName, bodyName, 1);
            string lumpName = hashtable[body.Shape].ToString();
            bool forward = false;
            writeLump(lumpName, forward);
        }

        /// <summary>
        /// Appends document-level parameters after all bodies. These are the active window's length
        /// symbol and conversion factor, the author, the creation time as text, the description,
        /// tolerance 0, and the box diagonal, which is 0 when nothing visible was exported.
        /// </summary>
        private static void WriteModel(Document doc)
        {
            string units = Window.ActiveWindow.LengthSymbol;
            double scale = Window.ActiveWindow.LengthConversion;
            string author = doc.CoreProperties.Creator;
            string created = doc.CoreProperties.Created.ToString();
            string notes = doc.CoreProperties.Description;
            double tolerance = 0.0;

            double model_size = 0;
            if (!boundingBox.IsEmpty)
            {
                model_size = boundingBox.Size.Magnitude;
            }

            writeModelParams(units, author, created, notes, scale, tolerance, model_size);
        }
    }
}
