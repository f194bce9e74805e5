/*
 * Checks the conversion utilities end to end: each test opens a workspace, builds a small drawing
 * (a 3-4 line and a unit-square polyface) or a hand-made input, runs one open, save, export or
 * convert call, and checks the entities, files or errors that come back. Most inputs are made by
 * saving that drawing as DXF and copying it under another extension, so files of different formats
 * share one content. Failing calls are checked through the errors the workspace collects.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using Xunit;

namespace vdxFcnv.Tests
{
    /// <summary>DWG, DXF, DGN, DWF, DAE, STEP and SVG through the converter library on vdxFcnv's Linux path.</summary>
    public class DrawingTests
    {
        /// <summary>
        /// The shared fixture: a line from (0,0) to (3,4), read back with z 0, and a polyface whose
        /// twelve doubles make four vertices of the unit square at z 0, with one face record 1, 2,
        /// 3, 4 and -1 for no colour or image.
        /// </summary>
        static vdDocument LinesAndPolyface(Workspace ws)
        {
            vdDocument document = ws.NewDocument();
            Workspace.Line(document, 0, 0, 3, 4);
            Workspace.Polyface(document, new double[] { 0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0 }, 1, 2, 3, 4, -1);
            return document;
        }

        /// <summary>
        /// The file always holds DXF content: the fixture is saved as source.dxf and copied to the
        /// given name, so only the extension differs. File.Copy without overwrite throws when the
        /// target exists, so each name can be used once per workspace.
        /// </summary>
        static string Drawing(Workspace ws, string name)
        {
            LinesAndPolyface(ws).SaveAs(ws.PathOf("source.dxf"));
            File.Copy(ws.PathOf("source.dxf"), ws.PathOf(name));
            return ws.PathOf(name);
        }

        /// <summary>
        /// Assert.Single fails on zero or several entities of a type. The face list is compared
        /// entry by entry with the record the fixture wrote, so a lost sign or a shifted index
        /// fails here.
        /// </summary>
        static void AssertLineAndPolyface(vdDocument document)
        {
            vdLine line = Assert.Single(Workspace.Entities<vdLine>(document));
            Assert.Equal("(0,0,0) (3,4,0)", Workspace.Points(new[] { line.StartPoint, line.EndPoint }));
            vdPolyface polyface = Assert.Single(Workspace.Entities<vdPolyface>(document));
            Assert.Equal(new[] { 1, 2, 3, 4, -1 }, polyface.FaceList);
        }

        [Fact]
        public void OpenDwg_of_a_dwg_and_of_a_dxf_fills_the_model()
        {
            using (Workspace ws = new Workspace())
            {
                foreach (string name in new[] { "drawing.dwg", "drawing.dxf" })
                {
                    vdDocument document = ws.NewDocument();
                    Assert.True(ConversionUtilities.OpenDwg(document, Drawing(ws, name)));
                    AssertLineAndPolyface(document);
                }
                Assert.Empty(ws.Errors);
            }
        }

        [Fact]
        public void OpenDwg_finishes_each_format_as_the_code_says()
        {
            using (Workspace ws = new Workspace())
            {
                vdDocument dgn = ws.NewDocument();
                Assert.True(ConversionUtilities.OpenDwg(dgn, Drawing(ws, "a.dgn")));
                // A DGN open leaves the printer name empty, while DWF and STEP opens set it to
                // Model.pdf.
                Assert.Equal("", dgn.Model.Printer.PrinterName);

                vdDocument dwf = ws.NewDocument();
                Assert.True(ConversionUtilities.OpenDwf(dwf, Drawing(ws, "a.dwf")));
                Assert.Equal("Model.pdf", dwf.Model.Printer.PrinterName);
                // a.dgn exists from the first step, so this checks that OpenDwf refuses it; moving
                // this line above that step would test a missing file instead.
                Assert.False(ConversionUtilities.OpenDwf(ws.NewDocument(), ws.PathOf("a.dgn")));

                foreach (string name in new[] { "a.step", "a.stp" })
                {
                    vdDocument document = ws.NewDocument();
                    Assert.True(ConversionUtilities.OpenDwg(document, Drawing(ws, name)));
                    AssertLineAndPolyface(document);
                    Assert.Equal("Model.pdf", document.Model.Printer.PrinterName);
                    Assert.Equal(VectorDraw.Render.vdRender.Mode.Render, document.Model.RenderMode);
                }
            }
        }

        [Fact]
        public void OpenDwg_of_a_file_that_is_not_a_drawing_answers_false_with_the_generic_error()
        {
            using (Workspace ws = new Workspace())
            {
                // Text content behind a .dwg name: the call must answer false and record the
                // generic error with the full path.
                string file = ws.Write("text.dwg", "not a drawing\n");

                Assert.False(ConversionUtilities.OpenDwg(ws.NewDocument(), file));

                Assert.Contains("vdDocument.Open: Error converting from " + file, ws.Errors);
            }
        }

        [Fact]
        public void SaveDwg_writes_what_OpenDwg_reads_back()
        {
            using (Workspace ws = new Workspace())
            {
                foreach (string name in new[] { "out.dwg", "out.dgn", "out.dwf" })
                {
                    // Each format is written from a fresh fixture and read into a new document, so
                    // nothing carries over between formats.
                    Assert.True(ConversionUtilities.SaveDwg(LinesAndPolyface(ws), ws.PathOf(name)));
                    vdDocument back = ws.NewDocument();
                    Assert.True(ConversionUtilities.OpenDwg(back, ws.PathOf(name)));
                    AssertLineAndPolyface(back);
                }
            }
        }

        [Fact]
        public void ExportSVG_DWF_writes_an_svg_that_strokes_the_lines_and_face_edges()
        {
            using (Workspace ws = new Workspace())
            {
                Assert.True(ConversionUtilities.ExportSVG_DWF(ws.PathOf("out.svg"), LinesAndPolyface(ws), null));

                XDocument svg = XDocument.Load(ws.PathOf("out.svg"));
                Assert.Equal("svg", svg.Root.Name.LocalName);
                // Joins every d attribute (an element without one adds an empty string) and counts
                // uppercase L: one for the line and four for the square's edges gives 5. A
                // lowercase l, or a Z closing the last edge, would change the count.
                Assert.Equal(5, Regex.Matches(string.Join(" ", svg.Descendants().Select(e => (string)e.Attribute("d"))), "L").Count);
            }
        }

        [Fact]
        public void SaveDwg_to_dae_writes_collada_that_OpenDwg_reads_as_one_mesh_and_refuses_a_drawing_without_faces()
        {
            using (Workspace ws = new Workspace())
            {
                vdDocument document = LinesAndPolyface(ws);
                // Adds a triangle at z 1 to 2; its fourth index repeats the first, which marks a
                // triangle.
                Workspace.Polyface(document, new double[] { 2, 0, 1, 3, 0, 1, 3, 1, 2 }, 1, 2, 3, 1, -1);

                Assert.True(ConversionUtilities.SaveDwg(document, ws.PathOf("out.dae")));

                Assert.Equal("COLLADA", XDocument.Load(ws.PathOf("out.dae")).Root.Name.LocalName);
                vdDocument back = ws.NewDocument();
                Assert.True(ConversionUtilities.OpenDwg(back, ws.PathOf("out.dae")));
                // The line is not carried into COLLADA and both polyfaces come back as one: the
                // square's four vertices followed by the triangle's three.
                vdPolyface polyface = Assert.IsType<vdPolyface>(Assert.Single(back.Model.Entities.Cast<vdFigure>()));
                Assert.Equal("(0,0,0) (1,0,0) (1,1,0) (0,1,0) (2,0,1) (3,0,1) (3,1,2)", Workspace.Points(polyface.VertexList));
                Assert.Equal(VectorDraw.Render.vdRender.Mode.Render, back.Model.RenderMode);

                vdDocument lines = ws.NewDocument();
                Workspace.Line(lines, 0, 0, 1, 1);
                // Lines alone have no 3d faces, so a .dae save must fail with that error.
                Assert.False(ConversionUtilities.SaveDwg(lines, ws.PathOf("lines.dae")));
                Assert.Contains("vdDocument.Save: Drawing does not contain 3d faces", ws.Errors);
            }
        }

        [Fact]
        public void ConvertDwg2Dxf_and_ConvertDxf2Dwg_report_the_converter_s_progress()
        {
            using (Workspace ws = new Workspace())
            {
                vdDocument document = ws.NewDocument();
                List<long> progress = new List<long>();
                // The list is never cleared, so the second conversion on the same document appends
                // its 0 and 100 after the first pair.
                document.OnProgress += (sender, percent, job) => progress.Add(percent);

                Assert.True(ConversionUtilities.ConvertDwg2Dxf(document, Drawing(ws, "in.dwg"), ws.PathOf("out.dxf"), ConversionUtilities.DxfVersion.Default, false));
                Assert.Equal(new long[] { 0, 100 }, progress);
                Assert.True(ConversionUtilities.ConvertDxf2Dwg(document, ws.PathOf("out.dxf"), ws.PathOf("out.dwg")));
                Assert.Equal(new long[] { 0, 100, 0, 100 }, progress);

                vdDocument back = ws.NewDocument();
                // Opens the DWG written from the intermediate DXF, closing the DWG to DXF to DWG
                // round trip.
                Assert.True(back.Open(ws.PathOf("out.dwg")));
                AssertLineAndPolyface(back);
            }
        }

        [Fact]
        public void SaveToMemoryStream_and_LoadFromStream_carry_a_dwg()
        {
            using (Workspace ws = new Workspace())
            {
                // The stream goes straight to LoadFromStream with the same extension; no file is
                // written between the two calls.
                MemoryStream stream = ConversionUtilities.SaveToMemoryStream(LinesAndPolyface(ws), ".dwg");

                vdDocument back = ws.NewDocument();
                Assert.True(ConversionUtilities.LoadFromStream(back, stream, ".dwg"));
                AssertLineAndPolyface(back);
            }
        }

        [Fact]
        public void getThumbnailImage_gives_the_drawing_s_preview_bytes_or_null()
        {
            using (Workspace ws = new Workspace())
            {
                // The expected bytes are a red PNG the workspace wrote; the DXF carrying them gets
                // a .dwg name.
                byte[] png = File.ReadAllBytes(ws.WritePng("thumb.png", System.Drawing.Color.Red));
                vdDocument document = ws.NewDocument();

                Assert.Equal(png, ConversionUtilities.getThumbnailImage(document, ws.Write("with.dwg", Inputs.DxfWithThumbnail(png))).ToByteArray());
                // A file without a preview gives null, not an empty array.
                Assert.Null(ConversionUtilities.getThumbnailImage(document, ws.Write("without.dwg", Inputs.DxfWithThumbnail(null))));
            }
        }

        [Fact]
        public void Example_turns_a_dwg_into_dxf_and_svg_an_obj_into_dae_and_back_and_a_pdf_into_dxf()
        {
            using (Workspace ws = new Workspace())
            {
                string dwg = Drawing(ws, "in.dwg");
                // Two entities: the fixture's line and polyface.
                Assert.Contains("in.dwg: 2 entities", ExampleTests.Run(dwg, ws.PathOf("out.dxf")));
                Assert.Equal(2, ExampleTests.EntitiesIn(ws, ws.PathOf("out.dxf")));
                ExampleTests.Run(ws.PathOf("out.dxf"), ws.PathOf("out.svg"));
                Assert.Equal("svg", XDocument.Load(ws.PathOf("out.svg")).Root.Name.LocalName);

                // Four vertices, two lifted to z 0.5, and one quad face; they must come through
                // OBJ to DAE to OBJ in the same order and with the same coordinates.
                string obj = ws.Write("in.obj", "v 0 0 0\nv 1 0 0\nv 1 1 0.5\nv 0 1 0.5\nf 1 2 3 4\n");
                ExampleTests.Run(obj, ws.PathOf("mesh.dae"));
                ExampleTests.Run(ws.PathOf("mesh.dae"), ws.PathOf("out.obj"));
                vdDocument back = ws.NewDocument();
                Assert.True(back.Open(ws.PathOf("out.obj")));
                Assert.Equal("(0,0,0) (1,0,0) (1,1,0.5) (0,1,0.5)", Workspace.Points(Workspace.Entities<vdPolyface>(back).SelectMany(p => p.VertexList)));

                File.WriteAllBytes(ws.PathOf("in.pdf"), Inputs.TwoPagePdf());
                // The output must report one entity, and the DXF must hold a single line from
                // (0,0) to (200,100).
                Assert.Contains("in.pdf: 1 entities", ExampleTests.Run(ws.PathOf("in.pdf"), ws.PathOf("page.dxf")));
                vdDocument page = ws.NewDocument();
                Assert.True(page.Open(ws.PathOf("page.dxf")));
                vdLine line = Assert.Single(Workspace.Entities<vdLine>(page));
                Assert.Equal("(0,0,0) (200,100,0)", Workspace.Points(new[] { line.StartPoint, line.EndPoint }));
            }
        }
    }
}
