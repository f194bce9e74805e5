using System.Drawing;
using System.IO;
using System.Linq;
using VectorDraw.Generics;
using VectorDraw.Geometry;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.Serialize;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using Xunit;

namespace vdxFcnv.Tests
{
    /// <summary>PDF pages and permissions, MText and RTF, SAT, tolerances and OLE, through the converter library.</summary>
    public class NativeTests
    {
        static string Lines(vdDocument document)
        {
            return string.Join(" ", Workspace.Entities<vdLine>(document).Select(l => Workspace.Points(new[] { l.StartPoint, l.EndPoint })));
        }

        [Fact]
        public void openpdf_of_the_second_page_gives_its_lines_in_points()
        {
            using (Workspace ws = new Workspace())
            {
                File.WriteAllBytes(ws.PathOf("two.pdf"), Inputs.TwoPagePdf());
                vdDocument document = ws.NewDocument();

                Assert.Equal(0, ConversionUtilities.openpdf(document, ws.PathOf("two.pdf"), 1));

                Assert.Equal("(0,0,0) (300,400,0) (0,400,0) (300,0,0)", Lines(document));
                Assert.Equal("Model.pdf", document.Model.Printer.PrinterName);
            }
        }

        [Fact]
        public void PDF_page_count_size_and_preview_answer_for_a_pdf_and_fail_for_a_missing_file()
        {
            using (Workspace ws = new Workspace())
            {
                string pdf = ws.PathOf("two.pdf");
                File.WriteAllBytes(pdf, Inputs.TwoPagePdf());
                vdDocument document = ws.NewDocument();

                Assert.Equal(2, ConversionUtilities.PDFGetPageCount(document, pdf));
                Assert.Equal(new double[] { 200, 100 }, ConversionUtilities.PDFGetPageSizeByIndex(document, pdf, 0));
                Assert.Equal(new double[] { 300, 400 }, ConversionUtilities.PDFGetPageSizeByIndex(document, pdf, 1));
                using (Bitmap preview = ConversionUtilities.PDFPageBitmapPreview(document, pdf, 1, 60, 80))
                {
                    Assert.True(preview.GetPixel(30, 40).GetBrightness() < 0.2);   // on the line
                    Assert.True(preview.GetPixel(30, 5).GetBrightness() > 0.9);     // white paper
                }

                Assert.Equal(-1, ConversionUtilities.PDFGetPageCount(document, ws.PathOf("none.pdf")));
                Assert.Null(ConversionUtilities.PDFGetPageSizeByIndex(document, ws.PathOf("none.pdf"), 0));
                Assert.Null(ConversionUtilities.PDFPageBitmapPreview(document, ws.PathOf("none.pdf"), 0, 10, 10));
                Assert.NotEqual(0, ConversionUtilities.openpdf(document, ws.PathOf("none.pdf"), 0));
                Assert.Contains("vdDocument.Open: Error converting from " + ws.PathOf("none.pdf"), ws.Errors);
            }
        }

        [Fact]
        public void SetPdfPermissions_encrypts_with_the_user_password_that_the_password_event_must_give()
        {
            using (Workspace ws = new Workspace())
            {
                vdDocument document = ws.NewDocument();
                document.FileProperties.UserPassword = "user";
                document.FileProperties.OwnerPassword = "owner";
                document.FileProperties.PDFExportProperties = PDFPermissions.AllowPrint | PDFPermissions.AllowCopy;
                byte[] original = Inputs.TwoPagePdf();
                MemoryStream stream = new MemoryStream();
                stream.Write(original, 0, original.Length);

                Assert.Equal(0, ConversionUtilities.SetPdfPermissions(document, stream, 6));

                string pdf = ws.PathOf("locked.pdf");
                File.WriteAllBytes(pdf, stream.ToArray());
                Assert.Contains("/Encrypt", File.ReadAllText(pdf));
                string given = null;
                document.OnGetPassWord += (object sender, string file, ref string password) => password = given;
                Assert.Equal(-1, ConversionUtilities.PDFGetPageCount(document, pdf));
                given = "wrong";
                Assert.Equal(-1, ConversionUtilities.PDFGetPageCount(document, pdf));
                given = "user";   // the wrong password was forgotten, so the event is asked again
                Assert.Equal(2, ConversionUtilities.PDFGetPageCount(document, pdf));
                Assert.Equal(0, ConversionUtilities.openpdf(document, pdf, 1));
                Assert.Equal("(0,0,0) (300,400,0) (0,400,0) (300,0,0)", Lines(document));
            }
        }

        [Fact]
        public void MText_turns_into_RTF_and_back()
        {
            const string mtext = "First\\Pline \\Lunder\\l and \\{braces\\}";

            string rtf = ConversionUtilities.MtextContentsToRtf(mtext);

            Assert.Equal("{\\rtf1\\ansi First\\par line \\ul under\\ulnone  and \\{braces\\}}", rtf);
            Assert.Equal(mtext, ConversionUtilities.RtfToMtextContents(rtf));
            Assert.Equal("a\\Pb\\lc\\\\d",
                ConversionUtilities.RtfToMtextContents("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Arial;}}{\\colortbl;\\red255\\green0\\blue0;}\\f0\\fs20 a\\par b\\ul0 c\\\\d}"));
        }

        [Fact]
        public void OpenSAT_gives_the_box_around_the_points_and_refuses_a_sat_without_points()
        {
            using (Workspace ws = new Workspace())
            {
                string sat = ws.Write("box.sat",
                    "700 0 1 0\n@7 vdxFcnv\nbody $-1 -1 $-1 $1 $-1 $2 #\n" +
                    "point $-1 -1 -1 $-1 0 0 0 #\npoint $-1 -1 -1 $-1 2 3 4 #\npoint $-1 -1 -1 $-1 1 1 1 #\nEnd-of-ACIS-data\n");
                vdDocument document = ws.NewDocument();

                Assert.True(ConversionUtilities.OpenSAT(document, sat));
                Assert.Empty(document.FreezeActionsStack);

                var lines = Workspace.Entities<vdLine>(document);
                Assert.Equal(12, lines.Count);
                foreach (vdLine line in lines)
                {
                    double[] d = { line.EndPoint.x - line.StartPoint.x, line.EndPoint.y - line.StartPoint.y, line.EndPoint.z - line.StartPoint.z };
                    Assert.Equal(2, d.Count(v => v == 0));
                    Assert.Contains(d.Sum(), new double[] { 2, 3, 4 });
                }
                Assert.Equal(36, lines.Sum(l => l.EndPoint.x - l.StartPoint.x + l.EndPoint.y - l.StartPoint.y + l.EndPoint.z - l.StartPoint.z));

                string empty = ws.Write("empty.sat", "700 0 1 0\n@7 vdxFcnv\nbody $-1 -1 $-1 $1 $-1 $2 #\nEnd-of-ACIS-data\n");
                vdDocument refused = ws.NewDocument();
                Assert.False(ConversionUtilities.OpenSAT(refused, empty));
                Assert.Empty(refused.FreezeActionsStack);
                Assert.Contains("Error Open " + empty + " : ", ws.Errors);
            }
        }

        [Fact]
        public void ToleranceDataToProxyRecords_gives_the_four_sides_of_the_frame()
        {
            vdDocument document = new vdDocument();
            vdLine template = new vdLine();
            template.PenColor = new vdColor(Color.Red);

            byte[] proxy = ConversionUtilities.ToleranceDataToProxyRecords("ABC", new gPoint(1, 2, 0), new Vector(0, 0, 1), new Vector(1, 0, 0), new vdColor(Color.Blue), 2, 0.5, new vdColor(Color.Red));

            document.Model.Entities.AddRange(ReadProxy.explodeProxies(proxy, document, template));
            Assert.Equal("(1,2,0) (4,2,0) (4,2,0) (4,4,0) (4,4,0) (1,4,0) (1,4,0) (1,2,0)", Lines(document));
            Assert.All(Workspace.Entities<vdLine>(document), l => Assert.Equal(Color.Red.ToArgb(), l.PenColor.SystemColor.ToArgb()));
        }

        [Fact]
        public void OLE_data_carries_an_image_s_bytes_and_draws_a_placeable_wmf()
        {
            using (Workspace ws = new Workspace())
            {
                vdDocument document = ws.NewDocument();
                byte[] png = File.ReadAllBytes(ws.WritePng("pic.png", Color.Green));
                vdImage image = new vdImage();
                image.ImageDefinition = document.Images.Add("pic");
                image.ImageDefinition.InternalSetBytes(new ByteArray(png));
                image.Width = 4;
                image.Height = 3;

                ByteArray ole = ConversionUtilities.OleBytesFromImageBytes(image);

                Assert.Equal("pic", image.XProperties["VD_IMAGEDEF_NAME"]);
                vdImageDef back = ConversionUtilities.OleBytesToImageBytes(document, ole, 0, 0);
                Assert.Equal(png, back.InternalGetBytes().ToByteArray());
                Assert.Equal(png.Length + 16, ole.Count);

                ByteArray wmfOle = new ByteArray(ole.Take(16).Concat(Inputs.PlaceableWmf()).ToArray());
                vdImageDef drawn = ConversionUtilities.OleBytesToImageBytes(document, wmfOle, 0, 0);
                Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(drawn.InternalGetBytes().ToByteArray(), 0, 2));
                Assert.True(drawn.IsImageValid());
            }
        }
    }
}
