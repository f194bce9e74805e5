// Stand-in for the VectorDraw host's primaries, figures and collections (VectorDraw.Professional.vdPrimaries,
// .vdFigures, .vdCollections): plain data, with the polyface's merge and sort.
// Written from what vdxFcnv calls; not the maker's code. See README.md and shared STANDINS.md section 1.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using VectorDraw.Generics;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;

namespace VectorDraw.Professional.vdPrimaries
{
    public class vdColor
    {
        public enum ColorType
        {
            ByLayer,
            ByBlock,
            DrawOrderColor,
        }

        public enum ColorTypeFlag
        {
            BYLAYERFLAG,
            BYBLOCKFLAG,
            DRAWORDERFLAG,
            BYCOLORFLAG,
        }

        Color systemColor = Color.White;

        public vdColor()
        {
            ColorFlag = ColorTypeFlag.BYCOLORFLAG;
        }

        public vdColor(ColorType type)
        {
            ColorFlag = (ColorTypeFlag)type;
        }

        public vdColor(Color color)
        {
            SystemColor = color;
        }

        public vdDocument Document { get; private set; }
        public ColorTypeFlag ColorFlag { get; private set; }
        public byte AlphaBlending { get; set; } = 255;
        public vdImageDef MaterialImage { get; set; }
        public Matrix MaterialMatrix { get; set; } = new Matrix();

        public Color SystemColor
        {
            get { return systemColor; }
            set
            {
                systemColor = value;
                ColorFlag = ColorTypeFlag.BYCOLORFLAG;
            }
        }

        public void SetUnRegisterDocument(vdDocument document)
        {
            Document = document;
        }

        public int ToInt32()
        {
            return systemColor.ToArgb();
        }
    }

    /// <summary>Name to value; names compare ignoring case; an absent name reads as null.</summary>
    public class vdXProperties
    {
        readonly Dictionary<string, object> items = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string name]
        {
            get
            {
                object value;
                return items.TryGetValue(name, out value) ? value : null;
            }
            set { items[name] = value; }
        }

        public void Add(string name, object value)
        {
            items[name] = value;
        }
    }

    public class vdMappedImage
    {
        public vdMappedImage(vdImageDef image, Matrix matrix)
        {
            Image = image;
            MappingMatrix = matrix;
        }

        public vdImageDef Image { get; private set; }
        public Matrix MappingMatrix { get; private set; }
    }

    public class vdFigure
    {
        public vdDocument Document { get; private set; }
        public vdColor PenColor { get; set; } = new vdColor();
        public vdXProperties XProperties { get; private set; } = new vdXProperties();

        public void SetUnRegisterDocument(vdDocument document)
        {
            Document = document;
        }

        public void setDocumentDefaults()
        {
            PenColor = new vdColor(Document != null ? Document.Palette.Forground : Color.White);
        }
    }

    public class vdGradientColors : List<Color>
    {
        public bool IsIndexed { get; set; }

        public void SetAt(int index, Color color)
        {
            while (Count <= index)
                Add(Color.Empty);
            this[index] = color;
        }
    }
}

namespace VectorDraw.Professional.vdFigures
{
    using VectorDraw.Professional.vdPrimaries;

    public class vdLine : vdFigure
    {
        public gPoint StartPoint { get; set; } = new gPoint();
        public gPoint EndPoint { get; set; } = new gPoint();
    }

    public class vdImage : vdFigure
    {
        public vdImageDef ImageDefinition { get; set; }
        public gPoint InsertionPoint { get; set; } = new gPoint();
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>
    /// VertexList, and FaceList of five ints a face: four one-based vertex indices (negative: the edge after it is
    /// invisible; a triangle repeats its first index as the fourth), then a colour or image index, -1 for none.
    /// TexCoords hold eight doubles a face.
    /// </summary>
    public class vdPolyface : vdFigure
    {
        public vdPolyface(vdDocument document)
        {
            SetUnRegisterDocument(document);
        }

        public gPoints VertexList { get; set; } = new gPoints();
        public Int32Array FaceList { get; set; } = new Int32Array();
        public DoubleArray TexCoords { get; set; } = new DoubleArray();
        public VectorDraw.Render.PolyFaceFlags Flag { get; set; }
        public vdArray<vdMappedImage> MappedImages { get; private set; } = new vdArray<vdMappedImage>();
        public vdGradientColors GradientColors { get; private set; } = new vdGradientColors();

        /// <summary>The vertex at a corner (0 to 3) of the face record that starts at entry f of FaceList.</summary>
        internal gPoint FaceVertex(int f, int corner)
        {
            return VertexList[Math.Abs(FaceList[f + corner]) - 1];
        }

        /// <summary>True when the face record that starts at entry f is a triangle: its fourth index repeats the first.</summary>
        internal bool IsTriangle(int f)
        {
            return Math.Abs(FaceList[f + 3]) == Math.Abs(FaceList[f]);
        }

        /// <summary>Appends the other's vertices and face records, their indices moved past the vertices already here.</summary>
        public void MergePolyface(vdPolyface other)
        {
            int offset = VertexList.Count;
            VertexList.AddRange(other.VertexList);
            for (int i = 0; i < other.FaceList.Count; i++)
            {
                int value = other.FaceList[i];
                if (i % 5 != 4)
                    value = value < 0 ? value - offset : value + offset;
                FaceList.Add(value);
            }
        }

        /// <summary>Orders the face records by their fifth entry, their texture coordinates moving with them.</summary>
        public void SortFaceList()
        {
            int faces = FaceList.Count / 5;
            bool withTexCoords = TexCoords != null && TexCoords.Count == faces * 8;
            int[] order = Enumerable.Range(0, faces).OrderBy(f => FaceList[f * 5 + 4]).ToArray();
            Int32Array sortedFaces = new Int32Array();
            DoubleArray sortedTexCoords = new DoubleArray();
            foreach (int f in order)
            {
                sortedFaces.AddRange(FaceList.GetRange(f * 5, 5));
                if (withTexCoords)
                    sortedTexCoords.AddRange(TexCoords.GetRange(f * 8, 8));
            }
            FaceList.Clear();
            FaceList.AddRange(sortedFaces);
            if (withTexCoords)
            {
                TexCoords.Clear();
                TexCoords.AddRange(sortedTexCoords);
            }
        }
    }
}

namespace VectorDraw.Professional.vdCollections
{
    using VectorDraw.Professional.vdPrimaries;

    public class vdEntities : vdArray<vdFigure>
    {
    }

    public class vdLayouts : List<vdLayout>
    {
        public void RemoveAll()
        {
            Clear();
        }
    }

    public class vdImages : List<vdImageDef>
    {
        readonly vdDocument document;

        public vdImages(vdDocument document)
        {
            this.document = document;
        }

        /// <summary>The image of that name, ignoring case; made when absent.</summary>
        public vdImageDef Add(string name)
        {
            vdImageDef image = Find(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            if (image == null)
            {
                image = new vdImageDef(document);
                image.Name = name;
                Add(image);
            }
            return image;
        }

        public string getUniqueTableName(string prefix)
        {
            for (int i = 0; ; i++)
            {
                string name = prefix + i.ToString();
                if (Exists(image => string.Equals(image.Name, name, StringComparison.OrdinalIgnoreCase)) == false)
                    return name;
            }
        }
    }
}
