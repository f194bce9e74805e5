// The host's part: opens INPUT into a document and saves OUTPUT, handing the formats the host does not know to
// vdxFcnv.ConversionUtilities, as VectorDraw Professional does with its plug-in.
using System;
using System.IO;
using VectorDraw.Professional.Components;
using VectorDraw.Professional.vdObjects;
using vdxFcnv;

namespace vdxConvert
{
    /// <summary>
    /// Main requires exactly two arguments, sends the document's errors to stderr and attaches the
    /// converter routing, then calls Open and SaveAs in that order. A wrong argument count exits
    /// with 2, a failed open or save with 1, and a finished save with 0. AttachConverters must run
    /// before Open, because the document reaches the converters only through its
    /// OnLoadUnknownFileName and OnSaveUnknownFileName events. Each handler chooses a
    /// ConversionUtilities call by the file's extension and hands that call's result back through
    /// its out flag, which Open or SaveAs then return.
    /// </summary>
    public static class Program
    {
        /// <summary>Attaches the routing of the extensions that the host does not read or write to the document.</summary>
        public static void AttachConverters(vdDocument document)
        {
            document.OnLoadUnknownFileName += delegate (object sender, string fileName, out bool success)
            {
                // Lowercasing makes the match ignore case, so "Part.OBJ" takes the same branch as
                // "part.obj". A name with no extension gives an empty string, falls to default and
                // reports failure.
                switch (Path.GetExtension(fileName).ToLowerInvariant())
                {
                    case ".obj": success = ConversionUtilities.OpenOBJ(document, fileName); break;
                    case ".stl": success = ConversionUtilities.OpenSTL(document, fileName); break;
                    case ".ply": success = ConversionUtilities.PLY.Open(document, fileName); break;
                    case ".skp": success = ConversionUtilities.OpenSKP(document, fileName); break;
                    case ".sat": success = ConversionUtilities.OpenSAT(document, fileName); break;
                    // openpdf returns a status number instead of a flag, and only a result of 0
                    // counts as success.
                    case ".pdf": success = ConversionUtilities.openpdf(document, fileName, 0) == 0; break;
                    case ".dwg":
                    case ".dgn":
                    case ".dwf":
                    case ".dae":
                    case ".stp":
                    // All six extensions go to the same OpenDwg call with the file name unchanged.
                    case ".step": success = ConversionUtilities.OpenDwg(document, fileName); break;
                    // Any other extension leaves success false, so Open returns false and Main
                    // exits with 1.
                    default: success = false; break;
                }
            };
            // The save routing is not the mirror of the load routing. .pdf, .sat, .stp and .step
            // have no save branch and fall to default. .svg can only be saved, and ExportSVG_DWF
            // takes the file name before the document.
            document.OnSaveUnknownFileName += delegate (object sender, string fileName, out bool success)
            {
                switch (Path.GetExtension(fileName).ToLowerInvariant())
                {
                    case ".obj": success = ConversionUtilities.SaveOBJ(document, fileName); break;
                    case ".stl": success = ConversionUtilities.SaveSTL(document, fileName); break;
                    case ".ply": success = ConversionUtilities.PLY.Save(document, fileName); break;
                    case ".skp": success = ConversionUtilities.SaveSKP(document, fileName); break;
                    case ".dwg":
                    case ".dgn":
                    case ".dae":
                    case ".dwf": success = ConversionUtilities.SaveDwg(document, fileName); break;
                    case ".svg": success = ConversionUtilities.ExportSVG_DWF(fileName, document, null); break;
                    default: success = false; break;
                }
            };
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: vdxConvert INPUT OUTPUT");
                return 2;
            }
            // The using block disposes the component on every return path inside it, including
            // both early exits with 1.
            using (vdDocumentComponent component = new vdDocumentComponent())
            {
                vdDocument document = component.Document;
                // Errors are printed as "member: message" in addition to the plain "cannot open"
                // or "cannot save" lines written below.
                document.OnGenericError += (sender, member, message) => Console.Error.WriteLine("{0}: {1}", member, message);
                AttachConverters(document);
                // Relative arguments are resolved against the current directory here, so the
                // document gets absolute names, while the messages still show the arguments as
                // typed.
                if (document.Open(Path.GetFullPath(args[0])) == false)
                {
                    Console.Error.WriteLine("cannot open {0}", args[0]);
                    return 1;
                }
                // Only the model's entities are counted; entities held by other layouts are not
                // included.
                Console.WriteLine("{0}: {1} entities", args[0], document.Model.Entities.Count);
                if (document.SaveAs(Path.GetFullPath(args[1])) == false)
                {
                    Console.Error.WriteLine("cannot save {0}", args[1]);
                    return 1;
                }
                Console.WriteLine("saved {0}", args[1]);
                return 0;
            }
        }
    }
}
