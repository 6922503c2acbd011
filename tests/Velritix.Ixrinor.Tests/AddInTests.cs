using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using SpaceClaim.Api.V5;
using SpaceClaim.Api.V5.Geometry;
using SpaceClaim.Api.V5.Modeler;
using Xunit;
using Application = SpaceClaim.Api.V5.Application;
using Point = SpaceClaim.Api.V5.Geometry.Point;

namespace Velritix.Ixrinor.Tests
{
    // The host, its commands and the temp folder's sc_file.txt are shared: xunit.runner.json runs these one at a time.
    public class AddInTests
    {
        const string ExportId = "Velritix.Ixrinor.RedsExport";
        const string SaveId = "Velritix.Ixrinor.RedsExportAs";
        /// <summary>
        /// Expected text of the mapping for Frame below, row by row: unit axes with the translation
        /// 1 2 3, Frame's origin, in the fourth column.
        /// </summary>
        const string Matrix = "1 0 0 1 0 1 0 2 0 0 1 3 0 0 0 1";
        /// <summary>
        /// Built with the same expression as the example program, so both read the file the add-in
        /// leaves.
        /// </summary>
        static readonly string ScFile = Path.GetTempPath() + "\\sc_file.txt";
        static readonly Frame Frame = new Frame(new Point(1, 2, 3), Direction.DirX, Direction.DirY);
        static readonly Interval Unit = new Interval(0, 1);
        /// <summary>
        /// Order 2, with knots 0 and 1 each of multiplicity 2, shared by the test curve and both
        /// directions of the test surface.
        /// </summary>
        static readonly NurbsData Knots = new NurbsData(2, new Knot(0, 2), new Knot(1, 2));

        #region helpers
        static string WriteDocument(params string[] lines)
        {
            // A new temp file name on each call, so no two tests read the same document.
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        // Starts the host, which loads the add-in through its manifest, and opens a stand-in document.
        static Window Open(params string[] lines)
        {
            Application.Start(40000);
            // Single throws unless opening gave exactly one window.
            return Document.Open(WriteDocument(lines), false).Single();
        }

        // Presses Export, closes the window, and reads the export file that sc_file.txt names.
        static string[] Export(Window window)
        {
            try
            {
                Command.GetCommand(ExportId).Execute();
            }
            finally
            {
                // In a finally block, so a failing command still closes its window before the next
                // test reuses the shared host.
                window.Close();
            }
            return File.ReadAllLines(File.ReadAllLines(ScFile)[0]);
        }

        // Executes the command; a file dialog that it shows gets the file name typed into its file-name field, then
        // is accepted or cancelled. Answers whether a dialog was shown.
        static bool ExecuteAnswering(string commandId, string fileName, bool accept)
        {
            bool shown = false;
            // Execute blocks while the modal dialog runs its own message loop, and Idle fires
            // inside that loop, so this handler can fill in the dialog and close it; the shown
            // flag makes it act only once.
            EventHandler idle = (sender, e) =>
            {
                // The most recently opened form is taken to be the dialog; with no form open, the
                // handler does nothing.
                Form dialog = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault();
                if (dialog == null || shown)
                    return;
                shown = true;
                dialog.ActiveControl.Text = fileName;
                ((Button)(accept ? dialog.AcceptButton : dialog.CancelButton)).PerformClick();
            };
            System.Windows.Forms.Application.Idle += idle;
            try
            {
                Command.GetCommand(commandId).Execute();
            }
            finally
            {
                // Unsubscribed in finally, so a later dialog is never answered with this call's
                // file name.
                System.Windows.Forms.Application.Idle -= idle;
            }
            // Stays false when the command opened no form, which is what the no-window test relies
            // on.
            return shown;
        }

        // The records' names, each run of one name as NAME*COUNT.
        static string Runs(IEnumerable<string> lines)
        {
            var runs = new List<KeyValuePair<string, int>>();
            // A record's name is its first space-separated word.
            foreach (string name in lines.Select(line => line.Split(' ')[0]))
            {
                if (runs.Count > 0 && runs.Last().Key == name)
                    runs[runs.Count - 1] = new KeyValuePair<string, int>(name, runs.Last().Value + 1);
                else
                    runs.Add(new KeyValuePair<string, int>(name, 1));
            }
            // For example, records writeVertex, writeVertex, writeLine give "writeVertex*2
            // writeLine".
            return string.Join(" ", runs.Select(run => run.Value == 1 ? run.Key : run.Key + "*" + run.Value));
        }
        #endregion

        #region jobs
        [Fact]
        public void LoadingTheAddInRegistersEveryCommandThatItsRibbonNames()
        {
            var addIn = new AddIn();
            // Connect and Initialize run before GetCustomUI, then every command attribute in the
            // ribbon XML is collected in document order.
            Assert.True(addIn.Connect());
            addIn.Initialize();
            string[] ids = XDocument.Parse(addIn.GetCustomUI()).Descendants().Attributes("command").Select(a => a.Value).ToArray();

            Assert.Equal(new[] { "Velritix.Ixrinor.RibbonTab", ExportId, SaveId }, ids);
            Assert.All(ids, id => Assert.NotNull(Command.GetCommand(id)));
            Assert.Equal("Export", Command.GetCommand(ExportId).Text);
            Assert.Equal("Save", Command.GetCommand(SaveId).Text);
            Assert.NotNull(Command.GetCommand(ExportId).Image);
            Assert.NotNull(Command.GetCommand(SaveId).Image);
        }

        [Fact]
        public void ExportWritesEachBodyAndLeavesTheExportAndDocumentPathsForIxrinor()
        {
            // Two bodies with the same name; the second is written as Block_1. The colour packs as
            // 200 + 80·256 + 40·65536 = 2642120, as the writeBasicSet check below expects.
            Window window = Open("box Block 0 0 0 1 1 2 color 200 80 40", "box Block 1 0 0 2 1 2");
            string[] lines = Export(window);

            Assert.Equal(window.Document.Path, File.ReadAllLines(ScFile)[1]);
            string face = " writeSurfacesCount writeData writeLoopsCount writeCoedgeCount writeCoedge*4 writePlane";
            // One block gives 8 vertices, 12 lines, then 6 faces, each with one loop of 4 coedges,
            // then the shell, lump and solid records. The mesh and model records come once, after
            // all bodies.
            string block = "writeBasicSet writeVertexCount writeVertex*8 writeLine*12" + string.Concat(Enumerable.Repeat(face, 6)) +
                " writeShellsCount writeCofacesCount writeCoface*6 writeLumpsCount writeShellCount writeShell writeSolidCount writeLumpCount writeLump";
            Assert.Equal(block + " " + block + " writeMeshParams writeModelParams", Runs(lines));
            Assert.Equal(new[] { "writeBasicSet Block 2642120", "writeBasicSet Block_1 12247994" }, lines.Where(l => l.StartsWith("writeBasicSet")));
            // Vertex numbering continues across bodies: the first block takes v_0 to v_7, so the
            // second block's vertices start at v_8.
            Assert.Contains("writeVertex v_8 Block_1 1 0 0", lines);
            Assert.Contains("writeVertex v_14 Block_1 2 1 2", lines);
            Assert.Equal("writeMeshParams 3", lines[lines.Length - 2]);
            Assert.StartsWith("writeModelParams mm ", lines.Last());
            Assert.EndsWith(" 1000 0 3", lines.Last());
        }

        [Fact]
        public void SaveWritesTheExportToTheFileNamedInItsDialog_AndCancelWritesNothing()
        {
            // Fresh Guid names, so no file left from an earlier run can decide the File.Exists
            // check.
            string saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".reds");
            string cancelled = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".reds");
            Window window = Open("box Block 0 0 0 1 1 1");
            try
            {
                Assert.True(ExecuteAnswering(SaveId, saved, true));
                // Still true: a dialog was shown, even though it was cancelled.
                Assert.True(ExecuteAnswering(SaveId, cancelled, false));
            }
            finally
            {
                window.Close();
            }

            Assert.Contains("writeBasicSet Block 12247994", File.ReadAllLines(saved));
            Assert.False(File.Exists(cancelled));
        }

        [Fact]
        public void OpenDocumentThroughTheWrapperExportsTheFileAndClosesItsWindow()
        {
            string path = WriteDocument("box Block 0 0 0 1 1 1");
            // The wrapper opens, exports and closes in one call; the test neither starts the host
            // nor presses a command.
            new SCWrapper().OpenDocument(path);

            string[] scFile = File.ReadAllLines(ScFile);
            Assert.Equal(path, scFile[1]);
            Assert.Contains("writeBasicSet Block 12247994", File.ReadAllLines(scFile[0]));
            Assert.Null(Window.ActiveWindow);
        }

        [Fact]
        public void WithNoWindowOpenExportAndSaveRunNothing()
        {
            Application.Start(40000);
            // Deleted first, so only a file written by these commands could make the final check
            // fail.
            File.Delete(ScFile);

            Command.GetCommand(ExportId).Execute();
            // False means Save showed no dialog at all.
            Assert.False(ExecuteAnswering(SaveId, "unused.reds", false));
            Assert.False(File.Exists(ScFile));
        }
        #endregion

        #region rules
        [Fact]
        public void EachCurveKindReachesItsWriter_AndAReversedFaceListsItsCoedgesBackwards()
        {
            // Vertex i sits at x = i, so each v_N in the records matches its index here.
            Vertex[] v = Enumerable.Range(0, 10).Select(i => new Vertex(new Point(i, 0, 0))).ToArray();
            var spline = new NurbsCurve(Knots, new ControlPoint(new Point(0, 0, 0), 1), new ControlPoint(new Point(1, 1, 0), 0.5));
            // One edge per curve kind. The circle at index 1 starts and ends on one vertex; the
            // one at index 2 is a reversed circle between two vertices and is expected as
            // writeArc, with its vertices swapped. The procedural curve is expected to be written
            // as the NURBS it wraps.
            Edge[] edges =
            {
                new Edge(new Line(v[0].Position, Direction.DirX), v[0], v[1], Unit),
                new Edge(new Circle(Frame, 0.5), v[2], v[2], Unit),
                new Edge(new Circle(Frame, 0.5), v[3], v[4], Unit, true),
                new Edge(new Ellipse(Frame, 2, 1), v[5], v[6], Unit),
                new Edge(spline, v[7], v[8], Unit),
                new Edge(new ProceduralCurve(spline), v[8], v[9], Unit),
            };
            // The face is reversed while every fin is not.
            var face = new Face(new Plane(Frame), new BoxUV(Unit, Unit), true, new Loop(edges.Select(e => new Fin(e, false)).ToArray()));
            Window window = Open();
            // Open with no lines gives an empty document, so this body is the only one exported.
            DesignBody body = DesignBody.Create(window.Document.MainPart, "Kinds", new Body(new Shell(face)));
            string[] lines = Export(window);

            Func<int, string> id = i => body.GetDesignEdge(edges[i]).ExportIdentifier;
            // Skip(12) passes writeBasicSet, writeVertexCount and the ten writeVertex records.
            Assert.Equal(new[]
            {
                $"writeLine c_0 Kinds {id(0)} v_0 v_1",
                $"writeCircle c_1 Kinds {id(1)} 0.5 1 2 3 {Matrix} v_2 v_2",
                $"writeArc c_2 Kinds {id(2)} 0.5 1 2 3 v_4 v_3 {Matrix}",
                $"writeEllipse c_3 Kinds {id(3)} 1 2 1 2 3 {Matrix} v_5 v_6",
                $"writeNurbsCurve c_4 Kinds {id(4)} 2 2 4 1 0 0 1 1 0 0 0 1 1 0 1 0.5 v_7 v_8",
                $"writeNurbsCurve c_5 Kinds {id(5)} 2 2 4 1 0 0 1 1 0 0 0 1 1 0 1 0.5 v_8 v_9",
            }, lines.Skip(12).Take(6));
            // The reversed face lists its coedges from c_5 back to c_0, with flag 1 on each except
            // c_2, the fin on the reversed edge, which gets 0.
            Assert.Equal(new[] { "c_5 1", "c_4 1", "c_3 1", "c_2 0", "c_1 1", "c_0 1" },
                lines.Where(l => l.StartsWith("writeCoedge ")).Select(l => l.Substring("writeCoedge ".Length)));
        }

        [Fact]
        public void EachSurfaceKindReachesItsWriter()
        {
            var points = new ControlPoint[2, 2];
            for (int u = 0; u < 2; u++)
            {
                for (int v = 0; v < 2; v++)
                {
                    // A 2×2 grid on the corners of the unit square, each with weight 1.
                    points[u, v] = new ControlPoint(new Point(u, v, 0), 1);
                }
            }
            var spline = new NurbsSurface(Knots, Knots, points);
            Surface[] surfaces = { new Sphere(Frame, 0.5), new Cylinder(Frame, 0.5), new Cone(Frame, 0.5, 0.25), new Torus(Frame, 2, 1), spline, new ProceduralSurface(spline) };
            Window window = Open();
            // Each face is given no loops, so no edges or vertices are written.
            DesignBody.Create(window.Document.MainPart, "Kinds", new Body(new Shell(surfaces.Select(s => new Face(s, new BoxUV(Unit, Unit), false)).ToArray())));
            string[] lines = Export(window);

            string nurbs = "writeSurface 2 2 2 2 4 4 0 0 0 1 1 0 0 1 1 0 0 0 1 0 0 0 1 0 1 1 0 1 1 1 1";
            // With writeData and writeLoopsCount filtered out, Skip(2) passes writeBasicSet and
            // writeVertexCount. The first number of writeSurfacesCount runs from 1 for the sphere
            // to 4 for the torus, and is 0 for both the NURBS surface and the procedural one,
            // which is written as the NURBS it wraps.
            Assert.Equal(new[]
            {
                "writeSurfacesCount 1 1", $"writeSphere 0.5 1 2 3 {Matrix}",
                "writeSurfacesCount 2 1", $"writeCylinder 0.5 1 2 3 0 0 1 {Matrix}",
                "writeSurfacesCount 3 1", $"writeCone 0.5 1 2 3 0 0 1 0.25 {Matrix}",
                "writeSurfacesCount 4 1", $"writeTorus 1 2 {Matrix}",
                "writeSurfacesCount 0 1", nurbs,
                "writeSurfacesCount 0 1", nurbs,
            }, lines.Where(l => !l.StartsWith("writeData") && !l.StartsWith("writeLoopsCount")).Skip(2).Take(12));
        }

        [Fact]
        public void HiddenBodiesAreLeftOut_AndAComponentsBodyIsWrittenWherePlacedInTheDefaultColour()
        {
            // A hidden body in the main part, then a component Lid placed 0 0 5 away, holding
            // Plate.
            Window window = Open("box Hidden 0 0 0 1 1 1 hidden", "component Lid 0 0 5", "box Plate 0 0 0 1 1 1", "end");
            IPart lid = window.Document.MainPart.Components.Single().Content;
            string[] lines = Export(window);

            Assert.Equal(new[] { "writeBasicSet Plate 12247994" }, lines.Where(l => l.StartsWith("writeBasicSet")));
            // Plate's corners are moved by the component offset: (0,0,0) becomes (0,0,5), and
            // (1,1,1) becomes (1,1,6).
            Assert.Contains("writeVertex v_0 Plate 0 0 5", lines);
            Assert.Contains("writeVertex v_6 Plate 1 1 6", lines);
            // After export, the component's master part still holds exactly its one body.
            Assert.Single(lid.Master.DesignBodies);
        }

        [Fact]
        public void ADocumentWithNoBodyWritesNoRecords()
        {
            // A document with only a comment gives an empty export file, without even the mesh and
            // model records.
            Assert.Empty(Export(Open("# no bodies")));
        }
        #endregion
    }
}
