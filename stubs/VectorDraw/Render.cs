// Stand-in for the VectorDraw renderer's 3D output (VectorDraw.Render, RenderFormats.PrimitiveRender3d): no rendering,
// the model's polyfaces handed on plainly as triangles and meshes; vdgl.ModulePtr loads the renderer module stand-in.
// Written from what vdxFcnv calls; not the maker's code. See README.md and shared STANDINS.md section 1.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using VectorDraw.Generics;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;

namespace VectorDraw.Render
{
    public class vdRender
    {
        public enum Mode
        {
            Wire2d,
            Wire3d,
            Hide,
            Shade,
            Render,
        }
    }

    [Flags]
    public enum PolyFaceFlags
    {
        None = 0,
        TEXTURE = 1,
    }

    public static class vdgl
    {
        public static IntPtr ModulePtr
        {
            get { return VectorDraw.Serialize.Activator.DynamicLoadModule("vdgl", null); }
        }
    }

    public static class PrimitivesExport
    {
        /// <summary>One PenStylePrimitiveObjects a polyface of the model: its triangles, and one MESH of its other faces.</summary>
        public static RenderFormats.PrimitiveRender3d.PrimitivesRender Export(vdDocument document)
        {
            RenderFormats.PrimitiveRender3d.PrimitivesRender render = new RenderFormats.PrimitiveRender3d.PrimitivesRender();
            foreach (object entity in document.Model.Entities)
            {
                vdPolyface polyface = entity as vdPolyface;
                if (polyface == null)
                    continue;
                RenderFormats.PrimitiveRender3d.PenStylePrimitiveObjects penobj = new RenderFormats.PrimitiveRender3d.PenStylePrimitiveObjects(polyface.PenColor);
                bool withTexCoords = polyface.TexCoords != null && polyface.TexCoords.Count >= polyface.FaceList.Count / 5 * 8;
                RenderFormats.PrimitiveRender3d.MESH mesh = new RenderFormats.PrimitiveRender3d.MESH(polyface.VertexList, penobj.penstyle.MaterialImage != null);
                for (int f = 0; f + 4 < polyface.FaceList.Count; f += 5)
                {
                    int tex = f / 5 * 8;
                    if (polyface.IsTriangle(f))
                    {
                        RenderFormats.PrimitiveRender3d.TRIANGLE triangle = new RenderFormats.PrimitiveRender3d.TRIANGLE();
                        triangle.p1 = polyface.FaceVertex(f, 0);
                        triangle.p2 = polyface.FaceVertex(f, 1);
                        triangle.p3 = polyface.FaceVertex(f, 2);
                        if (withTexCoords)
                        {
                            triangle.tp1 = new gPoint(polyface.TexCoords[tex], polyface.TexCoords[tex + 1], 0);
                            triangle.tp2 = new gPoint(polyface.TexCoords[tex + 2], polyface.TexCoords[tex + 3], 0);
                            triangle.tp3 = new gPoint(polyface.TexCoords[tex + 4], polyface.TexCoords[tex + 5], 0);
                        }
                        penobj.items.Add(triangle);
                        continue;
                    }
                    mesh.FaceList.AddRange(polyface.FaceList.GetRange(f, 5));
                    if (withTexCoords)
                    {
                        if (mesh.textureCoords == null)
                            mesh.textureCoords = new DoubleArray();
                        mesh.textureCoords.AddRange(polyface.TexCoords.GetRange(tex, 8));
                    }
                }
                if (mesh.FaceList.Count > 0)
                    penobj.items.Add(mesh);
                render.items.Add(penobj);
            }
            return render;
        }
    }
}

namespace RenderFormats.PrimitiveRender3d
{
    using VectorDraw.Professional.vdPrimaries;

    public class PrimitivesRender
    {
        public List<PenStylePrimitiveObjects> items = new List<PenStylePrimitiveObjects>();
    }

    public class PenStylePrimitiveObjects
    {
        public PenStyle penstyle;
        public List<Primitive> items = new List<Primitive>();

        public PenStylePrimitiveObjects(vdColor pen)
        {
            penstyle = new PenStyle(pen);
        }
    }

    public class PenStyle
    {
        public Color color;
        public int alpha;
        public double Transparency;
        public Matrix MaterialMatrix;
        public PenImage MaterialImage;

        public PenStyle(vdColor pen)
        {
            color = Color.FromArgb(pen.AlphaBlending, pen.SystemColor);
            alpha = pen.AlphaBlending;
            Transparency = alpha / 255.0;
            MaterialMatrix = pen.MaterialMatrix;
            if (pen.MaterialImage != null)
                MaterialImage = new PenImage(pen.MaterialImage);
        }
    }

    /// <summary>The image of a pen's material.</summary>
    public class PenImage
    {
        readonly vdImageDef image;

        public PenImage(vdImageDef image)
        {
            this.image = image;
        }

        public bool IsValid()
        {
            return image.IsImageValid();
        }

        public byte[] GetImageBytes()
        {
            return image.InternalGetBytes().ToByteArray();
        }

        public void Save(string path)
        {
            using (Image bitmap = Image.FromStream(new MemoryStream(GetImageBytes())))
            {
                bitmap.Save(path);
            }
        }

        public void Save(string path, ImageFormat format)
        {
            using (Image bitmap = Image.FromStream(new MemoryStream(GetImageBytes())))
            {
                bitmap.Save(path, format);
            }
        }
    }

    public class Primitive
    {
    }

    public class TRIANGLE : Primitive
    {
        public gPoint p1, p2, p3;
        public gPoint tp1, tp2, tp3;
    }

    public class MESH : Primitive
    {
        readonly bool hasImage;
        public gPoints VertexList;
        public Int32Array FaceList = new Int32Array();
        public Matrix object2view = new Matrix();
        public DoubleArray textureCoords;

        public MESH(gPoints vertices, bool hasImage)
        {
            VertexList = vertices;
            this.hasImage = hasImage;
        }

        /// <summary>Puts zero texture coordinates in when the pen has an image and there are none.</summary>
        public void EnsureTextures()
        {
            if (hasImage && textureCoords == null)
                textureCoords = new DoubleArray(new double[FaceList.Count / 5 * 8]);
        }
    }
}
