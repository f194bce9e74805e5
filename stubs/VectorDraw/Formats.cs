// Stand-in for the VectorDraw host's own file formats (VectorDraw.Professional.Serialize): DXF (LINE and polyface
// POLYLINE only), proxy graphics, ASCII STL, and SketchUp, whose .skp files are held here as DXF text.
// Written from what vdxFcnv calls; not the maker's code. See README.md and shared STANDINS.md section 1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace VectorDraw.Professional.Serialize
{
    internal static class DxfFormat
    {
        static string Number(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        static void Pair(TextWriter writer, int code, object value)
        {
            writer.WriteLine(code.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine(value is double ? Number((double)value) : value.ToString());
        }

        static void Point(TextWriter writer, int code, gPoint p)
        {
            Pair(writer, code, p.x);
            Pair(writer, code + 10, p.y);
            Pair(writer, code + 20, p.z);
        }

        /// <summary>
        /// This writes only an ENTITIES section of LINE and polyface POLYLINE entities and drops
        /// every other figure without notice. A DXF written by VectorDraw also carries the header,
        /// tables and blocks sections, and the other entity kinds.
        /// </summary>
        public static void Write(string fileName, vdDocument document)
        {
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                Pair(writer, 0, "SECTION");
                Pair(writer, 2, "ENTITIES");
                foreach (vdFigure figure in document.Model.Entities)
                {
                    if (figure is vdLine)
                    {
                        vdLine line = (vdLine)figure;
                        Pair(writer, 0, "LINE");
                        Pair(writer, 8, "0");
                        Point(writer, 10, line.StartPoint);
                        Point(writer, 11, line.EndPoint);
                    }
                    else if (figure is vdPolyface)
                    {
                        vdPolyface polyface = (vdPolyface)figure;
                        Pair(writer, 0, "POLYLINE");
                        Pair(writer, 8, "0");
                        Pair(writer, 66, 1);
                        Pair(writer, 70, 64);
                        Pair(writer, 71, polyface.VertexList.Count);
                        Pair(writer, 72, polyface.FaceList.Count / 5);
                        foreach (gPoint p in polyface.VertexList)
                        {
                            Pair(writer, 0, "VERTEX");
                            Pair(writer, 8, "0");
                            Point(writer, 10, p);
                            Pair(writer, 70, 192);
                        }
                        for (int f = 0; f + 4 < polyface.FaceList.Count; f += 5)
                        {
                            Pair(writer, 0, "VERTEX");
                            Pair(writer, 8, "0");
                            Point(writer, 10, new gPoint());
                            Pair(writer, 70, 128);
                            for (int k = 0; k < 4; k++)
                                Pair(writer, 71 + k, k == 3 && polyface.IsTriangle(f) ? 0 : polyface.FaceList[f + k]);
                        }
                        Pair(writer, 0, "SEQEND");
                    }
                }
                Pair(writer, 0, "ENDSEC");
                Pair(writer, 0, "EOF");
            }
        }

        /// <summary>Reads the LINEs and polyface POLYLINEs of the ENTITIES section into the model.</summary>
        public static void Read(string fileName, vdDocument document)
        {
            string[] lines = File.ReadAllLines(fileName);
            List<Dictionary<int, string>> entities = new List<Dictionary<int, string>>();
            List<string> types = new List<string>();
            string section = null;
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code = int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture);
                string value = lines[i + 1].Trim();
                if (code == 0 && value == "SECTION" && i + 3 < lines.Length)
                {
                    section = lines[i + 3].Trim();
                    i += 2;
                }
                else if (code == 0 && value == "ENDSEC")
                    section = null;
                else if (section == "ENTITIES" && code == 0)
                {
                    types.Add(value);
                    entities.Add(new Dictionary<int, string>());
                }
                else if (section == "ENTITIES" && entities.Count > 0)
                    entities[entities.Count - 1][code] = value;
            }

            vdPolyface polyface = null;
            for (int e = 0; e < entities.Count; e++)
            {
                Dictionary<int, string> data = entities[e];
                if (types[e] == "LINE")
                {
                    vdLine line = new vdLine();
                    line.SetUnRegisterDocument(document);
                    line.StartPoint = ReadPoint(data, 10);
                    line.EndPoint = ReadPoint(data, 11);
                    document.Model.Entities.AddItem(line);
                }
                else if (types[e] == "POLYLINE" && (ReadInt(data, 70) & 64) == 64)
                {
                    polyface = new vdPolyface(document);
                    document.Model.Entities.AddItem(polyface);
                }
                else if (types[e] == "VERTEX" && polyface != null)
                {
                    int flags = ReadInt(data, 70);
                    if ((flags & 64) == 64)
                        polyface.VertexList.Add(ReadPoint(data, 10));
                    else if ((flags & 128) == 128)
                    {
                        int first = ReadInt(data, 71);
                        polyface.FaceList.Add(first);
                        polyface.FaceList.Add(ReadInt(data, 72));
                        polyface.FaceList.Add(ReadInt(data, 73));
                        int fourth = ReadInt(data, 74);
                        polyface.FaceList.Add(fourth == 0 ? first : fourth);
                        polyface.FaceList.Add(-1);
                    }
                }
                else if (types[e] == "SEQEND")
                    polyface = null;
            }
        }

        static int ReadInt(Dictionary<int, string> data, int code)
        {
            string value;
            return data.TryGetValue(code, out value) ? int.Parse(value, CultureInfo.InvariantCulture) : 0;
        }

        static gPoint ReadPoint(Dictionary<int, string> data, int code)
        {
            double[] xyz = new double[3];
            for (int k = 0; k < 3; k++)
            {
                string value;
                if (data.TryGetValue(code + 10 * k, out value))
                    xyz[k] = double.Parse(value, CultureInfo.InvariantCulture);
            }
            return new gPoint(xyz[0], xyz[1], xyz[2]);
        }
    }

    public static class ReadProxy
    {
        /// <summary>
        /// Proxy graphics (int32 total size, int32 command count, then per command int32 size, int32 type and its data)
        /// to one vdLine a segment of each polyline command (type 6: int32 point count, three doubles a point).
        /// </summary>
        public static vdEntities explodeProxies(byte[] data, vdDocument document, vdFigure template)
        {
            if (data == null)
                return null;
            vdEntities entities = new vdEntities();
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                reader.ReadInt32();
                int commands = reader.ReadInt32();
                for (int c = 0; c < commands; c++)
                {
                    long start = reader.BaseStream.Position;
                    int size = reader.ReadInt32();
                    int type = reader.ReadInt32();
                    if (type == 6)
                    {
                        int count = reader.ReadInt32();
                        gPoint previous = null;
                        for (int i = 0; i < count; i++)
                        {
                            gPoint p = new gPoint(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
                            if (previous != null)
                            {
                                vdLine line = new vdLine();
                                line.SetUnRegisterDocument(document);
                                line.PenColor = new vdColor(template.PenColor.SystemColor);
                                line.StartPoint = previous;
                                line.EndPoint = p;
                                entities.AddItem(line);
                            }
                            previous = p;
                        }
                    }
                    reader.BaseStream.Position = start + size;
                }
            }
            return entities;
        }
    }

    public class vdSTL_Format
    {
        /// <summary>Reads the facets of an ASCII STL into one polyface of the model.</summary>
        public bool Open(string fileName, vdDocument document)
        {
            try
            {
                string[] words = File.ReadAllText(fileName).Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0] != "solid")
                    return false;
                vdPolyface polyface = new vdPolyface(document);
                for (int i = 0; i + 3 < words.Length; i++)
                {
                    if (words[i] != "vertex")
                        continue;
                    polyface.VertexList.Add(double.Parse(words[i + 1], CultureInfo.InvariantCulture), double.Parse(words[i + 2], CultureInfo.InvariantCulture), double.Parse(words[i + 3], CultureInfo.InvariantCulture));
                    int n = polyface.VertexList.Count;
                    if (n % 3 == 0)
                        polyface.FaceList.AddRange(new int[] { n - 2, n - 1, n, n - 2, -1 });
                }
                if (polyface.FaceList.Count == 0)
                    return false;
                document.Model.Entities.AddItem(polyface);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Writes the faces of the model's polyfaces as ASCII STL facets, a quad as two.</summary>
        public bool Save(string fileName, vdDocument document)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(fileName))
                {
                    writer.WriteLine("solid vdxFcnv");
                    foreach (vdFigure figure in document.Model.Entities)
                    {
                        vdPolyface polyface = figure as vdPolyface;
                        if (polyface == null)
                            continue;
                        for (int f = 0; f + 4 < polyface.FaceList.Count; f += 5)
                        {
                            gPoint[] p = new gPoint[4];
                            for (int k = 0; k < 4; k++)
                                p[k] = polyface.FaceVertex(f, k);
                            WriteFacet(writer, p[0], p[1], p[2]);
                            if (polyface.IsTriangle(f) == false)
                                WriteFacet(writer, p[0], p[2], p[3]);
                        }
                    }
                    writer.WriteLine("endsolid vdxFcnv");
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        static void WriteFacet(TextWriter writer, gPoint a, gPoint b, gPoint c)
        {
            double ux = b.x - a.x, uy = b.y - a.y, uz = b.z - a.z;
            double vx = c.x - a.x, vy = c.y - a.y, vz = c.z - a.z;
            gPoint n = new gPoint(uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx);
            double l = Math.Sqrt(n.x * n.x + n.y * n.y + n.z * n.z);
            if (l > 0)
                n = new gPoint(n.x / l, n.y / l, n.z / l);
            writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "facet normal {0:R} {1:R} {2:R}", n.x, n.y, n.z));
            writer.WriteLine("outer loop");
            foreach (gPoint p in new gPoint[] { a, b, c })
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "vertex {0:R} {1:R} {2:R}", p.x, p.y, p.z));
            writer.WriteLine("endloop");
            writer.WriteLine("endfacet");
        }
    }

    public static class SKUPAPI
    {
        public static class API_Load
        {
            public static bool IsValid()
            {
                return true;
            }
        }
    }

    /// <summary>Reads a .skp, held here as DXF text, into the document: 0 when done.</summary>
    public class vdskupOpen
    {
        /// <summary>
        /// The file is parsed as DXF text, so a genuine SketchUp .skp, which is a binary file,
        /// fails to parse here and gives 1 instead of a model.
        /// </summary>
        public int Open(string fileName, vdDocument document)
        {
            try
            {
                DxfFormat.Read(fileName, document);
                return 0;
            }
            catch
            {
                return 1;
            }
        }
    }

    /// <summary>Writes the document as a .skp, held here as DXF text: 0 when done.</summary>
    public static class skpRender
    {
        /// <summary>
        /// The output is DXF text under a .skp name, which SketchUp itself cannot open as one of
        /// its own files.
        /// </summary>
        public static int Export(string fileName, vdDocument document)
        {
            try
            {
                DxfFormat.Write(fileName, document);
                return 0;
            }
            catch
            {
                return 1;
            }
        }
    }
}
