using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;

namespace vdxFcnv.Tests
{
    /// <summary>A fresh folder and a document routed as the example's host routes it; errors are collected.</summary>
    public class Workspace : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "vdxFcnv-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Errors = new List<string>();

        public Workspace()
        {
            Directory.CreateDirectory(Folder);
        }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        public string Write(string name, string text)
        {
            File.WriteAllText(PathOf(name), text);
            return PathOf(name);
        }

        public vdDocument NewDocument()
        {
            vdDocument document = new vdDocument();
            vdxConvert.Program.AttachConverters(document);
            document.OnGenericError += (sender, member, message) => Errors.Add(member + ": " + message);
            return document;
        }

        public string WritePng(string name, Color color)
        {
            using (Bitmap bitmap = new Bitmap(4, 4))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(color);
                bitmap.Save(PathOf(name), ImageFormat.Png);
            }
            return PathOf(name);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        public static vdPolyface Polyface(vdDocument document, double[] points, params int[] faces)
        {
            vdPolyface polyface = new vdPolyface(document);
            for (int i = 0; i < points.Length; i += 3)
                polyface.VertexList.Add(points[i], points[i + 1], points[i + 2]);
            polyface.FaceList.AddRange(faces);
            document.Model.Entities.AddItem(polyface);
            return polyface;
        }

        public static vdLine Line(vdDocument document, double x1, double y1, double x2, double y2)
        {
            vdLine line = new vdLine();
            line.StartPoint = new gPoint(x1, y1, 0);
            line.EndPoint = new gPoint(x2, y2, 0);
            document.Model.Entities.AddItem(line);
            return line;
        }

        public static string Points(IEnumerable<gPoint> points)
        {
            return string.Join(" ", points.Select(p => string.Format("({0:0.###},{1:0.###},{2:0.###})", p.x, p.y, p.z)));
        }

        public static List<T> Entities<T>(vdDocument document)
        {
            return document.Model.Entities.OfType<T>().ToList();
        }
    }
}
