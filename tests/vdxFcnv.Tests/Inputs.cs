using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace vdxFcnv.Tests
{
    /// <summary>Small input files made here: a PDF, a placeable WMF, DXF text with a thumbnail.</summary>
    public static class Inputs
    {
        /// <summary>
        /// Two pages, 200 x 100 points with a line to (200, 100), and 300 x 400 points with its two diagonals; every line is
        /// 20 points thick.
        /// </summary>
        public static byte[] TwoPagePdf()
        {
            string[] contents = { "20 w 0 0 m 200 100 l S", "20 w 0 0 m 300 400 l S 0 400 m 300 0 l S" };
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents 5 0 R >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 400] /Contents 6 0 R >>",
                "<< /Length " + contents[0].Length + " >>\nstream\n" + contents[0] + "\nendstream",
                "<< /Length " + contents[1].Length + " >>\nstream\n" + contents[1] + "\nendstream",
            };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }
            int xref = pdf.Length;
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Length + 1);
            foreach (int offset in offsets)
                pdf.AppendFormat("{0:D10} 00000 n \n", offset);
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Length + 1, xref);
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>A placeable WMF of one rectangle.</summary>
        public static byte[] PlaceableWmf()
        {
            ushort[] placeable = { 0xCDD7, 0x9AC6, 0, 0, 0, 100, 100, 96, 0, 0 };
            ushort checksum = placeable.Aggregate((ushort)0, (a, b) => (ushort)(a ^ b));
            ushort[] words = placeable.Concat(new ushort[] { checksum,
                1, 9, 0x0300, 29, 0, 0, 7, 0, 0,      // METAHEADER: 29 words, the longest record 7
                5, 0, 0x020B, 0, 0,                   // SetWindowOrg 0 0
                5, 0, 0x020C, 100, 100,               // SetWindowExt 100 100
                7, 0, 0x041B, 80, 80, 20, 20,         // Rectangle 20 20 80 80
                3, 0, 0 }).ToArray();                 // EOF
            byte[] bytes = new byte[words.Length * 2];
            Buffer.BlockCopy(words, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>DXF text of one line, with a THUMBNAILIMAGE section holding the bytes when there are any.</summary>
        public static string DxfWithThumbnail(byte[] thumbnail)
        {
            StringBuilder dxf = new StringBuilder();
            if (thumbnail != null)
            {
                dxf.AppendFormat("0\nSECTION\n2\nTHUMBNAILIMAGE\n90\n{0}\n", thumbnail.Length);
                for (int i = 0; i < thumbnail.Length; i += 8)
                    dxf.AppendFormat("310\n{0}\n", BitConverter.ToString(thumbnail, i, Math.Min(8, thumbnail.Length - i)).Replace("-", ""));
                dxf.Append("0\nENDSEC\n");
            }
            dxf.Append("0\nSECTION\n2\nENTITIES\n0\nLINE\n8\n0\n10\n0\n20\n0\n30\n0\n11\n5\n21\n5\n31\n0\n0\nENDSEC\n0\nEOF\n");
            return dxf.ToString();
        }
    }
}
