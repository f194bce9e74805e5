/*
 * Routes file-format conversions for a vdDocument through one of two back ends. When
 * documentConverter.UseMono is true, a native library bound by documentConverter.LoadLib is called
 * through delegates, mostly by writing temporary files and converting them to or from DXF.
 * Otherwise a ManagexFiles implementation, created by reflection at most once per process in
 * vdXFiles.module, does the work. Public methods usually lock the document, call Validate, pick a
 * back end, and serialize many native and module calls on the static lockThreadObj. OBJ, STL, SAT,
 * SKP and PLY import and export build or read vdPolyface entities whose FaceList holds five
 * integers per face, or walk the render primitives from PrimitivesExport.Export.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Generics;
using VectorDraw.Professional.vdPrimaries;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using VectorDraw.Professional.Utilities;
using VectorDraw.Professional.Constants;
using System.Windows.Forms;
using VectorDraw.Serialize;
using System.Drawing;
using VectorDraw.WinMessages;
using VectorDraw.Professional.Serialize;
using VectorDraw.Professional.Interfaces;
using VectorDraw.Professional.Components;
using Activator = VectorDraw.Serialize.Activator;

namespace vdxFcnv
{
    /// <summary>
    /// The attribute turns off the runtime security stack walk for unmanaged calls made from this
    /// class. That covers the native delegates bound in documentConverter and the PLY callbacks.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static class ConversionUtilities
    {
        #region External Interface UnManaged

        #region Unmanaged

        /// <summary>
        /// Setting this changes the flag that UseMono, and so every routing decision below, depends
        /// on. Reading it can trigger the one-time native library load in LoadLib.
        /// </summary>
        public static bool IsMonoSimulation
        {
            set
            {
                documentConverter.IsMonoSimulation = value;
            }
            get
            {
                return documentConverter.IsMonoSimulation;
            }
        }

        #endregion

        #region Unmanage Methods

        /// <summary>
        /// Both validation hooks return true unconditionally. The "Unsupported File Format"
        /// branches guarded by Validate() therefore never run with this code.
        /// </summary>
        public static bool ValidatePDF()
        {
            return true;
        }
        public static bool Validate()
        {
            return true;
        }

        /// <summary>
        /// Saves the document into a MemoryStream rewound to position 0, in the format named by
        /// filetypeExtension. On the native path it saves to a temporary file with that extension
        /// and copies the file into memory. Otherwise it hands the work to the managed module under
        /// lockThreadObj. Returns null when SaveAs fails, an exception occurs or no module loads.
        /// </summary>
        public static MemoryStream SaveToMemoryStream(vdDocument document, string filetypeExtension)
        {
            // The document lock keeps other threads from changing or saving this document during
            // the export. lockThreadObj is taken separately, below, for the shared module.
            lock (document)
            {
                if (Validate() == false)
                {
                    document.RaiseGenericError("vdDocument.Save", "Unsupported File Format");
                    return null;
                }

                if (documentConverter.UseMono)
                {
                    // The temporary name keeps the requested extension, e.g. ".dwg" gives
                    // something like tmpAB12.dwg in the temp folder.
                    String outfilename = documentConverter.getTempFileName(filetypeExtension);
                    MemoryStream outstream = null;
                    BinaryReader reader = null;
                    try
                    {
                        // If SaveAs returns false, no stream is built and outstream stays null, so
                        // null is returned.
                        if (document.SaveAs(outfilename) == true)
                        {
                            int Buflen = 4096;
                            outstream = new MemoryStream();
                            reader = new BinaryReader(File.OpenRead(outfilename));
                            byte[] buffer;
                            // Reads until a short chunk comes back, because ReadBytes returns
                            // fewer than Buflen bytes only at end of file. A 10000-byte file is
                            // copied as 4096 + 4096 + 1808 bytes. A file that is an exact multiple
                            // of 4096 ends with one extra empty read.
                            do
                            {
                                buffer = reader.ReadBytes(Buflen);
                                outstream.Write(buffer, 0, buffer.Length);
                            } while (buffer.Length >= Buflen);
                            // Rewinds so the caller reads from the start rather than from the end
                            // of the written data.
                            outstream.Seek(0, SeekOrigin.Begin);
                            reader.Close();
                        }
                    }
                    catch (Exception exc)
                    {
                        // The exception is reported through the document instead of being
                        // rethrown, and the partially filled stream is dropped.
                        document.RaiseGenericError("vdDocument.Save", exc.Message);
                        outstream = null;
                    }
                    finally
                    {
                        // Runs on success and on failure, so the temporary file is removed in
                        // every case. A second Close on a reader already closed in the try block
                        // has no further effect.
                        if (reader != null)
                            reader.Close();
                        if (File.Exists(outfilename))
                            File.Delete(outfilename);
                    }

                    return outstream;
                }

                // Managed path: the module is created at most once per process, and a null module
                // here means the method returns null.
                ManagexFiles manxfiles = vdXFiles.module(document);
                if (manxfiles != null)
                {
                    // lockThreadObj serializes calls into the shared module across all documents.
                    // The document lock above only guards this one document.
                    lock (lockThreadObj)
                    {
                        return manxfiles.SaveToMemory(document, filetypeExtension);
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Loads the document from a stream in the given format, returning true on success. The
        /// native path, and every .dgn or .ply input whichever back end is active, copies the
        /// stream to a temporary file with that extension and opens it with document.Open. Other
        /// formats are read by the managed module straight from the stream. Returns false on
        /// failure or when no module loads.
        /// </summary>
        public static bool LoadFromStream(vdDocument document, Stream stream, string filetypeExtension)
        {
            lock (document)
            {
                // The stream is always read from its start, whatever its current position. A
                // non-seekable stream throws here, outside any try block, so the exception reaches
                // the caller.
                stream.Seek(0, SeekOrigin.Begin);

                if (Validate() == false)
                {
                    document.RaiseGenericError("vdDocument.Open", "Unsupported File Format");
                    return false;
                }

                // The extension comparisons are case-insensitive and exact, so ".DGN" matches but
                // "a.dgn" does not.
                if (documentConverter.UseMono == true || string.Compare(filetypeExtension, ".dgn", true) == 0 || string.Compare(filetypeExtension, ".ply", true) == 0)
                {
                    String filename = documentConverter.getTempFileName(filetypeExtension);
                    bool res = false;
                    BinaryWriter writer = null;
                    try
                    {
                        int Buflen = 4096;
                        writer = new BinaryWriter(File.OpenWrite(filename));

                        // This reader wraps the caller's stream and is never closed, so the
                        // caller's stream stays open after the call.
                        BinaryReader reader = new BinaryReader(stream);
                        byte[] buffer;
                        // Same short-chunk loop as in SaveToMemoryStream: copying stops at the
                        // first read that returns fewer than 4096 bytes.
                        do
                        {
                            buffer = reader.ReadBytes(Buflen);
                            writer.Write(buffer, 0, buffer.Length);
                        } while (buffer.Length >= Buflen);
                        // The writer is closed before Open so the data is flushed and the file
                        // handle released. The Close in the finally block then does nothing more.
                        writer.Close();
                        res = document.Open(filename);
                    }
                    catch (Exception exc)
                    {
                        document.RaiseGenericError("vdDocument.Open", exc.Message);
                    }
                    finally
                    {
                        if (writer != null)
                            writer.Close();
                        // The temporary copy is deleted whether Open succeeded or threw.
                        if (File.Exists(filename))
                            File.Delete(filename);
                    }

                    return res;
                }

                ManagexFiles manxfiles = vdXFiles.module(document);
                if (manxfiles != null)
                {
                    // Only .dgn loads take lockThreadObj on this path; every other format calls
                    // the module under the document lock alone.
                    if (filetypeExtension.EndsWith(".dgn", StringComparison.InvariantCultureIgnoreCase))
                    {
                        lock (lockThreadObj)
                        {
                            return manxfiles.LoadFromMemory(document, stream, filetypeExtension);
                        }
                    }
                    else
                        return manxfiles.LoadFromMemory(document, stream, filetypeExtension);
                }
                return false;
            }
        }
      
        /// <summary>
        /// Returns the preview image stored inside a drawing file as a ByteArray, or null when none
        /// is found. On the native path, GetThumbnailImage returns the byte count and sets a
        /// pointer to a buffer it allocated; the bytes are copied into managed memory before that
        /// buffer is released. Otherwise the managed module's GetThumbnailImage is used.
        /// </summary>
        public static ByteArray getThumbnailImage(vdDocument document, String filename)
        {
            lock (document)
            {


                if (Validate() == false)
                {
                    document.RaiseGenericError("vdDocument.Open", "Unsupported File Format");
                    return null;
                }

                if (documentConverter.UseMono == true)
                {
                    IntPtr _imagedata = IntPtr.Zero;
                    // datasize is the number of valid bytes at _imagedata. A zero pointer means no
                    // thumbnail and leads to null.
                    int datasize = documentConverter.lnx_GetThumbnailImage(filename, ref _imagedata);
                    if (_imagedata != IntPtr.Zero)
                    {

                        byte[] imagedata = new byte[datasize];
                        Marshal.Copy(_imagedata, imagedata, 0, datasize);

                        try
                        {
                            // The native buffer is released only after the copy, because the
                            // managed array must be filled first. An exception while freeing is
                            // ignored, since the copy is already complete.
                            documentConverter.lnx_FreeMemory(_imagedata);
                        }
                        catch { }

                        return new ByteArray(imagedata);
                    }

                    return null;
                }

                ManagexFiles manxfiles = vdXFiles.module(document);
                if (manxfiles != null)
                {
                    return manxfiles.GetThumbnailImage(document, filename);
                }
                return null;
            }
        }

        #endregion

        #endregion

        #region External Interface Managed

        #region STL
        /// <summary>
        /// Imports an *.obj object file. the colors and textures on the materials are also supported.
        /// </summary>
        /// <param name="document">The document of the object file.</param>
        /// <param name="filename">The path of the *.obj file.</param>
        /// <returns></returns>
        public static bool OpenOBJ(vdDocument document, String filename)
        {
            // Any exception from OpenOBJ2 is swallowed and turned into false, including one from
            // opening the file, which OpenOBJ2 does outside its own try block.
            lock (document)
            {
                bool res = false;
                try
                {
                    res = ConversionUtilities.OpenOBJ2(document, filename);
                }
                catch { }
                return res;
            }
        }

        /// <summary>
        /// Imports an *.sat(ACIS Sat file format of files that supported by AutoCAD and3DStudio) file. the colors and textures on the materials are also supported.
        /// </summary>
        /// <param name="document">The active document.</param>
        /// <param name="fileName">The filename of the *.sat file.</param>
        /// <returns>True if the file loaded successfully, otherwise false.</returns>
        public static bool OpenSAT(vdDocument document, String fileName)
        {
            // Imports a SAT text file. Each line is read as ASCII bytes, AcisDataToProxyRecords
            // turns the lines into proxy record bytes, and ReadProxy.explodeProxies turns those
            // into entities that are appended to the model.
            lock (document)
            {
                String error = "";
                bool res = false;
                // Undo recording is disabled and the actions stack frozen for the whole import.
                // Both are pushed before the try block and popped after it, so they are restored
                // even when reading fails.
                document.UndoHistory.PushEnable(false);
                document.FreezeActionsStack.Push(true);
                // Existing content is discarded before reading, so a failed import leaves an empty
                // document.
                document.ClearAll();
                try
                {
                    vdArray<byte[]> arr = new vdArray<byte[]>();

                    String str;
                    StreamReader reader = new StreamReader(fileName);
                    // ReadLine strips the line terminator; AcisDataToProxyRecords later appends CR
                    // LF after every line. Encoding.ASCII turns any non-ASCII character into '?'.
                    do
                    {
                        str = reader.ReadLine();
                        if (str == null)
                            break;
                        arr.AddItem(Encoding.ASCII.GetBytes(str));
                    } while (str != null);
                    reader.Close();


                    byte[] data = AcisDataToProxyRecords(arr);

                    // A line entity is bound to the document but never added to it. It is set to
                    // the document defaults and passed to explodeProxies with the proxy bytes,
                    // then released.
                    vdLine lineentity = new vdLine();
                    lineentity.SetUnRegisterDocument(document);

                    lineentity.setDocumentDefaults();
                    vdEntities entities = ReadProxy.explodeProxies(data, document, lineentity);
                    lineentity = null;
                    data = null;

                    // Success needs at least one exploded entity. An empty result leaves res
                    // false, and the error below is raised with whatever message was captured,
                    // which is empty when nothing threw.
                    if (entities != null && entities.Count > 0)
                    {
                        res = true;
                        foreach (vdFigure entity in entities)
                        {
                            // Entities are appended to the model's entity list one by one.
                            document.Model.Entities.AddItem(entity);
                        }
                        entities = null;
                    }
                }
                catch (System.Exception exc)
                {
                    error = exc.Message;
                }
                if (res == false)
                    document.RaiseGenericError(string.Format("Error Open {0} ", fileName), error);

                document.FreezeActionsStack.Pop();
                document.UndoHistory.PopEnable();
                return res;
            }
        }

        /// <summary>
        /// Imports an *.stl(STereoLithography format) file.
        /// </summary>
        /// <param name="document">The active document.</param>
        /// <param name="filename">The filename of the *.stl file.</param>
        /// <returns>True if the file loaded successfully, otherwise false.</returns>
        public static bool OpenSTL(vdDocument document, String filename)
        {
            // Imports an STL file into the cleared document through vdSTL_Format. Undo recording
            // is disabled and the actions stack frozen for the duration.
            lock (document)
            {
                bool res = false;
                document.UndoHistory.PushEnable(false);
                document.FreezeActionsStack.Push(true);
                document.ClearAll();
                vdSTL_Format importer = new vdSTL_Format();
                try
                {
                    // The importer's boolean result becomes the return value.
                    res = importer.Open(filename, document);
                }
                catch
                {
                    // A thrown import is treated as failure: partial content is discarded, and res
                    // stays false.
                    document.ClearAll();
                }

                // EnsureDefaults and ZoomExtents run after success and failure alike, before the
                // frozen state and undo flag are popped.
                document.EnsureDefaults();
                document.ZoomExtents();
                document.FreezeActionsStack.Pop();
                document.UndoHistory.PopEnable();
                return res;
            }
        }

        /// <summary>
        /// Exports the document into a 3d *.stl(STereoLithography format) file. This format is typically used for 3d print.
        /// </summary>
        /// <param name="document">The active document.</param>
        /// <param name="filename">The filename of the exported *.stl file.</param>
        /// <returns>True if the file saved successfully, otherwise false.</returns>
        public static bool SaveSTL(vdDocument document, String filename)
        {
            // The document lock keeps the entities from changing while vdSTL_Format writes them;
            // its boolean result is returned unchanged.
            lock (document)
            {
                vdSTL_Format f = new vdSTL_Format();
                return f.Save(filename, document);
            }
        }
        #endregion

        #region SKP

        /// <summary>
        /// Imports a *.skp (Google SketchUp format)
        /// </summary>
        /// <param name="document">The active docuent.</param>
        /// <param name="filename">The filename of the *.skp file.</param>
        /// <returns>True if succeed,otherwise false.</returns>
        public static bool OpenSKP(vdDocument document, String filename)
        {
            lock (document)
            {
                // Fails early with "Missing Libraries" when the SKUPAPI loader reports itself
                // invalid; in that case the document is not cleared.
                if (SKUPAPI.API_Load.IsValid() == false)
                {
                    document.RaiseGenericError("vdDocument.Open", "Missing Libraries");
                    return false;
                }

                bool res = false;
                document.UndoHistory.PushEnable(false);
                document.FreezeActionsStack.Push(true);
                document.ClearAll();
                vdskupOpen importer = new vdskupOpen();
                try
                {
                    // importer.Open returns an integer, and only 0 counts as success.
                    res = importer.Open(filename, document) == 0;
                }
                catch
                {
                    // A thrown import discards partial content and leaves res false.
                    document.ClearAll();
                }

                document.EnsureDefaults();
                document.FreezeActionsStack.Pop();
                document.UndoHistory.PopEnable();
                return res;
            }
        }

        /// <summary>
        /// Exports the document into *.skp (Google SketchUp format).
        /// </summary>
        /// <param name="document">The active docuent.</param>
        /// <param name="filename">The filename of the *.skp file.</param>
        /// <returns>True if succeed,otherwise false.</returns>
        public static bool SaveSKP(vdDocument document, String filename)
        {
            lock (document)
            {
                // skpRender.Export also reports success as 0.
                return skpRender.Export(filename, document) == 0;
            }
        }

        #endregion

        #region Print Style

        /// <summary>
        /// Imports a print style file into the table through the managed module. It returns integer
        /// codes: 2 when the table, its printer or the printer's document is null, 3 when Validate
        /// fails, 6 on the native path, and 10 when no module loads. Otherwise it returns the
        /// module's own code.
        /// </summary>
        public static int ImportPrintStyle(IvdPrintStyleTable vdpst, string filename)
        {
            vdDocument doc;
            // The assignment inside the condition captures the document used for locking and error
            // reporting. Short-circuiting means Printer.Document is read only after Printer is
            // known to be non-null.
            if (vdpst == null || vdpst.Printer == null || (doc = vdpst.Printer.Document) == null)
                return 2;

            lock (doc)
            {
                if (Validate() == false)
                {
                    doc.RaiseGenericError("ImportPrintStyle", "Unsupported File Format");
                    return 3;
                }

                // The native path has no print style support, so it returns 6 with an error.
                if (documentConverter.UseMono == true)
                {
                    doc.RaiseGenericError("ImportPrintStyle", "Unsupported File Format");
                    return 6;
                }

                ManagexFiles manxfiles = vdXFiles.module(doc);
                if (manxfiles != null)
                {
                    lock (lockThreadObj)
                    {
                        // The parameter is an interface; the as-cast passes null to the module
                        // when the implementation is not a vdPrintStyleTable.
                        return manxfiles.ImportPrintStyle(vdpst as vdPrintStyleTable, filename);
                    }
                }
                return 10;
            }
        }



        /// <summary>
        /// Exports the table into an existing directory through the managed module. The module also
        /// receives a template resource and a sorted array of distinct line weights. Return codes:
        /// 2 for a null table, printer or document, or a missing directory; 3 when Validate fails;
        /// 6 on the native path; 1 for an empty table; 10 when no module loads. Otherwise it
        /// returns the module's own result.
        /// </summary>
        public static int ExportPrintStyle(vdPrintStyleTable vdpst, string DirectoryName)
        {
            vdDocument doc;
            if (vdpst == null || vdpst.Printer == null || (doc = vdpst.Printer.Document) == null)
                return 2;

            lock (doc)
            {
                if (Validate() == false)
                {
                    doc.RaiseGenericError("ExportPrintStyle", "Unsupported File Format");
                    return 3;
                }

                if (documentConverter.UseMono == true)
                {
                    doc.RaiseGenericError("ExportPrintStyle", "Unsupported File Format");
                    return 6;
                }

                // The empty check comes after the back-end checks, so an empty table still gets 3
                // or 6 first.
                if (vdpst.IsEmpty)
                    return 1;

                if (System.IO.Directory.Exists(DirectoryName) == false)
                    return 2;

                SortedDictionary<double, double> lsweights = new SortedDictionary<double, double>();
                // Starts from a fixed list of weights. Every table entry with a non-negative
                // LineWeight is appended, so negative values never reach the exported list.
                DoubleArray weights = new DoubleArray(new double[] { 0, 0.05, 0.09, 0.10, 0.13, 0.15, 0.18, 0.20, 0.25, 0.30, 0.35, 0.40, 0.45, 0.50, 0.53, 0.60, 0.65, 0.70, 0.80, 0.90, 1, 1.06, 1.20, 1.40, 1.58, 2.00, 2.11 });
                {
                    for (int i = 0; i < vdpst.Count; i++)
                    {
                        if ((vdpst[i].LineWeight) < 0)
                            continue;

                        weights.Add(vdpst[i].LineWeight);
                    }

                    // A SortedDictionary keyed by the weight drops duplicates and keeps keys
                    // ascending. For example, an entry weight of 0.25 that is already in the fixed
                    // list adds no new key.
                    for (int i = 0; i < weights.Count; i++)
                    {
                        double we = weights[i];
                        if (lsweights.ContainsKey(we) == false)
                            lsweights.Add(we, we);
                    }

                    {
                        // Keys are copied in the dictionary's ascending order, so lw_array is
                        // sorted and free of duplicates.
                        double[] lw_array = new double[lsweights.Count];
                        int idx = 0;
                        foreach (double k in lsweights.Keys)
                        {
                            lw_array[idx++] = k;
                        }

                        // Template bytes from the assembly resources, passed through untouched to
                        // the module.
                        byte[] acad_ctb = vdxFcnv.Resources.ResourcesEx.acad_ctb;
                        ManagexFiles manxfiles = vdXFiles.module(doc);
                        if (manxfiles != null)
                        {
                            lock (lockThreadObj)
                            {
                                return manxfiles.ExportPrintStyle(vdpst, DirectoryName, acad_ctb, lw_array);
                            }
                        }
                        return 10;
                    }
                }
            }
        }

        #endregion

        #region Dwg Dxf

        /// <summary>
        /// Opens DWG-family files. When UseMono is set, or the file is .dwg and the top-most
        /// document's ImportDWGFlags include UsexFilesDwgImport, a .dxf is opened directly and any
        /// other file is converted to a temporary DXF and opened. Otherwise the managed module
        /// chooses OpenDgn, OpenDwf, OpenCollada, OpenSTEP or OpenDwg by extension. A failed
        /// managed open clears the password stored for the file.
        /// </summary>
        public static bool OpenDwg(vdDocument document, string filename)
        {
            lock (document)
            {
                bool res = false;

                if (Validate() == false)
                {
                    document.RaiseGenericError("vdDocument.Open", "Unsupported File Format");
                    return false;
                }

                // The flag route applies only to .dwg files; other extensions with the flag set
                // still go to the managed module unless UseMono is on. The flags are read from
                // TopMostDocumet, not from this document.
                if (documentConverter.UseMono == true || (Activator.IsExtensionOf(filename, ".dwg") && (document.TopMostDocumet.FileProperties.ImportDWGFlags & ImportDwgFlags.UsexFilesDwgImport) == ImportDwgFlags.UsexFilesDwgImport))
                {
                    // On this route a .dxf needs no conversion and is opened as is.
                    if (Activator.IsExtensionOf(filename, ".dxf") == true)
                    {
                        try
                        {
                            res = document.Open(filename);
                        }
                        catch (Exception exc)
                        {
                            document.RaiseGenericError("vdDocument.Open", exc.Message);
                            res = false;
                        }
                        return res;
                    }
                    else
                    {
                        // The document is reset before conversion, so it is empty even if the
                        // conversion then fails.
                        document.New();

                        string filenameout = documentConverter.getTempFileName(".dxf");
                        // SupportPath is saved so the source file's directory can be appended
                        // while the converted DXF opens. It is restored afterwards whether the
                        // open worked, failed or threw.
                        string sp = document.SupportPath;
                        try
                        {
                            // The DXF version is always Default here. Unused blocks are purged
                            // when ImportDWGFlags include XFilesDwgImportPurgeUnusedBlocks, a flag
                            // only the managed converter receives.
                            res = ConvertDwg2Dxf(document, filename, filenameout, DxfVersion.Default, (document.TopMostDocumet.FileProperties.ImportDWGFlags & ImportDwgFlags.XFilesDwgImportPurgeUnusedBlocks) == ImportDwgFlags.XFilesDwgImportPurgeUnusedBlocks);
                            if (res)
                            {
                                document.SupportPath += ";" + Path.GetDirectoryName(filename);
                                res = document.Open(filenameout);
                                // Post-open handling per source type runs only on the native path.
                                // For .dwf, ClearDocument embeds images and resets printers, then
                                // the model and every layout are zoomed to extents with printer
                                // paper hidden.
                                if (res == true && documentConverter.UseMono == true && Activator.IsExtensionOf(filename, ".dwf") == true)
                                {
                                    documentConverter.ClearDocument(document);
                                    document.Model.ZoomExtents();
                                    foreach (vdLayout lay in document.LayOuts)
                                    {
                                        lay.ZoomExtents();
                                        lay.DisableShowPrinterPaper = true;
                                    }
                                }
                                else if (res == true && documentConverter.UseMono == true && Activator.IsExtensionOf(filename, ".dae") == true)
                                {
                                    // For .dae, clearing ActiveLayOut shows the model, which is
                                    // switched to rendered mode and zoomed.
                                    document.ActiveLayOut = null;
                                    documentConverter.ClearDocument(document);
                                    document.Model.RenderMode = VectorDraw.Render.vdRender.Mode.Render;
                                    document.Model.ZoomExtents();
                                }
                                else if (res == true && documentConverter.UseMono == true && (Activator.IsExtensionOf(filename, ".stp") == true || Activator.IsExtensionOf(filename, ".step") == true))
                                {
                                    // For .stp and .step, layouts with no entities are flagged
                                    // Deleted, ignoring errors per layout, before RemoveAll is
                                    // called on the layout collection. The model is then rendered
                                    // and zoomed.
                                    document.ActiveLayOut = null;
                                    foreach (vdLayout lay in document.LayOuts)
                                    {
                                        try
                                        {
                                            if (lay.Entities.Count == 0)
                                                lay.Deleted = true;
                                        }
                                        catch { }
                                    }
                                    document.LayOuts.RemoveAll();
                                    documentConverter.ClearDocument(document);
                                    document.Model.RenderMode = VectorDraw.Render.vdRender.Mode.Render;
                                    document.Model.ZoomExtents();
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            document.RaiseGenericError("vdDocument.Open", exc.Message);
                            res = false;
                        }
                        // Restores the caller's SupportPath on every path, including after an
                        // exception.
                        document.SupportPath = sp;
                        try
                        {
                            // The temporary DXF is deleted even after a failure. A delete error is
                            // reported but does not change the result.
                            File.Delete(filenameout);
                        }
                        catch (Exception exc)
                        {
                            document.RaiseGenericError("vdDocument.Open", exc.Message);
                        }
                        return res;
                    }
                }

                ManagexFiles manxfiles = vdXFiles.module(document);
                if (manxfiles != null)
                {
                    // Only the .dgn call takes lockThreadObj; the other module calls here run
                    // under the document lock alone.
                    if (Activator.IsExtensionOf(filename, ".dgn") == true)
                    {
                        lock (lockThreadObj)
                        {
                            res = manxfiles.OpenDgn(document, filename);
                        }
                    }
                    else if (Activator.IsExtensionOf(filename, ".dwf") == true)
                    {
                        res = manxfiles.OpenDwf(document, filename);
                    }
                    else if (Activator.IsExtensionOf(filename, ".dae") == true)
                    {
                        res = manxfiles.OpenCollada(document, filename);
                    }
                    else if (Activator.IsExtensionOf(filename, ".step") == true || Activator.IsExtensionOf(filename, ".stp") == true)
                    {
                        res = manxfiles.OpenSTEP(document, filename);
                    }
                    else
                    {
                        res = manxfiles.OpenDwg(document, filename);
                    }

                    // Every failed managed open calls vdDocument.ClearPassWord for the file, the
                    // same step the PDF methods take on failure.
                    if (res == false)
                        vdDocument.ClearPassWord(filename);

                    return res;
                }
                return false;
            }
        }

        /// <summary>
        /// Builds a new vdDocumentComponent whose model holds one vdPolyface per pen-style group
        /// returned by PrimitivesExport.Export(document). Triangles and then quads of each group
        /// are copied into that polyface, with texture coordinates and an image definition when the
        /// group has a valid material image. Each polyface carries the XProperty ColladaExport.
        /// Returns null when no polyface was produced, so callers report "Drawing does not contain
        /// 3d faces".
        /// </summary>
        public static vdDocumentComponent ConvertToMeshes(vdDocument document)
        {
            vdDocumentComponent doc = new vdDocumentComponent();
            vdDocument meshesDoc = doc.Document;
            // Copies the palette so colors in the new document match the source document.
            meshesDoc.Palette.CopyFrom(document.Palette);
            RenderFormats.PrimitiveRender3d.PrimitivesRender primRender = VectorDraw.Render.PrimitivesExport.Export(document);

            // Progress advances once per pen-style group.
            document.MeterProgress.start("Converting Entities", primRender.items.Count);
            int cnt_images = 0;
            foreach (RenderFormats.PrimitiveRender3d.PenStylePrimitiveObjects penobj in primRender.items)
            {
                cnt_images++;
                bool addMaterial = false;
                vdColor pencolor = new vdColor();
                pencolor.SetUnRegisterDocument(meshesDoc);
                pencolor.SystemColor = penobj.penstyle.color;
                pencolor.MaterialMatrix = penobj.penstyle.MaterialMatrix;
                // Transparency 0..1 is scaled and truncated to a byte; for example 0.5 gives 127.
                pencolor.AlphaBlending = (byte)(penobj.penstyle.Transparency * 255.0);

                if (penobj.penstyle.MaterialImage != null && penobj.penstyle.MaterialImage.IsValid() == true)
                {
                    // Images are named from the running group counter, which starts at 1, so the
                    // third group's image is image_3.
                    vdImageDef vdimage = meshesDoc.Images.Add(String.Format("image_{0}", cnt_images));
                    vdimage.InternalSetBytes(new ByteArray(penobj.penstyle.MaterialImage.GetImageBytes()));
                    pencolor.MaterialImage = vdimage;
                    addMaterial = true;
                }

                // Vertices, faces and texture coordinates are appended directly to the polyface's
                // lists.
                vdPolyface pface = new vdPolyface(meshesDoc);
                pface.PenColor = pencolor;
                gPoints vertexlist = pface.VertexList;
                Int32Array facelist = pface.FaceList;
                DoubleArray texcoords = new DoubleArray();

                // Triangles are handled in one pass and quads in a second, and texture coordinates
                // are appended in the same order, so they stay aligned face by face.
                foreach (RenderFormats.PrimitiveRender3d.Primitive primitive in penobj.items)
                {
                    if (primitive is RenderFormats.PrimitiveRender3d.TRIANGLE)
                    {
                        RenderFormats.PrimitiveRender3d.TRIANGLE triangle = primitive as RenderFormats.PrimitiveRender3d.TRIANGLE;
                        int cnt = vertexlist.Count;
                        vertexlist.Add(triangle.p1);
                        vertexlist.Add(triangle.p2);
                        vertexlist.Add(triangle.p3);

                        // Each triangle becomes a five-entry face: the 1-based indices of its
                        // three new vertices, the first repeated as a fourth corner, then -1. With
                        // 6 vertices already present, the face is 7, 8, 9, 7, -1.
                        facelist.Add(cnt + 1);
                        facelist.Add(cnt + 2);
                        facelist.Add(cnt + 3);
                        facelist.Add(cnt + 1);
                        facelist.Add(-1);

                        if (addMaterial == true)
                        {
                            // Eight values per face: u and v for each corner, with the first
                            // corner's pair repeated to match the repeated fourth index.
                            texcoords.Add(triangle.tp1.x);
                            texcoords.Add(triangle.tp1.y);
                            texcoords.Add(triangle.tp2.x);
                            texcoords.Add(triangle.tp2.y);
                            texcoords.Add(triangle.tp3.x);
                            texcoords.Add(triangle.tp3.y);
                            texcoords.Add(triangle.tp1.x);
                            texcoords.Add(triangle.tp1.y);
                        }
                    }
                }

                // Second pass for quads, so all of a group's triangle faces come before its quad
                // faces.
                foreach (RenderFormats.PrimitiveRender3d.Primitive primitive in penobj.items)
                {
                    if (primitive is RenderFormats.PrimitiveRender3d.MESH)
                    {
                        RenderFormats.PrimitiveRender3d.MESH mesh = primitive as RenderFormats.PrimitiveRender3d.MESH;
                        // EnsureTextures runs before textureCoords is read, which the loop below
                        // does when the group has a material image.
                        mesh.EnsureTextures();

                        int cnt_indices = 0;
                        // The mesh's FaceList is read in steps of five, and only the first four
                        // entries are corners. A negative entry marks its edge invisible; that is
                        // recorded in bits 0 to 3 of visiblemask and restored as a negative index
                        // on the copied face.
                        for (int i = 0; i < mesh.FaceList.Count; i += 5)
                        {
                            int visiblemask = 0;
                            if (mesh.FaceList[i] < 0) visiblemask |= 1;
                            if (mesh.FaceList[i + 1] < 0) visiblemask |= 2;
                            if (mesh.FaceList[i + 2] < 0) visiblemask |= 4;
                            if (mesh.FaceList[i + 3] < 0) visiblemask |= 8;

                            // Abs then minus one turns a signed 1-based index into a 0-based
                            // position; for example -5 gives 4.
                            int idx1 = Math.Abs(mesh.FaceList[i]) - 1;
                            int idx2 = Math.Abs(mesh.FaceList[i + 1]) - 1;
                            int idx3 = Math.Abs(mesh.FaceList[i + 2]) - 1;
                            int idx4 = Math.Abs(mesh.FaceList[i + 3]) - 1;

                            {
                                int cnt = vertexlist.Count;
                                // Vertices are transformed by object2view and copied per face, so
                                // vertices shared inside the mesh are duplicated in the output.
                                vertexlist.Add(mesh.object2view.Transform(mesh.VertexList[idx1]));
                                vertexlist.Add(mesh.object2view.Transform(mesh.VertexList[idx2]));
                                vertexlist.Add(mesh.object2view.Transform(mesh.VertexList[idx3]));
                                vertexlist.Add(mesh.object2view.Transform(mesh.VertexList[idx4]));

                                // With 10 existing vertices and visiblemask 2, the face becomes
                                // 11, -12, 13, 14, -1.
                                facelist.Add((cnt + 1) * ((visiblemask & 1) == 1 ? -1 : 1));
                                facelist.Add((cnt + 2) * ((visiblemask & 2) == 2 ? -1 : 1));
                                facelist.Add((cnt + 3) * ((visiblemask & 4) == 4 ? -1 : 1));
                                facelist.Add((cnt + 4) * ((visiblemask & 8) == 8 ? -1 : 1));
                                facelist.Add(-1);
                            }
                            if (addMaterial == true)
                            {
                                // Eight texture values per quad, read in order. cnt_indices runs
                                // across all quads of this mesh, so the third quad reads values 16
                                // to 23.
                                texcoords.Add(mesh.textureCoords[cnt_indices++]);
                                texcoords.Add(mesh.textureCoords[cnt_indices++]);

                                texcoords.Add(mesh.textureCoords[cnt_indices++]);
                                texcoords.Add(mesh.textureCoords[cnt_indices++]);

                                texcoords.Add(mesh.textureCoords[cnt_indices++]);
                                texcoords.Add(mesh.textureCoords[cnt_indices++]);

                                texcoords.Add(mesh.textureCoords[cnt_indices++]);
                                texcoords.Add(mesh.textureCoords[cnt_indices++]);
                            }
                        }
                    }

                }

                // Groups that produced no face add no entity, though an image added for the group
                // stays in the image table.
                if (facelist.Count > 0)
                {
                    // The texture list is attached even when empty, for groups without material.
                    pface.TexCoords = texcoords;
                    pface.XProperties.Add("ColladaExport", true);
                    meshesDoc.Model.Entities.AddItem(pface);
                }
                document.MeterProgress.Progress();
            }
            document.MeterProgress.stop();

            // A component whose model is still empty is reported as null.
            if (meshesDoc.Model.Entities.Count == 0)
                return null;

            return doc;
        }
        /// <summary>
        /// Writes an OBJ file and a companion .mtl file from the document's render primitives. Each
        /// pen-style group becomes an OBJ group pf_N using material material_N, whose Kd and d come
        /// from the pen color and alpha. A material image is saved next to the file and referenced
        /// by map_Kd. Vertices are written per face without sharing, face indices are running
        /// 1-based counts over the whole file, and the names of the extra files are reported
        /// through RaiseExportedExtraFiles.
        /// </summary>
        public static bool SaveOBJ(vdDocument document, String filename)
        {
            lock (document)
            {
                bool res = true;
                StreamWriter mtl_writer = null;
                StreamWriter writer = null;
                try
                {
                    // The .mtl name replaces the last four characters of filename, so a
                    // three-letter extension is expected; C:\a\b.obj becomes C:\a\b.mtl.
                    String mtlfile = filename.Substring(0, filename.Length - 4) + ".mtl";
                    StringArray files = new StringArray();
                    files.AddItem(mtlfile);
                    mtl_writer = new StreamWriter(mtlfile);
                    writer = new StreamWriter(filename);
                    // mtllib names only the file, so the .mtl has to stay beside the .obj.
                    writer.WriteLine(string.Format("mtllib {0}.mtl", Path.GetFileNameWithoutExtension(filename)));
                    RenderFormats.PrimitiveRender3d.PrimitivesRender primRender = VectorDraw.Render.PrimitivesExport.Export(document);
                    document.MeterProgress.start("Converting Entities", primRender.items.Count);
                    // cnt_indexes and cnt_texture_indexes carry the totals written by earlier
                    // groups, so indices keep rising across groups.
                    int cnt_indexes = 0;
                    int cnt_texture_indexes = 0;
                    int cnt_images = 0;
                    foreach (RenderFormats.PrimitiveRender3d.PenStylePrimitiveObjects penobj in primRender.items)
                    {
                        cnt_images++;
                        // Groups and materials share the same running number, so group pf_3 always
                        // uses material_3.
                        writer.WriteLine(string.Format("g pf_{0}", cnt_images)); //Group Name
                        writer.WriteLine(string.Format("usemtl material_{0}", cnt_images)); //Material Name
                        Color pencolor = penobj.penstyle.color;
                        mtl_writer.WriteLine(string.Format("newmtl material_{0}", cnt_images));
                        // Numbers are formatted with Activator.GetNumberFormat(), the provider the
                        // OBJ and MTL readers below parse with. Channels are scaled to 0..1, so R
                        // 128 writes 0.5 with the 0.## pattern.
                        mtl_writer.WriteLine(string.Format(Activator.GetNumberFormat(), "Kd {0:0.##} {1:0.##} {2:0.##}", pencolor.R / 255.0, pencolor.G / 255.0, pencolor.B / 255.0));
                        mtl_writer.WriteLine(string.Format(Activator.GetNumberFormat(), "d {0:0.##}", penobj.penstyle.alpha / 255.0));

                        // Only a null check on the image decides whether texture lines and map_Kd
                        // are written for this group.
                        bool addMaterial = penobj.penstyle.MaterialImage != null;
                        if (addMaterial == true)
                        {
                            // Image names come from the OBJ name with spaces replaced; "my
                            // part.obj" in group 2 gives my_part_image_2.jpg.
                            String imagename = (Path.GetFileNameWithoutExtension(filename) + "_image_").Replace(" ", "_");
                            String path = Path.GetDirectoryName(filename) + Path.DirectorySeparatorChar;
                            String imagenamemtl = imagename + cnt_images.ToString() + ".jpg";
                            mtlfile = path + imagenamemtl;
                            files.AddItem(mtlfile);
                            penobj.penstyle.MaterialImage.Save(mtlfile);

                            mtl_writer.WriteLine("map_Kd " + imagenamemtl);
                        }
                        // cnt_vindexes counts the vertices written for this group. Added to
                        // cnt_indexes, it gives the 1-based index of the last vertex written.
                        int cnt_vindexes = 0;
                        foreach (RenderFormats.PrimitiveRender3d.Primitive primitive in penobj.items)
                        {
                            if (primitive is RenderFormats.PrimitiveRender3d.TRIANGLE)
                            {
                                RenderFormats.PrimitiveRender3d.TRIANGLE triangle = primitive as RenderFormats.PrimitiveRender3d.TRIANGLE;
                                writer.WriteLine(String.Format(Activator.GetNumberFormat(), "v {0:0.######} {1:0.######} {2:0.######}", triangle.p1.x, triangle.p1.y, triangle.p1.z));
                                cnt_vindexes++;
                                writer.WriteLine(String.Format(Activator.GetNumberFormat(), "v {0:0.######} {1:0.######} {2:0.######}", triangle.p2.x, triangle.p2.y, triangle.p2.z));
                                cnt_vindexes++;
                                writer.WriteLine(String.Format(Activator.GetNumberFormat(), "v {0:0.######} {1:0.######} {2:0.######}", triangle.p3.x, triangle.p3.y, triangle.p3.z));
                                cnt_vindexes++;
                                if (addMaterial == true)
                                {

                                    writer.WriteLine(String.Format(Activator.GetNumberFormat(), "vt {0:0.######} {1:0.######}", triangle.tp1.x, triangle.tp1.y));
                                    writer.WriteLine(String.Format(Activator.GetNumberFormat(), "vt {0:0.######} {1:0.######}", triangle.tp2.x, triangle.tp2.y));
                                    writer.WriteLine(String.Format(Activator.GetNumberFormat(), "vt {0:0.######} {1:0.######}", triangle.tp3.x, triangle.tp3.y));


                                    // In textured groups one vt line is written per vertex, so
                                    // texture indices advance with vertex indices.
                                    // cnt_texture_indexes grows only for textured groups, which
                                    // keeps it equal to the number of vt lines so far. With 9
                                    // earlier vertices and 3 earlier vt lines, the first triangle
                                    // writes f 10/4 11/5 12/6.
                                    writer.WriteLine(String.Format("f {0}/{1} {2}/{3} {4}/{5}", cnt_indexes + cnt_vindexes - 2, cnt_texture_indexes + cnt_vindexes - 2, cnt_indexes + cnt_vindexes - 1, cnt_texture_indexes + cnt_vindexes - 1, cnt_indexes + cnt_vindexes, cnt_texture_indexes + cnt_vindexes));
                                }
                                else
                                    writer.WriteLine(String.Format("f {0} {1} {2}", cnt_indexes + cnt_vindexes - 2, cnt_indexes + cnt_vindexes - 1, cnt_indexes + cnt_vindexes));
                            }
                        }

                        // Quads come after triangles, mirroring ConvertToMeshes, and use the same
                        // running counters.
                        foreach (RenderFormats.PrimitiveRender3d.Primitive primitive in penobj.items)
                        {
                            if (primitive is RenderFormats.PrimitiveRender3d.MESH)
                            {
                                RenderFormats.PrimitiveRender3d.MESH mesh = primitive as RenderFormats.PrimitiveRender3d.MESH;
                                mesh.EnsureTextures();
                                for (int i = 0; i < mesh.FaceList.Count; i += 5)
                                {
                                    // i4 is the quad number; its texture values start at i4 * 8,
                                    // so the third quad (i = 10) reads textureCoords[16] to [23].
                                    int i4 = i / 5;
                                    int idx1 = Math.Abs(mesh.FaceList[i]) - 1;
                                    int idx2 = Math.Abs(mesh.FaceList[i + 1]) - 1;
                                    int idx3 = Math.Abs(mesh.FaceList[i + 2]) - 1;
                                    int idx4 = Math.Abs(mesh.FaceList[i + 3]) - 1;

                                    gPoint p1 = mesh.object2view.Transform(mesh.VertexList[idx1]);
                                    gPoint p2 = mesh.object2view.Transform(mesh.VertexList[idx2]);
                                    gPoint p3 = mesh.object2view.Transform(mesh.VertexList[idx3]);
                                    gPoint p4 = mesh.object2view.Transform(mesh.VertexList[idx4]);

                                    writer.WriteLine(String.Format(Activator.GetNumberFormat(), "v {0:0.######} {1:0.######} {2:0.######}", p1.x, p1.y, p1.z));
                                    cnt_vindexes++;
                                    writer.WriteLine(String.Format(Activator.GetNumberFormat(), "v {0:0.######} {1:0.######} {2:0.######}", p2.x, p2.y, p2.z));
                                    cnt_vindexes++;
                                    writer.WriteLine(String.Format(Activator.GetNumberFormat(), "v {0:0.######} {1:0.######} {2:0.######}", p3.x, p3.y, p3.z));
                                    cnt_vindexes++;
                                    writer.WriteLine(String.Format(Activator.GetNumberFormat(), "v {0:0.######} {1:0.######} {2:0.######}", p4.x, p4.y, p4.z));
                                    cnt_vindexes++;

                                    if (addMaterial == true)
                                    {
                                        int cor = i4 * 4 * 2;

                                        writer.WriteLine(String.Format(Activator.GetNumberFormat(), "vt {0:0.######} {1:0.######}", mesh.textureCoords[cor++], mesh.textureCoords[cor++]));
                                        writer.WriteLine(String.Format(Activator.GetNumberFormat(), "vt {0:0.######} {1:0.######}", mesh.textureCoords[cor++], mesh.textureCoords[cor++]));
                                        writer.WriteLine(String.Format(Activator.GetNumberFormat(), "vt {0:0.######} {1:0.######}", mesh.textureCoords[cor++], mesh.textureCoords[cor++]));
                                        writer.WriteLine(String.Format(Activator.GetNumberFormat(), "vt {0:0.######} {1:0.######}", mesh.textureCoords[cor++], mesh.textureCoords[cor++]));
                                        // Quad faces list four vertex/texture pairs, ending at the
                                        // vertex just written.
                                        writer.WriteLine(String.Format("f {0}/{1} {2}/{3} {4}/{5}  {6}/{7}", cnt_indexes + cnt_vindexes - 3, cnt_texture_indexes + cnt_vindexes - 3, cnt_indexes + cnt_vindexes - 2, cnt_texture_indexes + cnt_vindexes - 2, cnt_indexes + cnt_vindexes - 1, cnt_texture_indexes + cnt_vindexes - 1, cnt_indexes + cnt_vindexes, cnt_texture_indexes + cnt_vindexes));
                                    }
                                    else
                                        writer.WriteLine(String.Format("f {0} {1} {2} {3}", cnt_indexes + cnt_vindexes - 3, cnt_indexes + cnt_vindexes - 2, cnt_indexes + cnt_vindexes - 1, cnt_indexes + cnt_vindexes));
                                }
                            }
                        }

                        // Moves the running totals past this group. Texture indices move only when
                        // this group wrote vt lines.
                        cnt_indexes += cnt_vindexes;
                        if (addMaterial == true)
                            cnt_texture_indexes += cnt_vindexes;

                        document.MeterProgress.Progress();
                    }
                    document.MeterProgress.stop();

                    // Writers are closed before the extra files are reported, so their content is
                    // on disk. The finally block closes them again on the error path, where the
                    // second Close changes nothing.
                    writer.Close();
                    mtl_writer.Close();
                    document.RaiseExportedExtraFiles(filename, files.ToStringArray());
                }
                catch (System.Exception exc)
                {
                    document.RaiseGenericError("vdDocument.Save", exc.Message);
                    res = false;
                }
                finally
                {
                    if (writer != null)
                        writer.Close();
                    if (mtl_writer != null)
                        mtl_writer.Close();
                }
                return res;
            }
        }

        /// <summary>
        /// Parses the .mtl beside the given file into a vdXProperties that maps each material name
        /// to a nested vdXProperties. The nested keys are map_ka, map_kd and map_ks (file names),
        /// Kd (a Color) and d (an alpha byte). Lines before the first valid newmtl are ignored. Any
        /// error, such as a missing file or a number that does not parse, stops parsing and returns
        /// what was read so far.
        /// </summary>
        private static vdXProperties readMTLTextures(string filename)
        {
            // Same four-character extension swap as SaveOBJ; a name that already ends in .mtl maps
            // to itself.
            filename = filename.Substring(0, filename.Length - 4) + ".mtl";
            vdXProperties props = new vdXProperties();
            vdXProperties curritem = null;
            TextReader reader = null;
            try
            {
                reader = new StreamReader(filename);
                String line = reader.ReadLine();
                while (line != null)
                {
                    // Only spaces and tabs are trimmed. Tokens below are split on spaces only, so
                    // a tab between a keyword and its value stays inside the token.
                    line = line.Trim(new char[] { ' ', '\t' });
                    if (line.StartsWith("newmtl", StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        String[] str = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (str.Length > 1)
                        {
                            curritem = new vdXProperties();
                            // Assigns by name, so a repeated material name replaces the earlier
                            // entry. A newmtl without a name sets curritem to null, and its
                            // following lines are ignored.
                            props[str[1]] = curritem;
                        }
                        else
                            curritem = null;
                    }
                    else if (curritem != null && line.StartsWith("map_Ka", StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        String[] str = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (str.Length > 1)
                        {
                            curritem["map_ka"] = str[1];
                        }
                    }
                    else if (curritem != null && line.StartsWith("map_Kd", StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        String[] str = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (str.Length > 1)
                        {
                            curritem["map_kd"] = str[1];
                        }
                    }
                    else if (curritem != null && line.StartsWith("map_Ks", StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        String[] str = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (str.Length > 1)
                        {
                            curritem["map_ks"] = str[1];
                        }
                    }
                    else if (curritem != null && line.StartsWith("Kd", StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        String[] str = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (str.Length == 4)
                        {
                            byte r = 255;
                            byte g = 255;
                            byte b = 255;
                            r = (byte)(double.Parse(str[1], Activator.GetNumberFormat()) * 255);
                            g = (byte)(double.Parse(str[2], Activator.GetNumberFormat()) * 255);
                            b = (byte)(double.Parse(str[3], Activator.GetNumberFormat()) * 255);
                            curritem["Kd"] = Color.FromArgb(r, g, b);
                        }
                    }
                    else if (curritem != null && line.StartsWith("d", StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        String[] str = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (str.Length == 2 && string.Compare(str[0], "d", true) == 0)
                        {
                            byte d = (byte)(double.Parse(str[1], Activator.GetNumberFormat()) * 255);
                            // A value of 0 (fully transparent) is stored as 255, which is opaque.
                            if (d == 0)
                                d = 255;
                            curritem["d"] = d;
                        }
                    }
                    else if (curritem != null && line.StartsWith("Tr", StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        String[] str = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (str.Length == 2)
                        {
                            // Tr is the inverse of d: Tr 0.25 gives 255 - 63 = 192. Whichever of d
                            // and Tr comes later in a material wins.
                            byte d = (byte)(255 - (byte)(double.Parse(str[1], Activator.GetNumberFormat()) * 255));
                            if (d == 0)
                                d = 255;
                            curritem["d"] = d;
                        }
                    }
                    line = reader.ReadLine();
                }
            }
            catch { }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            return props;
        }

        /// <summary>
        /// Keeps only the vertices on the polyface referenced by the facelist. And deletes the rest.
        /// </summary>
        /// <param name="pface"></param>
        private static void OBJ_Set_PFace_Verts(vdPolyface pface, gPoints VertexList)
        {
            Dictionary<int, int> keeplist = new Dictionary<int, int>();
            int idx;
            gPoint p;

            int i = 0;
            int j = 0;

            gPoints nv = new gPoints();
            for (i = 0; i < pface.FaceList.Count; i += 5)
            {
                j = i;
                for (j = i; j < (i + 4); j++)
                {
                    int sign = 1;

                    int signedidx = pface.FaceList[j];
                    // The sign is split off and put back after renumbering, so a negative entry
                    // stays negative.
                    if (signedidx < 0)
                        sign = -1;
                    idx = (signedidx * sign);

                    // FaceList entries are 1-based positions in VertexList, hence idx - 1.
                    p = VertexList[idx - 1];

                    if (keeplist.ContainsKey(idx) == false)
                    {
                        nv.Add(p);
                        // nv.Count just after Add is the new vertex's 1-based position.
                        keeplist.Add(idx, nv.Count);
                    }
                    pface.FaceList[j] = keeplist[idx] * sign;
                }
            }
            pface.VertexList = nv;
        }

        /// <summary>
        /// Resolves a name relative to the OBJ file's folder. If that combined path exists, its
        /// full path is returned; otherwise the name comes back unchanged, and an empty name stays
        /// empty. Characters that FileInfo rejects throw, which is caught and treated as not found.
        /// </summary>
        private static String FindObjFileItem(string ObjFileName, String FileItem)
        {
            if (FileItem != "")
            {
                FileInfo file_info = null;
                String path = Path.GetDirectoryName(ObjFileName) + Path.DirectorySeparatorChar + FileItem;
                try
                {
                    file_info = new FileInfo(path);
                }
                catch
                {
                    file_info = null;
                }

                if (file_info != null && file_info.Exists == true)
                    FileItem = file_info.FullName;
            }
            return FileItem;

        }

        /// <summary>
        /// Parses an OBJ file line by line. Vertices and texture vertices are collected for the
        /// whole file; face indices and texture coordinates gather in the current group until
        /// usemtl, g or the end of file closes the group into a vdPolyface with the current color.
        /// Each polyface's vertices are then compacted by OBJ_Set_PFace_Verts, and mergeOBJFaces
        /// either merges them into one or they are added separately. Returns true when the model
        /// ends up with any entity.
        /// </summary>
        private static bool OpenOBJ2(vdDocument document, String filename)
        {
            lock (document)
            {
                vdArray<vdPolyface> polyfaces = new vdArray<vdPolyface>();

                gPoints texcoordinateslist = new gPoints();
                gPoints vertexlist = new gPoints();

                DoubleArray texcoords = new DoubleArray();
                Int32Array vertexindices = new Int32Array();

                vdXProperties materials = new vdXProperties();
                // The first group's color is bound to the document; colors created by later usemtl
                // lines are not bound here.
                vdColor currentColor = new vdColor(vdColor.ColorType.DrawOrderColor);
                currentColor.SetUnRegisterDocument(document);

                String str;
                // The file is opened outside the try block, so a missing file throws to the
                // caller, where OpenOBJ swallows it.
                Stream s = new FileStream(filename, FileMode.Open, FileAccess.Read);
                TextReader reader = new StreamReader(s);
                try
                {
                    int TotalCharC = 0;
                    document.MeterProgress.start("Converting Entities", s.Length);
                    while ((str = reader.ReadLine()) != null)
                    {
                        // Progress treats each line as its length plus two bytes for CR LF, so
                        // files with other line endings or multi-byte characters show an
                        // approximate ratio.
                        TotalCharC += str.Length + 2;
                        document.MeterProgress.SetProgressBarPercent((double)TotalCharC / (double)s.Length);

                        // A comment starts at the first '#' anywhere in the line, including after
                        // data.
                        int idx = str.IndexOf('#', 0);
                        if (idx >= 0)
                            str = str.Substring(0, idx);
                        str = str.Trim();
                        if (str == "")
                            continue;

                        String[] strarray = str.Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < strarray.Length; i++)
                        {
                            strarray[i] = strarray[i].Trim();
                        }
                        // Keywords without an argument are skipped, so the length check inside
                        // usemtl below never fails.
                        if (strarray.Length < 2)
                            continue;

                        String what = strarray[0];

                        switch (what)
                        {
                            case "mtllib":
                                // Takes the text between "mtllib" and the first ".mtl", so the
                                // name may contain spaces: "mtllib my mats.mtl" gives "my
                                // mats.mtl". A line without ".mtl" makes IndexOf return -1 and
                                // Substring throw, which ends parsing through the catch.
                                String mtlname = str.Substring("mtllib".Length, str.IndexOf(".mtl") - "mtllib".Length).Trim() + ".mtl";
                                materials = readMTLTextures(FindObjFileItem(filename, mtlname));
                                break;
                            case "usemtl":
                                // usemtl closes the current group with its current color before a
                                // new color is prepared for the faces that follow.
                                if (vertexindices.Count > 0)
                                {
                                    vdPolyface face = new vdPolyface(document);
                                    face.PenColor = currentColor;
                                    face.FaceList = vertexindices;
                                    face.TexCoords = texcoords;

                                    polyfaces.AddItem(face);
                                }
                                texcoords = new DoubleArray();
                                vertexindices = new Int32Array();
                                currentColor = new vdColor(vdColor.ColorType.DrawOrderColor);

                                if (strarray.Length < 2)
                                    break;

                                // A name missing from the material map leaves the new default
                                // color in place.
                                object odata = materials[strarray[1]];
                                if (odata is vdXProperties)
                                {
                                    vdXProperties props = (vdXProperties)odata;
                                    currentColor.SystemColor = currentColor.SystemColor;
                                    String materialName = strarray[1];
                                    // Kd and d come from readMTLTextures. The image name comes
                                    // from the first of map_Kd, map_Ka and map_Ks that is present.
                                    if (props["Kd"] != null)
                                    {
                                        currentColor.SystemColor = (Color)props["Kd"];
                                    }

                                    if (props["d"] != null)
                                    {
                                        currentColor.AlphaBlending = (byte)props["d"];
                                    }
                                    String image_filename = "";
                                    if (props["map_Kd"] != null)
                                    {
                                        image_filename = (string)props["map_Kd"];
                                    }
                                    else if (props["map_Ka"] != null)
                                    {
                                        image_filename = (string)props["map_Ka"];
                                    }
                                    else if (props["map_Ks"] != null)
                                    {
                                        image_filename = (string)props["map_Ks"];
                                    }


                                    // The image path is resolved next to the OBJ file. An empty
                                    // name means the material has no image.
                                    image_filename = FindObjFileItem(filename, image_filename);
                                    if (image_filename != "")
                                    {
                                        // The image definition is named after the material.
                                        vdImageDef image = document.Images.Add(materialName);
                                        image.FileName = image_filename;
                                        currentColor.MaterialImage = image;
                                    }
                                    // A plain color equal to the palette background is replaced by
                                    // the foreground color, so the faces stay visible against the
                                    // background.
                                    if (currentColor.ColorFlag == vdColor.ColorTypeFlag.BYCOLORFLAG)
                                    {
                                        if (currentColor.SystemColor.ToArgb() == document.Palette.Background.ToArgb())
                                        {
                                            currentColor.SystemColor = document.Palette.Forground;
                                        }
                                    }
                                }
                                break;
                            case "v":
                                {
                                    double vx = 0, vy = 0, vz = 0;
                                    if (strarray.Length > 1)
                                        vx = double.Parse(strarray[1], Activator.GetNumberFormat());
                                    if (strarray.Length > 2)
                                        vy = double.Parse(strarray[2], Activator.GetNumberFormat());
                                    if (strarray.Length > 3)
                                        vz = double.Parse(strarray[3], Activator.GetNumberFormat());

                                    // Missing coordinates default to 0.
                                    vertexlist.Add(vx, vy, vz);
                                }
                                break;
                            case "vt":
                                {
                                    // Missing texture values default to u = 0, v = 0, w = 1; only
                                    // u and v are later copied into face texture coordinates.
                                    double tx_x = 0, tx_y = 0, tx_z = 1;
                                    if (strarray.Length > 1)
                                        tx_x = double.Parse(strarray[1], Activator.GetNumberFormat());
                                    if (strarray.Length > 2)
                                        tx_y = double.Parse(strarray[2], Activator.GetNumberFormat());
                                    if (strarray.Length > 3)
                                        tx_z = double.Parse(strarray[3], Activator.GetNumberFormat());
                                    texcoordinateslist.Add(tx_x, tx_y, tx_z);
                                }
                                break;
                            case "f":
                                {
                                    // Faces need at least three corners; lines with one or two
                                    // corners are skipped.
                                    if (strarray.Length < 4)
                                        break;//2 edges or point is not a face

                                    // Reads at most four corners, tokens 1 to 4, so any further
                                    // corners of a larger polygon are dropped.
                                    for (int i = 1; ; i++)
                                    {
                                        if (i == 5)
                                            break;
                                        if (i >= strarray.Length)
                                            break;
                                        string str1 = strarray[i];
                                        String[] ai = str1.Split(new Char[] { '/' });
                                        if (ai.Length != 0)
                                        {
                                            // The vertex part before the first '/' is stored as
                                            // written, 1-based; OBJ_Set_PFace_Verts maps it later.
                                            int vertice = int.Parse(ai[0]);
                                            vertexindices.AddItem(vertice);
                                        }

                                        if (ai.Length > 1)
                                        {
                                            String value = ai[1].Trim();
                                            if (value != "")
                                            {
                                                int texcoordinate = int.Parse(value);
                                                // Texture indices are 1-based into the file's vt
                                                // list. Only u and v are appended, two values per
                                                // corner.
                                                gPoint p = texcoordinateslist[texcoordinate - 1];
                                                texcoords.Add(p.x);
                                                texcoords.Add(p.y);
                                            }
                                        }
                                    }

                                    // A triangle repeats its first corner as the fourth; after
                                    // three adds, Count - 3 is that first corner. With u1 v1 u2 v2
                                    // u3 v3 at the end, Count - 6 is u1, and after u1 is appended,
                                    // Count - 6 is v1, so the first pair is repeated.
                                    if (strarray.Length == 4)
                                    {
                                        vertexindices.AddItem(vertexindices[vertexindices.Count - 3]);
                                        if (texcoords.Count > 5)
                                        {
                                            texcoords.Add(texcoords[texcoords.Count - 6]);
                                            texcoords.Add(texcoords[texcoords.Count - 6]);
                                        }
                                    }
                                    // -1 fills the fifth slot of every face.
                                    vertexindices.AddItem(-1);
                                }
                                break;
                            // g closes the current group but keeps the current color, unlike
                            // usemtl.
                            case "g":
                                if (vertexindices.Count > 0)
                                {
                                    vdPolyface face = new vdPolyface(document);
                                    face.PenColor = currentColor;
                                    face.FaceList = vertexindices;
                                    face.TexCoords = texcoords;

                                    polyfaces.AddItem(face);
                                }
                                texcoords = new DoubleArray();
                                vertexindices = new Int32Array();
                                break;
                        }
                    }
                    document.MeterProgress.stop();
                    // Last group
                    if (vertexindices.Count > 0)
                    {
                        vdPolyface face = new vdPolyface(document);
                        face.PenColor = currentColor;
                        face.FaceList = vertexindices;
                        face.TexCoords = texcoords;

                        polyfaces.AddItem(face);
                    }
                    reader.Close();
                    foreach (vdPolyface pface in polyfaces)
                    {
                        // Each polyface gets its own compact vertex list built from the shared
                        // file-wide list.
                        OBJ_Set_PFace_Verts(pface, vertexlist);
                    }



                    // A non-null result replaces all groups with one merged polyface; null means
                    // the groups are added one by one.
                    vdPolyface pfacefaces = mergeOBJFaces(document, polyfaces);
                    if (pfacefaces != null)
                    {
                        document.Model.Entities.AddItem(pfacefaces);
                    }
                    else
                    {
                        foreach (vdPolyface pface in polyfaces)
                        {
                            document.Model.Entities.AddItem(pface);
                        }
                    }
                    pfacefaces = null;
                }
                catch (System.Exception exc)
                {
                    document.RaiseGenericError("vdDocument.Open", exc.Message);
                }
                finally
                {
                    // Closing the reader also closes the FileStream, on success and on error;
                    // after the earlier Close on the success path this repeats harmlessly.
                    reader.Close();
                }

                document.EnsureDefaults();
                // Render mode and zoom are set without recording undo steps. Partial content from
                // a failed parse still counts as success when any entity was added.
                if (document.Model.Entities.Count > 0)
                {
                    document.UndoHistory.PushEnable(false);
                    document.Model.RenderMode = VectorDraw.Render.vdRender.Mode.Render;
                    document.Model.ZoomExtents();
                    document.UndoHistory.PopEnable();
                    return true;
                }
                return false;
            }

        }


        /// <summary>
        /// Merges all group polyfaces into one when there are at least two and OBJImportProperties
        /// includes MergeSamePolyfaces; otherwise returns null. Groups with differing colors get
        /// per-vertex indexed gradient colors. If any group has an image, every group gets a mapped
        /// image entry, each face's fifth entry holds its group index, and texture coordinates are
        /// concatenated before SortFaceList.
        /// </summary>
        private static vdPolyface mergeOBJFaces(vdDocument document, vdArray<vdPolyface> polyfaces)
        {

            if (polyfaces.Count < 2 || (document.FileProperties.OBJImportProperties & VectorDraw.Professional.Constants.OBJImportProperties.MergeSamePolyfaces) == 0x0)
                return null;

            vdPolyface polyface = new vdPolyface(document);
            DoubleArray texcoords = polyface.TexCoords;
            // The merged polyface takes the first group's pen color; differing colors are kept per
            // vertex below.
            polyface.PenColor = polyfaces[0].PenColor;
            Color polyfacecolor = polyface.PenColor.SystemColor;
            bool hasDifferentColors = false;
            int cnt_images = 0;
            foreach (vdPolyface face in polyfaces)
            {
                if (face.PenColor.SystemColor.Equals(polyfacecolor) == false)
                    hasDifferentColors = true;



                if (face.PenColor.MaterialImage != null)
                    cnt_images++;
            }

            if (cnt_images > 0)
                polyface.Flag = VectorDraw.Render.PolyFaceFlags.TEXTURE;

            document.MeterProgress.start("Merge polyfaces", polyfaces.Count);
            for (int i = 0; i < polyfaces.Count; i++)
            {

                vdPolyface face = polyfaces[i];
                Color color = face.PenColor.SystemColor;

                // One mapped image per group, in group order, so group i's faces can point at
                // entry i. A group without an image still adds an entry, with a null image.
                if (cnt_images > 0)
                    polyface.MappedImages.AddItem(new vdMappedImage(face.PenColor.MaterialImage, new Matrix()));

                polyface.MergePolyface(face);
                if (hasDifferentColors == true)
                {
                    polyface.GradientColors.IsIndexed = true;
                    // After merging, this group's vertices are the last face.VertexList.Count
                    // entries; with 20 in total and 6 from this group, positions 14 to 19 get its
                    // color.
                    for (int j = polyface.VertexList.Count - face.VertexList.Count; j < polyface.VertexList.Count; j++)
                        polyface.GradientColors.SetAt(j, color);
                }

                if (cnt_images > 0)
                {
                    // j + 4 is the fifth slot of each face just appended, and it is set to the
                    // group index i.
                    for (int j = polyface.FaceList.Count - face.FaceList.Count; j < polyface.FaceList.Count; j += 5)
                        polyface.FaceList[j + 4] = i;

                    DoubleArray texfacecoords = face.TexCoords;
                    if (texfacecoords == null)
                    {
                        texfacecoords = new DoubleArray();
                        // A group without coordinates gets eight zeros per face to keep the list
                        // aligned; a group of 3 faces (15 entries) gets 24 zeros.
                        int cnt_texcoords = (face.FaceList.Count / 5) * 4 * 2;
                        for (int j = 0; j < cnt_texcoords; j++)
                        {
                            texfacecoords.Add(0);
                        }

                    }
                    texcoords.AddRange(texfacecoords);
                }
                document.MeterProgress.Progress();
            }
            document.MeterProgress.stop();

            // SortFaceList runs only in the textured case, once the fifth entries hold image
            // indices.
            if (cnt_images > 0)
                polyface.SortFaceList();

            return polyface;
        }

        /// <summary>
        /// Saves through DXF. When UseMono is set or ImportDWGFlags include UsexFilesDwgImport,
        /// whatever the extension, a .dxf is written by SaveAs directly and other targets are
        /// written to a temporary DXF and converted by ConvertDxf2Dwg. A .dae target is first
        /// reduced to meshes by ConvertToMeshes. Otherwise the managed module saves .dgn, .dae
        /// (after the same mesh conversion) or anything else through SaveDwg, all under
        /// lockThreadObj.
        /// </summary>
        public static bool SaveDwg(vdDocument document, string filename)
        {
            lock (document)
            {
                bool res = false;
                if (Validate() == false)
                {
                    document.RaiseGenericError("vdDocument.Save", "Unsupported File Format");
                    return false;
                }

                if (documentConverter.UseMono == true || (document.TopMostDocumet.FileProperties.ImportDWGFlags & ImportDwgFlags.UsexFilesDwgImport) == ImportDwgFlags.UsexFilesDwgImport)
                {
                    if (Activator.IsExtensionOf(filename, ".dxf") == true)
                    {
                        try
                        {
                            res = document.SaveAs(filename);
                        }
                        catch (Exception exc)
                        {
                            document.RaiseGenericError("vdDocument.Save", exc.Message);
                            res = false;
                        }
                        return res;
                    }
                    else
                    {
                        String dxf = documentConverter.getTempFileName(".dxf");
                        try
                        {
                            if (Activator.IsExtensionOf(filename, ".dae") == true)
                            {
                                // For .dae, only the triangle and quad meshes of ConvertToMeshes
                                // are saved, not the document itself.
                                vdDocumentComponent doccomp = ConvertToMeshes(document);
                                if (doccomp == null)
                                {
                                    document.RaiseGenericError("vdDocument.Save", "Drawing does not contain 3d faces");
                                    res = false;
                                }
                                else
                                {
                                    // The mesh document is linked to the source document before
                                    // saving. The component is disposed once its DXF is written.
                                    doccomp.Document.SetUnRegisterDocument(document);
                                    res = doccomp.Document.SaveAs(dxf);
                                    doccomp.Dispose();
                                }
                            }
                            else
                            {
                                res = document.SaveAs(dxf);
                            }

                            if (res == true)
                                res = ConvertDxf2Dwg(document, dxf, filename);
                        }
                        catch (Exception exc)
                        {
                            document.RaiseGenericError("vdDocument.Save", exc.Message);
                            res = false;
                        }
                        try
                        {
                            // The temporary DXF is deleted on every path. A delete error is
                            // reported but does not change the result.
                            File.Delete(dxf);
                        }
                        catch (Exception exc)
                        {
                            document.RaiseGenericError("vdDocument.Save", exc.Message);
                        }
                        return res;
                    }
                }

                ManagexFiles manxfiles = vdXFiles.module(document);
                if (manxfiles != null)
                {
                    lock (lockThreadObj)
                    {
                        if (Activator.IsExtensionOf(filename, ".dgn") == true)
                        {
                            return manxfiles.SaveDgn(document, filename);
                        }
                        else if (Activator.IsExtensionOf(filename, ".dae") == true)
                        {
                            vdDocumentComponent doccomp = ConvertToMeshes(document);
                            if (doccomp == null)
                            {
                                document.RaiseGenericError("vdDocument.Save", "Drawing does not contain 3d faces");
                                return false;
                            }
                            doccomp.Document.SetUnRegisterDocument(document);
                            // The component is disposed after the module's result is captured and
                            // before it is returned.
                            bool colladares = manxfiles.SaveCollada(doccomp.Document, filename);
                            doccomp.Dispose();
                            return colladares;
                        }
                        else
                            return manxfiles.SaveDwg(document, filename);
                    }
                }
                return false;
            }
        }


        #endregion

        #region Native functions
        /// <summary>
        /// Converts tolerance text and its placement into proxy record bytes through the native
        /// export or the managed module; colors are passed as integers from ToInt32. Unlike most
        /// methods here, it locks only lockThreadObj, not a document. Returns null when Validate
        /// fails, when the native call returns no buffer or when no module loads.
        /// </summary>
        public static byte[] ToleranceDataToProxyRecords(string text, gPoint inspt, Vector normal, Vector direction, vdColor TextColor, double TextHeight, double ScaleFactor, vdColor DimLineColor)
        {
            lock (lockThreadObj)
            {
                if (Validate() == false)
                {
                    return null;
                }
                byte[] rdata = null;

                if (documentConverter.UseMono == true)
                {
                    int datasize = 0;
                    IntPtr _rdata = documentConverter.lnx_ToleranceDataToProxy(text, inspt.x, inspt.y, inspt.z, normal.x, normal.y, normal.z, direction.x, direction.y, direction.z, TextColor.ToInt32(), TextHeight, ScaleFactor, DimLineColor.ToInt32(), ref datasize);
                    if (_rdata != IntPtr.Zero)
                    {
                        rdata = new byte[datasize];
                        // datasize is set by the native call. The bytes are copied before the
                        // buffer is freed, and an error while freeing is ignored.
                        Marshal.Copy(_rdata, rdata, 0, datasize);

                        try
                        {
                            documentConverter.lnx_FreeMemory(_rdata);
                        }
                        catch { }


                    }
                }
                else
                {
                    // The module is requested without a document, so any error while loading it
                    // cannot be reported to a document.
                    ManagexFiles manxfiles = vdXFiles.module(null);
                    if (manxfiles != null)
                    {
                        return manxfiles.ToleranceDataToProxy(text, inspt.x, inspt.y, inspt.z, normal.x, normal.y, normal.z, direction.x, direction.y, direction.z, TextColor.ToInt32(), TextHeight, ScaleFactor, DimLineColor.ToInt32());
                    }
                    return null;
                }

                return rdata;
            }
        }

        /// <summary>
        /// Renders OLE data into a new vdImageDef bound to the document, with a unique name based
        /// on OLE2DXF; the definition is not added to document.Images here. On the native path the
        /// export returns an image type: 0 means the buffer is copied byte by byte as image bytes,
        /// and 1 means it is drawn as a metafile onto a white bitmap stored as BMP. Any other type,
        /// or any exception, gives null.
        /// </summary>
        public static unsafe vdImageDef OleBytesToImageBytes(vdDocument document, ByteArray dxfbytes, double width, double height)
        {
            lock (lockThreadObj)
            {
                if (Validate() == false)
                {
                    return null;
                }
                if (documentConverter.UseMono == true)
                {
                    try
                    {
                        vdImageDef ret = null;

                        byte[] dxfbytearray = dxfbytes.ToByteArray();
                        // The input bytes are copied into CoTaskMem so the native call gets an
                        // unmanaged pointer. That memory is freed right after the call.
                        IntPtr _dxfbytearray = Marshal.AllocCoTaskMem(dxfbytearray.Length);
                        Marshal.Copy(dxfbytearray, 0, _dxfbytearray, dxfbytearray.Length);
                        IntPtr _imagedata = IntPtr.Zero;
                        int datasize = 0;
                        // width and height are passed by reference, so the native call can update
                        // them.
                        int imagetype = documentConverter.lnx_OleBytesToImageBytes(_dxfbytearray, dxfbytearray.Length, ref width, ref height, ref _imagedata, ref datasize);
                        Marshal.FreeCoTaskMem(_dxfbytearray);
                        if (_imagedata != IntPtr.Zero)
                        {

                            ByteArray imagedata = null;

                            if (imagetype == 0)
                            {
                                imagedata = new ByteArray();

                                // Copies datasize bytes from the native buffer one at a time into
                                // the ByteArray.
                                byte* pbyte = (byte*)_imagedata;
                                for (int i = 0; i < datasize; i++)
                                {
                                    imagedata.AddItem(*pbyte++);
                                }
                            }
                            else if (imagetype == 1)
                            {
                                MemoryStream ms = new MemoryStream();

                                byte[] metafilebytes = new byte[datasize];
                                Marshal.Copy(_imagedata, metafilebytes, 0, datasize);

                                ms.Write(metafilebytes, 0, datasize);
                                ms.Flush();
                                ms.Seek(0, SeekOrigin.Begin);

                                try
                                {
                                    using (System.Drawing.Imaging.Metafile wmf = new System.Drawing.Imaging.Metafile(ms))
                                    {
                                        System.Drawing.Imaging.MetafileHeader header = wmf.GetMetafileHeader();
                                        // The bitmap size is the metafile size divided by its DPI,
                                        // times 100, scaled by DpiX / 96. With DpiX 96 and Width
                                        // 960, scale is 1 and the bitmap is 1000 pixels wide.
                                        float scale = header.DpiX / 96;
                                        using (System.Drawing.Bitmap bitmap = new Bitmap((int)(scale * wmf.Width / header.DpiX * 100), (int)(scale * wmf.Height / header.DpiY * 100)))
                                        {
                                            using (Graphics g = Graphics.FromImage(bitmap))
                                            {
                                                // The background is cleared to white first; the
                                                // metafile is then drawn at the same scale used for
                                                // the bitmap size.
                                                g.Clear(Color.White);
                                                g.ScaleTransform(scale, scale);
                                                g.DrawImage(wmf, 0, 0);
                                            }

                                            MemoryStream ms2 = new MemoryStream();
                                            bitmap.Save(ms2, System.Drawing.Imaging.ImageFormat.Bmp);
                                            // The bitmap is stored as BMP bytes, which become the
                                            // image definition's content.
                                            imagedata = new ByteArray(ms2.ToArray());
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    document.RaiseGenericError("OleBytesToImageBytes", exc.Message);
                                }
                            }

                            // The native buffer is released after either image type has been
                            // handled.
                            documentConverter.lnx_FreeMemory(_imagedata);

                            if (imagedata != null)
                            {
                                ret = new vdImageDef(document);
                                ret.Name = document.Images.getUniqueTableName("OLE2DXF");

                                ret.InternalSetBytes(imagedata);
                            }
                        }


                        return ret;



                    }
                    catch
                    {

                    }

                    return null;
                }

                ManagexFiles manxfiles = vdXFiles.module(document);
                if (manxfiles != null)
                {
                    return manxfiles.OleBytesToImageBytes(document, dxfbytes, width, height);
                }
                return null;
            }
        }

        /// <summary>
        /// Packs an image entity's definition bytes, insertion point, width and height into OLE
        /// bytes, through the native export or the managed module. A missing or invalid
        /// ImageDefinition, an exception, or a null native result gives null. On success the
        /// definition's name is kept in the image's XProperties under VD_IMAGEDEF_NAME.
        /// </summary>
        public static unsafe ByteArray OleBytesFromImageBytes(vdImage image)
        {
            lock (lockThreadObj)
            {
                if (Validate() == false)
                {
                    return null;
                }
                if (documentConverter.UseMono == true)
                {
                    try
                    {
                        if (image.ImageDefinition != null && image.ImageDefinition.IsImageValid() == true)
                        {
                            byte[] barray = image.ImageDefinition.InternalGetBytes().ToByteArray();
                            IntPtr _barray = Marshal.AllocCoTaskMem(barray.Length);
                            Marshal.Copy(barray, 0, _barray, barray.Length);

                            IntPtr _ret = IntPtr.Zero;
                            int ndata = 0;
                            double w = image.Width;
                            double h = image.Height;

                            documentConverter.lnx_OleBytesFromImageBytes(_barray, barray.Length, image.InsertionPoint.x, image.InsertionPoint.y, image.InsertionPoint.z, w, h, ref _ret, ref ndata);
                            if (_ret != IntPtr.Zero)
                            {
                                ByteArray ret = null;

                                ret = new ByteArray();

                                byte* pbyte = (byte*)_ret;
                                // ndata is the byte count set by the native call; the bytes are
                                // copied one by one before the buffer is freed.
                                for (int i = 0; i < ndata; i++)
                                {
                                    ret.AddItem(*pbyte++);
                                }

                                documentConverter.lnx_FreeMemory(_ret);

                                image.XProperties["VD_IMAGEDEF_NAME"] = image.ImageDefinition.Name;
                                return ret;
                            }
                        }
                    }
                    catch
                    {

                    }

                    return null;
                }
                ManagexFiles manxfiles = vdXFiles.module(image.Document);
                if (manxfiles != null)
                {
                    return manxfiles.OleBytesFromImageBytes(image);
                }
                return null;
            }
        }

        /// <summary>
        /// Joins SAT lines into one byte buffer, each line followed by CR LF (13, 10), then
        /// converts it into proxy record bytes through the native export or the managed module. The
        /// size is computed first: lines of 5 and 3 bytes give 5 + 2 + 3 + 2 = 12 bytes.
        /// </summary>
        public static byte[] AcisDataToProxyRecords(vdArray<byte[]> data)
        {
            lock (lockThreadObj)
            {
                if (Validate() == false)
                {
                    return null;
                }
                int l = 0;
                foreach (byte[] line in data)
                {
                    l += line.Length + 2;
                }

                byte[] bdata = new byte[l];

                l = 0;
                // Second pass fills the buffer in the same order the first pass measured, so l
                // ends exactly at its length.
                foreach (object o1 in data)
                {
                    byte[] line = (byte[])o1;
                    foreach (byte b in line)
                    {
                        bdata[l] = b;
                        l++;
                    }
                    bdata[l] = 13;
                    l++;
                    bdata[l] = 10;
                    l++;
                }

                byte[] rdata = null;

                IntPtr _rdata = IntPtr.Zero;

                if (documentConverter.UseMono == true)
                {
                    int datasize = 0;
                    // The native call gets the managed array directly and sets datasize; the
                    // returned buffer is copied and then freed.
                    _rdata = documentConverter.lnx_ACISDataToProxy(bdata, bdata.Length, ref datasize);
                    if (_rdata != IntPtr.Zero)
                    {
                        rdata = new byte[datasize];
                        Marshal.Copy(_rdata, rdata, 0, datasize);

                        try
                        {
                            documentConverter.lnx_FreeMemory(_rdata);
                        }
                        catch { }

                    }
                }
                else
                {
                    ManagexFiles manxfiles = vdXFiles.module(null);
                    if (manxfiles != null)
                    {
                        return manxfiles.ACISDataToProxy(bdata);
                    }
                    return null;
                }

                return rdata;
            }
        }
        #endregion

        #region Dwg Dxf

        public static bool ExportSVG_DWF(string FileName, vdDocument doc, Delegate Percent)
        {
            // On the native path DWF export is just SaveDwg, which converts through a temporary
            // DXF, and no document lock is taken here.
            if (documentConverter.UseMono)
            {
                return SaveDwg(doc, FileName);
            }

            lock (doc)
            {
                if (Validate() == false)
                {
                    doc.RaiseGenericError("vdDocument.Save", "Unsupported File Format");
                    return false;
                }
                ManagexFiles manxfiles = vdXFiles.module(doc);
                if (manxfiles != null)
                {
                    lock (lockThreadObj)
                    {
                        // On the managed path, DwfExport runs under both the document lock and
                        // lockThreadObj.
                        return manxfiles.DwfExport(doc, FileName);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The member name, produced by ToString in ConvertDwg2Dxf, is what the native converter
        /// receives, for example "Default" or "DXF2000". The managed module receives the enum value
        /// itself.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public enum DxfVersion
        {
            Default = 0,
            DXF12 = 1,
            DXF2000 = 2,
            DXF2004 = 3,

        };

        /// <summary>
        /// Converts a drawing file to DXF. The native path passes the version name and page index
        /// -1 to documentConverter.convert and treats 0 as success. The managed path calls DWG2DXF
        /// under lockThreadObj; purgeUnusedBlocks is passed only to the managed module.
        /// </summary>
        public static bool ConvertDwg2Dxf(vdDocument document, string dwgfilename, string dxffilename, DxfVersion version, bool purgeUnusedBlocks)
        {
            lock (document)
            {
                bool ret = false;
                if (Validate() == false)
                {
                    document.RaiseGenericError("vdDocument.Open", "Unsupported File Format");
                    return false;
                }
                if (documentConverter.UseMono == true)
                {
                    ret = documentConverter.convert(document, dwgfilename, dxffilename, version.ToString(), -1) == 0;
                    if (ret == false)
                    {
                        document.RaiseGenericError("vdDocument.Open", "Error converting from " + dwgfilename);
                    }
                }
                else
                {
                    ManagexFiles manxfiles = vdXFiles.module(document);
                    if (manxfiles != null)
                    {
                        lock (lockThreadObj)
                        {
                            return manxfiles.DWG2DXF(document, dwgfilename, dxffilename, version, purgeUnusedBlocks);
                        }
                    }
                    return false;
                }
                return ret;
            }
        }

        /// <summary>
        /// Converts a DXF file to the target format. On the native path the target version string
        /// comes from document.FileProperties.ExternalFileVersion. Errors are reported under the
        /// "vdDocument.Open" label even though this is a save step.
        /// </summary>
        public static bool ConvertDxf2Dwg(vdDocument document, string dxffilename, string dwgfilename)
        {
            lock (document)
            {
                bool ret = false;
                if (Validate() == false)
                {
                    document.RaiseGenericError("vdDocument.Open", "Unsupported File Format");
                    return false;
                }
                if (documentConverter.UseMono == true)
                {
                    ret = documentConverter.convert(document, dxffilename, dwgfilename, document.FileProperties.ExternalFileVersion, -1) == 0;
                    if (ret == false)
                    {
                        document.RaiseGenericError("vdDocument.Open", "Error converting to " + dwgfilename);
                    }
                }
                else
                {
                    ManagexFiles manxfiles = vdXFiles.module(document);
                    if (manxfiles != null)
                    {
                        lock (lockThreadObj)
                        {
                            return manxfiles.DXF2DWG(document, dxffilename, dwgfilename);
                        }
                    }
                    return false;
                }
                return ret;
            }
        }

        #endregion

        #region dwf

        public static bool OpenDwf(vdDocument document, string filename)
        {
            // Rejects any name not ending in .dwf, then follows the same routing as OpenDwg.
            if (Activator.IsExtensionOf(filename, ".dwf") == false)
                return false;
            return OpenDwg(document, filename);
        }
        #endregion

        #region pdf

        /// <summary>
        /// Opens one PDF page into the document and returns 0 on success. The native path converts
        /// page pageindex to a temporary DXF and opens it. It returns the converter's nonzero code
        /// if conversion fails, 1 if the open fails and 2 on an exception. Returns 3 when Validate
        /// fails and -1 when no module loads. The managed path returns the module's code and clears
        /// the stored password on any nonzero result.
        /// </summary>
        public static int openpdf(vdDocument document, string filename, int pageindex)
        {
            lock (document)
            {
                if (Validate() == false)
                {
                    document.RaiseGenericError("vdDocument.Open", "Unsupported File Format");
                    return 3;
                }
                if (documentConverter.UseMono == true)
                {
                    // The document is reset before conversion, so it is empty if the conversion
                    // fails.
                    document.New();

                    string filenameout = documentConverter.getTempFileName(".dxf");
                    string sp = document.SupportPath;
                    int res = -1;
                    try
                    {
                        res = documentConverter.convert(document, filename, filenameout, "", pageindex);
                        if (res == 0)
                        {
                            // The PDF's folder is appended to SupportPath only while the converted
                            // DXF opens; the caller's value is restored below on every path.
                            document.SupportPath += ";" + Path.GetDirectoryName(filename);
                            bool r = document.Open(filenameout);
                            if (r)
                            {
                                // After a successful open, ClearDocument embeds images and resets
                                // printers and empty layouts.
                                documentConverter.ClearDocument(document);
                            }
                            res = r ? 0 : 1;
                        }
                        else
                        {
                            document.RaiseGenericError("vdDocument.Open", "Error converting from " + filename);
                        }
                    }
                    catch (Exception exc)
                    {
                        document.RaiseGenericError("vdDocument.Open", exc.Message);
                        res = 2;
                    }
                    document.SupportPath = sp;
                    try
                    {
                        File.Delete(filenameout);
                    }
                    catch (Exception exc)
                    {
                        document.RaiseGenericError("vdDocument.Open", exc.Message);
                    }
                    return res;
                }
                ManagexFiles manxfiles = vdXFiles.module(document);
                if (manxfiles != null)
                {
                    lock (lockThreadObj)
                    {
                        int res = manxfiles.OpenPdf(document, filename, pageindex);
                        if (res != 0)
                            vdDocument.ClearPassWord(filename);
                        return res;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Renders one PDF page into a width by height bitmap, or returns null. No document lock is
        /// taken, and document may be null, in which case errors go unreported. On the native path,
        /// a nonzero render result or an exception disposes the bitmap. A nonzero result, or a null
        /// from the module, clears the stored password.
        /// </summary>
        public static Bitmap PDFPageBitmapPreview(vdDocument document, string pdffilename, int pageid, int width, int height)
        {
            Bitmap ret = null;
            if (Validate() == false)
            {
                if (document!=null)
                    document.RaiseGenericError("PDFPageBitmapPreview", "Unsupported File Format");
                return null;
            }
            if (documentConverter.UseMono == true)
            {
                // The callback object supplies the progress and file-lookup pointers; it stays
                // referenced until Free below, so the delegates cannot be collected during the
                // native call.
                documentConverter.documentConverter_events cfunctions = new documentConverter.documentConverter_events(document);
                Bitmap bmp = null;
                try
                {
                    bmp = new Bitmap(width, height);
                    // The bitmap is locked as 24-bit RGB, so the renderer writes 3 bytes per pixel
                    // into rows Stride bytes apart starting at Scan0. UnlockBits copies the pixels
                    // back into the bitmap.
                    System.Drawing.Imaging.BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    int result = documentConverter.lnx_PDF_RenderPageToBitmap(pdffilename, pageid, bmp.Width, bmp.Height, data.Scan0, data.Stride, cfunctions.progressptr, cfunctions.findfileptr);
                    bmp.UnlockBits(data);
                    if (result == 0)
                    {
                        ret = bmp;
                    }
                    else
                    {
                        vdDocument.ClearPassWord(pdffilename);
                    }
                }
                catch (Exception exc)
                {
                    if (document != null)
                        document.RaiseGenericError("PDFPageBitmapPreview", exc.Message);
                }
                // Only a bitmap that is not returned is disposed here. On success the caller owns
                // ret.
                if (ret == null && bmp != null)
                    bmp.Dispose();
                cfunctions.Free();
                return ret;
            }
            ManagexFiles manxfiles = vdXFiles.module(document);
            if (manxfiles != null)
            {
                ret = manxfiles.PDF_RenderPageToBitmap(document, pdffilename, pageid, width, height);
                if (ret == null)
                    vdDocument.ClearPassWord(pdffilename);
                return ret;
            }

            return null;
        }
        /// <summary>
        /// Returns a two-element array holding the page's width and height, or null on any failure,
        /// which also clears the stored password. Like the other PDF queries, it takes no document
        /// lock and accepts a null document.
        /// </summary>
        public static double[] PDFGetPageSizeByIndex(vdDocument document, string pdffilename, int index)
        {

            double[] ret = null;
            if (Validate() == false)
            {
                if (document != null)
                    document.RaiseGenericError("PDFGetPageSizeByIndex", "Unsupported File Format");
                return null;
            }
            if (documentConverter.UseMono == true)
            {
                documentConverter.documentConverter_events cfunctions = new documentConverter.documentConverter_events(document);
                try
                {
                    double width = 0;
                    double height = 0;
                    // The native call returns 0 on success and fills width and height by
                    // reference.
                    if (documentConverter.lnx_PDF_GetPageSizeByIndex(pdffilename, index, ref width, ref height, cfunctions.progressptr, cfunctions.findfileptr) == 0)
                    {
                        ret = new double[] { width, height };
                    }
                }
                catch (Exception exc)
                {
                    if (document != null)
                        document.RaiseGenericError("PDFGetPageSizeByIndex", exc.Message);
                }
                cfunctions.Free();
                if (ret == null)
                    vdDocument.ClearPassWord(pdffilename);
                return ret;
            }
            ManagexFiles manxfiles = vdXFiles.module(document);
            if (manxfiles != null)
            {
                ret = manxfiles.PDF_GetPageSizeByIndex(document, pdffilename, index);
                if (ret == null)
                    vdDocument.ClearPassWord(pdffilename);
                return ret;
            }

            return null;
        }
        /// <summary>
        /// Returns the page count, or -1 when Validate fails, the call throws or no module loads. A
        /// count of zero or less clears the stored password.
        /// </summary>
        public static int PDFGetPageCount(vdDocument document, string pdffilename)
        {

            int ret = -1;
            if (Validate() == false)
            {
                if (document != null)
                    document.RaiseGenericError("PDFGetPageCount", "Unsupported File Format");
                return -1;
            }
            if (documentConverter.UseMono == true)
            {
                documentConverter.documentConverter_events cfunctions = new documentConverter.documentConverter_events(document);
                try
                {
                    ret = documentConverter.lnx_PDF_GetPageCount(pdffilename, cfunctions.progressptr, cfunctions.findfileptr);
                }
                catch (Exception exc)
                {
                    if (document != null)
                        document.RaiseGenericError("PDFGetPageCount", exc.Message);
                }
                cfunctions.Free();
                if (ret <= 0)
                    vdDocument.ClearPassWord(pdffilename);
                return ret;
            }
            ManagexFiles manxfiles = vdXFiles.module(document);
            if (manxfiles != null)
            {
                ret = manxfiles.PDF_GetPageCount(document, pdffilename);
                if (ret <= 0)
                    vdDocument.ClearPassWord(pdffilename);
                return ret;
            }

            return -1;
        }
        #endregion

        #region Convert
        /// <summary>
        /// Case-insensitive suffix check for the seven extensions ConvertDrawingsEx accepts on
        /// either side.
        /// </summary>
        private static bool IsOpenDesignExtension(string source)
        {
            return
              source.EndsWith(".dwg", StringComparison.InvariantCultureIgnoreCase) ||
              source.EndsWith(".dxf", StringComparison.InvariantCultureIgnoreCase) ||
              source.EndsWith(".dgn", StringComparison.InvariantCultureIgnoreCase) ||
              source.EndsWith(".dwf", StringComparison.InvariantCultureIgnoreCase) ||
              source.EndsWith(".dae", StringComparison.InvariantCultureIgnoreCase) ||
              source.EndsWith(".stp", StringComparison.InvariantCultureIgnoreCase) ||
              source.EndsWith(".step", StringComparison.InvariantCultureIgnoreCase);

        }
        /// <summary>
        /// Converts one file to another through the managed module only. Both names must end in an
        /// accepted extension, and the native path always returns false. Takes lockThreadObj but no
        /// document lock.
        /// </summary>
        public static bool ConvertDrawingsEx(vdDocument document, string source, string dest)
        {
            if (IsOpenDesignExtension(source) == false || IsOpenDesignExtension(dest) == false)
                return false;

            if (documentConverter.UseMono == true)
            {
                return false;
            }

            ManagexFiles manxfiles = vdXFiles.module(document);
            if (manxfiles != null)
            {
                lock (lockThreadObj)
                {
                    return manxfiles.Convert(document, source, dest);
                }
            }
            else
                return false;
        }
        #endregion

        #region Modeling

        /// <summary>
        /// Converts MTEXT contents to RTF. Escaped braces \{ and \} are swapped for the tokens
        /// \v0000 and \v0001 before conversion and swapped back in the result, so "a\{b" reaches
        /// the converter as "a\v0000b". Returns null when Validate fails. Returns an empty string
        /// when the native call returns no buffer or no module loads.
        /// </summary>
        public static string MtextContentsToRtf(string _mtextContents)
        {
            string mtextContents = _mtextContents;
            // The swap happens before the lock and validation, so even a failing call does this
            // work.
            mtextContents = mtextContents.Replace("\\{", "\\v0000");
            mtextContents = mtextContents.Replace("\\}", "\\v0001");

            lock (lockThreadObj)
            {
                if (Validate() == false)
                {
                    return null;
                }

                if (documentConverter.UseMono == true)
                {
                    int datasize = 0;
                    IntPtr _rdata = documentConverter.lnx_MtextContentsToRtf(mtextContents, ref datasize);
                    if (_rdata != IntPtr.Zero)
                    {
                        byte[] rdata = new byte[datasize];
                        Marshal.Copy(_rdata, rdata, 0, datasize);

                        try
                        {
                            documentConverter.lnx_FreeMemory(_rdata);
                        }
                        catch { }

                        // The native result is decoded as UTF-8 before the braces are restored.
                        string RTF = System.Text.Encoding.UTF8.GetString(rdata);
                        RTF = RTF.Replace("\\v0000", "\\{");
                        RTF = RTF.Replace("\\v0001", "\\}");

                        return RTF;
                    }
                }
                else
                {
                    ManagexFiles manxfiles = vdXFiles.module(null);
                    if (manxfiles != null)
                    {
                        // The managed result gets the same placeholder restoration as the native
                        // one.
                        string RTF = manxfiles.MtextContentsToRtf(mtextContents);
                        RTF = RTF.Replace("\\v0000", "\\{");
                        RTF = RTF.Replace("\\v0001", "\\}");
                        return RTF;
                    }
                    else
                        return string.Empty;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Converts RTF to MTEXT contents with no brace placeholders. Returns null when Validate
        /// fails, and an empty string when the native call returns no buffer or no module loads.
        /// </summary>
        public static string RtfToMtextContents(string rtfContents)
        {
            lock (lockThreadObj)
            {
                if (Validate() == false)
                {
                    return null;
                }

                if (documentConverter.UseMono == true)
                {
                    int datasize = 0;
                    IntPtr _rdata = documentConverter.lnx_RtfToMtextContents(rtfContents, ref datasize);
                    if (_rdata != IntPtr.Zero)
                    {
                        byte[] rdata = new byte[datasize];
                        Marshal.Copy(_rdata, rdata, 0, datasize);

                        try
                        {
                            documentConverter.lnx_FreeMemory(_rdata);
                        }
                        catch { }


                        // The native bytes are decoded as UTF-8.
                        string mtxt = System.Text.Encoding.UTF8.GetString(rdata);
                        return mtxt;
                    }
                }
                else
                {
                    ManagexFiles manxfiles = vdXFiles.module(null);
                    if (manxfiles != null)
                    {
                        return manxfiles.RtfToMtextContents(rtfContents);
                    }
                    else
                        return string.Empty;
                }
            }

            return string.Empty;
        }

        #endregion

        #region Password

        /// <summary>
        /// Applies the document's owner and user passwords and PDFExportProperties flags to the PDF
        /// held in pdfstream. On the native path the stream is replaced only when the call returns
        /// 0 with data. Returns -1 when Validate fails, -5 as the default when nothing ran or no
        /// module loads, and -4 when the managed call throws; otherwise the back end's code.
        /// </summary>
        public static int SetPdfPermissions(vdDocument doc, MemoryStream pdfstream, int version)
        {
            lock (lockThreadObj)
            {
                if (Validate() == false)
                {
                    return -1;
                }

                if (documentConverter.UseMono == true)
                {
                    int ret = -5;

                    try
                    {
                        // ToArray copies the whole stream regardless of its position; the copy
                        // goes into CoTaskMem for the native call and is freed straight after.
                        byte[] mgdata = pdfstream.ToArray();
                        IntPtr _mgdata = Marshal.AllocCoTaskMem(mgdata.Length);
                        Marshal.Copy(mgdata, 0, _mgdata, mgdata.Length);
                        IntPtr _mgnewdata = IntPtr.Zero;
                        int datasize = 0;
                        ret = documentConverter.lnx_SetPdfPermissions(_mgdata, mgdata.Length, version, doc.FileProperties.OwnerPassword, doc.FileProperties.UserPassword, (int)doc.FileProperties.PDFExportProperties, ref _mgnewdata, ref datasize);
                        Marshal.FreeCoTaskMem(_mgdata);
                        if (datasize > 0 && ret == 0)
                        {
                            byte[] rdata = new byte[datasize];
                            Marshal.Copy(_mgnewdata, rdata, 0, datasize);
                            // The stream is truncated and rewritten in place, leaving its position
                            // at the end of the new data.
                            pdfstream.SetLength(0);
                            pdfstream.Write(rdata, 0, datasize);

                        }
                        try
                        {
                            // The output buffer is freed whether or not it was used, as long as
                            // the native call allocated it.
                            if (_mgnewdata != IntPtr.Zero)
                                documentConverter.lnx_FreeMemory(_mgnewdata);
                        }
                        catch { }

                    }
                    catch { }
                    return ret;
                }
                try
                {
                    ManagexFiles manxfiles = vdXFiles.module(doc);
                    if (manxfiles != null)
                    {
                        return manxfiles.SetPdfPermissions(doc, pdfstream, version);
                    }
                }
                catch { return -4; }
                return -5;
            }
        }



        #endregion

        #endregion

        #region document converter

        /// <summary>
        /// Process-wide lock serializing native calls, many managed-module calls, temporary file
        /// naming and library loading. convert, getTempFileName and LoadLib take it again while
        /// callers may already hold it, which works because Monitor locks are reentrant on the same
        /// thread.
        /// </summary>
        static object lockThreadObj = new object();
        /// <summary>
        /// Sentinel value stored in lnxptr after a failed load, so LoadLib does not try loading
        /// again and returns false from then on.
        /// </summary>
        private static IntPtr errormoduleptr = new IntPtr(1);
        /// <summary>
        /// Holds the native library handle and the delegates bound to its exports. It decides
        /// whether the native path is used and provides the temporary file and post-open helpers
        /// used above.
        /// </summary>
        private static class documentConverter
        {

            #region mono
            /// <summary>
            /// Static initializers run in textual order, so this read happens while
            /// mIsMonoSimulation still holds false. Only Kernel32.IsUnix can trigger LoadLib at
            /// this point.
            /// </summary>
            public static bool StartUp = IsMonoSimulation;
            /// <summary>
            /// Starts from Kernel32.IsMonoVM; the outer IsMonoSimulation setter can override it.
            /// </summary>
            static bool mIsMonoSimulation = VectorDraw.WinMessages.Kernel32.IsMonoVM;
            static IntPtr lnxptr = IntPtr.Zero;
            /// <summary>
            /// True only when the process is on Unix or the flag is set, and the library loads with
            /// all exports bound. Any exception counts as false. Every read calls LoadLib, which
            /// after the first attempt reuses the cached handle.
            /// </summary>
            internal static bool IsMonoSimulation
            {
                get
                {
                    try
                    {
                        return (Kernel32.IsUnix || mIsMonoSimulation) && LoadLib();
                    }
                    catch
                    {
                        return false;
                    }

                }
                set { mIsMonoSimulation = value; }
            }
            /// <summary>
            /// Every routing decision reads this, so each check may pass through LoadLib under
            /// lockThreadObj.
            /// </summary>
            public static bool UseMono
            {
                get
                {
                    return IsMonoSimulation;
                }
            }
            #endregion

            #region mono-Delegate
            /// <summary>
            /// All delegates stay null until LoadLib binds them from the library's exports.
            /// </summary>
            static loadedDelegate loaded;
            static lnx_convertDelegate lnx_convert;

            internal static lnx_ACISDataToProxyDelegate lnx_ACISDataToProxy;
            internal static lnx_ToleranceDataToProxyDelegate lnx_ToleranceDataToProxy;
            internal static lnx_OleBytesToImageBytesDelegate lnx_OleBytesToImageBytes;
            internal static lnx_OleBytesFromImageBytesDelegate lnx_OleBytesFromImageBytes;
            internal static lnx_FreeMemoryDelegate lnx_FreeMemory;
            internal static lnx_MtextContentsToRtfDelegate lnx_MtextContentsToRtf;
            internal static lnx_RtfToMtextContentsDelegate lnx_RtfToMtextContents;
            internal static lnx_GetThumbnailImageDelegate lnx_GetThumbnailImage;
            /// <summary>
            /// File names cross to native code as ANSI strings. The two function pointers are the
            /// progress and file-lookup callbacks from documentConverter_events.
            /// </summary>
            internal delegate int lnx_PDF_GetPageSizeByIndexDelegate(
              [MarshalAs(UnmanagedType.LPStr)]string pdffilename, int index, ref double width, ref double height, IntPtr ProgressFuncPtr, IntPtr findfiledelegate);
            internal static lnx_PDF_GetPageSizeByIndexDelegate lnx_PDF_GetPageSizeByIndex;

            internal delegate int lnx_PDF_GetPageCountDelegate(
              [MarshalAs(UnmanagedType.LPStr)]string pdffilename, IntPtr ProgressFuncPtr, IntPtr findfiledelegate);
            internal static lnx_PDF_GetPageCountDelegate lnx_PDF_GetPageCount;

            internal delegate int lnx_PDF_RenderPageToBitmapDelegate(
              [MarshalAs(UnmanagedType.LPStr)]string pdffilename, int pageid, int width, int height, IntPtr first_scan, int stride, IntPtr ProgressFuncPtr, IntPtr findfiledelegate);
            internal static lnx_PDF_RenderPageToBitmapDelegate lnx_PDF_RenderPageToBitmap;

            internal static lnx_SetPdfPermissionsDelegate lnx_SetPdfPermissions;
            #endregion

            #region mono-PInvoke
            /// <summary>
            /// Path.GetTempFileName creates an empty .tmp file with a unique name. That file is
            /// deleted, and its base name is reused in the temp folder with the requested
            /// extension, so tmp1A2B.tmp becomes tmp1A2B.dxf. The returned path does not exist on
            /// disk yet.
            /// </summary>
            internal static String getTempFileName(string extension)
            {
                lock (lockThreadObj)
                {
                    String file = Path.GetTempFileName();
                    File.Delete(file);
                    file = Path.GetTempPath() + vdGlobals.GetFileNameWithoutExtension(file);
                    file += extension;
                    return file;
                }
            }
            /// <summary>
            /// Post-processes a document opened from a natively converted DXF, without recording
            /// undo. Every image not yet embedded is embedded and its source file deleted. The
            /// model's and each layout's printer name is set to "&lt;name&gt;.pdf" with new
            /// MARGINS. Layouts without entities are flagged Deleted, ignoring errors per layout.
            /// </summary>
            public static void ClearDocument(vdDocument document)
            {
                document.UndoHistory.PushEnable(false);
                foreach (vdImageDef im in document.Images)
                {
                    if (im.IsEmbeded == false)
                    {
                        // The file name is read before EmbedImage, then the file is deleted once
                        // embedded; delete errors are ignored.
                        string file = im.FileName;
                        im.EmbedImage();
                        try
                        {
                            if (File.Exists(file))
                                File.Delete(file);
                        }
                        catch { }
                    }
                }
                document.Model.Printer.PrinterName = string.Format("{0}.pdf", document.Model.Name);
                document.Model.Printer.margins = new MARGINS();
                foreach (vdLayout layout in document.LayOuts)
                {
                    try
                    {
                        if (layout.Entities.Count == 0)
                            layout.Deleted = true;
                    }
                    catch { }
                    layout.Printer.PrinterName = string.Format("{0}.pdf", layout.Name);
                    layout.Printer.margins = new MARGINS();
                }

                document.UndoHistory.PopEnable();
            }
            #endregion

            #region mono-Converter
            /// <summary>
            /// Wraps a document in two callbacks the native code calls: progress reporting and file
            /// lookup. The function pointers come from delegates kept in fields, so the delegates
            /// stay reachable as long as this object does. Callers keep the object alive across the
            /// native call and call Free afterwards.
            /// </summary>
            internal class documentConverter_events
            {
                vdDocument document;
                public IntPtr progressptr;
                public IntPtr findfileptr;
                public Delegate progressdelegate;
                public Delegate findfiledelegate;

                public documentConverter_events(vdDocument doc)
                {
                    document = doc;
                    // Delegates are bound by method name; renaming RaiseProgress or FindFileEx
                    // makes CreateDelegate throw in this constructor.
                    progressdelegate = Delegate.CreateDelegate(typeof(RaiseProgressHandler), this, "RaiseProgress");
                    findfiledelegate = Delegate.CreateDelegate(typeof(FindFileHandler), this, "FindFileEx");
                    this.progressptr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(progressdelegate);
                    this.findfileptr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(findfiledelegate);
                    GC.KeepAlive(progressdelegate);
                    GC.KeepAlive(findfiledelegate);
                }
                /// <summary>
                /// Detaches the document so any later callback does nothing, and clears the
                /// pointers. The delegates stay referenced by their fields.
                /// </summary>
                public void Free()
                {
                    document = null;
                    progressptr = IntPtr.Zero;
                    findfileptr = IntPtr.Zero;
                }
                /// <summary>
                /// Forwards progress to the top-most document. It is ignored after Free or once the
                /// document is disposed.
                /// </summary>
                public void RaiseProgress(int percent, string jobDescription)
                {
                    if (document == null || document.IsDisposed == true)
                        return;
                    document.TopMostDocumet.RaiseProgressEx(percent, jobDescription);
                }

                /// <summary>
                /// Answers native file requests. "*PASSWORD?&lt;name&gt;" asks the top-most
                /// document for a password for &lt;name&gt; through RaiseGetPassWord and returns
                /// it. Any other name starting with "*" is a setting, and only
                /// PDFIMPORT_DPIForImagePattern is answered, from FileProperties.XProperties. All
                /// other names are resolved with FindFile. Anything unresolved returns an empty
                /// string.
                /// </summary>
                public string FindFileEx(string filename)
                {
                    string str = string.Empty;
                    if (document == null || document.IsDisposed == true)
                        return str;

                    vdDocument doc = document.TopMostDocumet;

                    bool rt = false;
                    if(filename.StartsWith("*PASSWORD?", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string[] arr = filename.Split(new char[] { '?' });
                        // The prefix contains '?', so Split always yields at least two parts and
                        // arr[1] exists; "*PASSWORD?plan.pdf" gives "plan.pdf". Text after a
                        // second '?' is dropped. If no password is supplied, the request falls
                        // through to the empty result.
                        if(arr.Length!=0)
                        {
                            string filepass = arr[1];
                            string pass = "";
                            if (document.TopMostDocumet.RaiseGetPassWord(filepass, ref pass) == true)
                            {
                                return pass;
                            }
                        }
                    }
                    else if (filename.StartsWith("*", StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        string str1 = filename.Substring(1);
                        // The setting is read from the wrapped document, not from the top-most one
                        // that the other requests use.
                        if (string.Compare(str1, "PDFIMPORT_DPIForImagePattern", true) == 0 && document.FileProperties.XProperties[str1] != null)
                        {
                            str = document.FileProperties.XProperties[str1].ToString();
                            rt = true;
                        }
                    }
                    else
                        rt = doc.FindFile(filename, out str);

                    if (rt == true)
                        return str;
                    else
                        return string.Empty;
                }
            }

            /// <summary>
            /// Callback signatures exposed to native code. Strings cross as ANSI, in both
            /// directions for FindFileHandler.
            /// </summary>
            private delegate void RaiseProgressHandler(
                  int percent,
                  [MarshalAs(UnmanagedType.LPStr)]string jobDescription
            );
            [return: MarshalAs(UnmanagedType.LPStr)]
            private delegate string FindFileHandler(
                    [MarshalAs(UnmanagedType.LPStr)]string file
            );
            private delegate int loadedDelegate();


            /// <summary>
            /// Native Convert export: source and destination file names, a version string, the two
            /// callback pointers and a page index, which non-PDF callers pass as -1.
            /// </summary>
            private delegate int lnx_convertDelegate([MarshalAs(UnmanagedType.LPStr)]string source, [MarshalAs(UnmanagedType.LPStr)]string dest, [MarshalAs(UnmanagedType.LPStr)]string version, IntPtr ProgressFuncPtr, IntPtr findfiledelegate, int pageindex);

            internal delegate System.IntPtr lnx_ACISDataToProxyDelegate(
          byte[] satData,
              int length,
          ref int dataSize);

            internal delegate System.IntPtr lnx_ToleranceDataToProxyDelegate(
          string text,
          double px,
          double py,
          double pz,
          double vx,
          double vy,
          double vz,
          double dx,
          double dy,
          double dz,
             int TextColor,
              double TextHeight,
          double ScaleFactor,
              int DimLineColor,
          ref int dataSize);

            /// <summary>
            /// The image type is the return value; the buffer pointer and its size come back by
            /// reference and must be released with lnx_FreeMemory.
            /// </summary>
            internal delegate int lnx_OleBytesToImageBytesDelegate(
          System.IntPtr bytes,
          int nbytes,
          ref double width,
          ref double height,
          ref System.IntPtr imagedata,
          ref int datasize);

            internal delegate int lnx_OleBytesFromImageBytesDelegate(
          System.IntPtr bytes,
          int nbytes,
          double x1,
          double y1,
          double z1,
          double width,
          double height,
          ref System.IntPtr imagedata,
          ref int datasize);

            /// <summary>
            /// Releases buffers the native side allocated. Every native method above calls it once
            /// it has copied the data.
            /// </summary>
            internal delegate void lnx_FreeMemoryDelegate(System.IntPtr data);

            internal delegate int lnx_GetThumbnailImageDelegate(
                  [MarshalAs(UnmanagedType.LPStr)]string filename,
          ref System.IntPtr bytes);

            internal delegate System.IntPtr lnx_MtextContentsToRtfDelegate(
                  string text,
          ref int dataSize);

            internal delegate System.IntPtr  lnx_RtfToMtextContentsDelegate(
                  string text,
          ref int dataSize); 

            /// <summary>
            /// Passes the PDF bytes, version, both passwords and permission flags. A new buffer and
            /// its size come back by reference.
            /// </summary>
            internal delegate int lnx_SetPdfPermissionsDelegate(
                System.IntPtr pdfstream, int nbytes, int version,
                  [MarshalAs(UnmanagedType.LPStr)]string _ownerpassword,
                  [MarshalAs(UnmanagedType.LPStr)]string _userpassword,
                  int permissionflags,
          ref System.IntPtr newpdffiledata,
          ref int datasize);
            #endregion

            #region mono-Public Functions
            /// <summary>
            /// Runs the native Convert export under lockThreadObj with a fresh callback object and
            /// returns its code; 0 is success for every caller. On an exception it reports the
            /// error, unless the document is disposed, and returns -1. A nonzero result clears the
            /// stored password for the input file.
            /// </summary>
            public static int convert(vdDocument document, string infile, string outfile, string outver, int pageindex)
            {
                int result = -1;
                lock (lockThreadObj)
                {
                    documentConverter_events cfunctions = new documentConverter_events(document);
                    try
                    {
                        result = lnx_convert(infile, outfile, outver, cfunctions.progressptr, cfunctions.findfileptr, pageindex);
                    }
                    catch (Exception exc) { if(document.IsDisposed==false) document.RaiseGenericError("vdDocument.Open", exc.Message); return -1; }
                    cfunctions.Free();
                    if (result != 0)
                        vdDocument.ClearPassWord(infile);
                }
                return result;
            }
            #endregion

            #region mono-Methods

            /// <summary>
            /// Loads xFiles_Lnx once through Activator.DynamicLoadModule and binds every export. On
            /// the first call, a failed load stores the sentinel and returns false. Otherwise
            /// success needs loaded() to return 1 and every delegate to be non-null. A missing
            /// export gives a zero address, and GetDelegateForFunctionPointer throws on it, which
            /// the catch turns into failure. Later calls return false for the sentinel and
            /// otherwise call loaded() again.
            /// </summary>
            static bool LoadLib()
            {
                lock (lockThreadObj)
                {
                    if (lnxptr == IntPtr.Zero)
                    {
                        lnxptr = Activator.DynamicLoadModule("xFiles_Lnx", null);

                        if (lnxptr == IntPtr.Zero)
                        {
                            lnxptr = errormoduleptr;
                            return false;
                        }

                        bool success = false;
                        try
                        {
                            loaded = ((loadedDelegate)Marshal.GetDelegateForFunctionPointer(Kernel32.GetProcAddress(lnxptr, "loaded"), typeof(loadedDelegate)));
                            lnx_convert = ((lnx_convertDelegate)Marshal.GetDelegateForFunctionPointer(Kernel32.GetProcAddress(lnxptr, "Convert"), typeof(lnx_convertDelegate)));
                            lnx_ACISDataToProxy = ((lnx_ACISDataToProxyDelegate)Marshal.GetDelegateForFunctionPointer(Kernel32.GetProcAddress(lnxptr, "ACISDataToProxy"), typeof(lnx_ACISDataToProxyDelegate)));
                            lnx_ToleranceDataToProxy = ((lnx_ToleranceDataToProxyDelegate)Marshal.GetDelegateForFunctionPointer(Kernel32.GetProcAddress(lnxptr, "ToleranceDataToProxy"), typeof(lnx_ToleranceDataToProxyDelegate)));
                            lnx_OleBytesToImageBytes = ((lnx_OleBytesToImageBytesDelegate)Marshal.GetDelegateForFunctionPointer(Kernel32.GetProcAddress(lnxptr, "OleBytesToImageBytes"), typeof(lnx_OleBytesToImageBytesDelegate)));
                            lnx_OleBytesFromImageBytes = ((lnx_OleBytesFromImageBytesDelegate)Marshal.GetDelegateForFunctionPointer(Kernel32.GetProcAddress(lnxptr, "OleBytesFromImageBytes"), typeof(lnx_OleBytesFromImageBytesDelegate)));
                            lnx_FreeMemory = ((lnx_FreeMemoryDelegate)Marshal.GetDelegateForFunctionPointer(Kernel32.GetProcAddress(lnxptr, "FreeMemory"), typeof(lnx_FreeMemoryDelegate)));
                            lnx_GetThumbnailImage = ((lnx_GetThumbnailImageDelegate)Marshal.GetDelegateForFunctionPointer(Kernel32.GetProcAddress(lnxptr, "GetThumbnailImage"), typeof(lnx_GetThumbnailImageDelegate)));
                            lnx_PDF_GetPageSizeByIndex = ((lnx_PDF_GetPageSizeByIndexDelegate)Marshal.GetDelegateForFunctionPointer(Kernel32.GetProcAddress(lnxptr, "PDF_GetPageSizeByIndex"), typeof(lnx_PDF_GetPageSizeByIndexDelegate)));
                            lnx_PDF_GetPageCount = ((lnx_PDF_GetPageCountDelegate)Marshal.GetDelegateForFunctionPointer(Kernel32.GetProcAddress(lnxptr, "PDF_GetPageCount"), typeof(lnx_PDF_GetPageCountDelegate)));
                            lnx_PDF_RenderPageToBitmap = ((lnx_PDF_RenderPageToBitmapDelegate)Marshal.GetDelegateForFunctionPointer(Kernel32.GetProcAddress(lnxptr, "PDF_RenderPageToBitmap"), typeof(lnx_PDF_RenderPageToBitmapDelegate)));

                            lnx_MtextContentsToRtf = ((lnx_MtextContentsToRtfDelegate)Marshal.GetDelegateForFunctionPointer(Kernel32.GetProcAddress(lnxptr, "MtextContentsToRtf"), typeof(lnx_MtextContentsToRtfDelegate)));
                            lnx_RtfToMtextContents = ((lnx_RtfToMtextContentsDelegate)Marshal.GetDelegateForFunctionPointer(Kernel32.GetProcAddress(lnxptr, "RtfToMtextContents"), typeof(lnx_RtfToMtextContentsDelegate)));

                            lnx_SetPdfPermissions = ((lnx_SetPdfPermissionsDelegate)Marshal.GetDelegateForFunctionPointer(Kernel32.GetProcAddress(lnxptr, "SetPdfPermissions"), typeof(lnx_SetPdfPermissionsDelegate)));

                            // loaded() is the library's own readiness check, and only 1 counts as
                            // ready.
                            success = loaded() == 1;
                        }
                        catch
                        {

                        }
                        return success && loaded != null && lnx_convert != null && lnx_ACISDataToProxy != null && lnx_ToleranceDataToProxy != null && lnx_OleBytesToImageBytes != null && lnx_OleBytesFromImageBytes != null && lnx_FreeMemory != null && lnx_GetThumbnailImage != null && lnx_PDF_GetPageSizeByIndex != null && lnx_PDF_GetPageCount != null && lnx_PDF_RenderPageToBitmap != null && lnx_MtextContentsToRtf != null && lnx_RtfToMtextContents != null && lnx_SetPdfPermissions != null;
                    }
                    // Reached on every call after the first: the sentinel means an earlier load
                    // failed.
                    if (lnxptr == errormoduleptr)
                        return false;

                    return (loaded != null && loaded() == 1);
                }
            }

            #endregion

        }
        #endregion

        #region PLY

        /// <summary>
        /// Imports and exports PLY. Open creates a fresh instance, binds its handler methods as
        /// cdecl callbacks and passes them to a native Open export in the vdgl render module. The
        /// native parser reports every property value; the instance accumulates vertices, colors,
        /// faces, texture coordinates, texture ids and image names, and construct2 then builds one
        /// polyface. Save writes ASCII PLY from render primitives.
        /// </summary>
        public class PLY
        {
            #region unmanaged

            /// <summary>
            /// The native Open receives the file name as ANSI and six callback pointers, in this
            /// order: vertex, face, header, image, texture and texture id.
            /// </summary>
            [System.Runtime.InteropServices.UnmanagedFunctionPointer(CallingConvention.Cdecl)]
     private delegate bool OpenDelegate([MarshalAs(UnmanagedType.LPStr)]String filename, IntPtr vertexcallback, IntPtr facecallback, IntPtr headercallback, IntPtr addimagecallback, IntPtr texturecallback, IntPtr textureidcallback);
            /// <summary>
            /// Called once per property value. itemid is the property slot, and a reversedIndex of
            /// 0 marks the element's last property, which is when each handler commits it.
            /// </summary>
            [System.Runtime.InteropServices.UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate void addpropItem(
                    Int32 itemid,
                    Double value,
                    Int32 reversedIndex,
                    ref Int32 cancel
                );
            [System.Runtime.InteropServices.UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate void getheaderinfo(
                    Int32 nvertices,
                    Int32 ntriangles
                );
            [System.Runtime.InteropServices.UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate void addimagedelegate([MarshalAs(UnmanagedType.AnsiBStr)]string filename);

            #endregion

            #region consts


            /// <summary>
            /// vertexes holds x, y, z triples and texcoords eight values per face. colors holds one
            /// entry per colored vertex, faces four 0-based indices per face, textures one texture
            /// id per face, and images file names in arrival order.
            /// </summary>
            DoubleArray vertexes = new DoubleArray();
            DoubleArray texcoords = new DoubleArray();
            vdArray<Color> colors = new vdArray<Color>();
            Int32Array faces = new Int32Array();
            Int32Array textures = new Int32Array();
            StringArray images = new StringArray();



            /// <summary>
            /// Scratch slots for one vertex: x, y, z, then red, green, blue and alpha, where -1
            /// means not supplied.
            /// </summary>
            Double[] vertex = new Double[] { 0, 0, 0, -1, -1, -1, -1 };
            /// <summary>
            /// Scratch for one face's first four indices. Slot 3 stays -1 when the face has only
            /// three.
            /// </summary>
            Int32[] face = new Int32[] { 0, 0, 0, -1 };
            /// <summary>
            /// Scratch for one face's eight texture values.
            /// </summary>
            Double[] texture = new Double[] { -1, -1, -1, -1, -1, -1, -1, -1 };
            Int32 texid = -1;
            bool started = false;

            #endregion

            #region construct

            /// <summary>
            /// Builds one polyface from the collected data. Vertices are added in file order;
            /// per-vertex colors are set only when their count equals the vertex count. Face
            /// indices are shifted to 1-based. The fifth entry is the face's texture id (0 once the
            /// ids run out) when any image was reported, and -1 otherwise. With images, the
            /// polyface is flagged TEXTURE and gets one mapped image per name, in order.
            /// </summary>
            private void construct2()
            {
                vdPolyface polyface = new vdPolyface(mdocument);
                if (images.Count > 0)
                {
                    polyface.Flag = VectorDraw.Render.PolyFaceFlags.TEXTURE;

                    for (int i = 0; i < images.Count; i++)
                    {
                        // Images.Add receives the reported file name, so mapped image i matches
                        // texture id i.
                        polyface.MappedImages.AddItem(new vdMappedImage(mdocument.Images.Add(images[i]), new Matrix()));
                    }
                }
                for (int i = 0; i < vertexes.Count; i += 3)
                {
                    polyface.VertexList.Add(vertexes[i], vertexes[i + 1], vertexes[i + 2]);
                }
                if (colors.Count == polyface.VertexList.Count)
                {
                    polyface.GradientColors.IsIndexed = true;
                    for (int i = 0; i < colors.Count; i++)
                        polyface.GradientColors.SetAt(i, colors[i]);
                }

                polyface.TexCoords = texcoords;
                int cnt = 0;
                for (int i = 0; i < faces.Count; i += 4)
                {
                    // Indices in faces are 0-based, and the polyface expects 1-based ones, so file
                    // index 0 becomes 1.
                    polyface.FaceList.Add(faces[i] + 1);
                    polyface.FaceList.Add(faces[i + 1] + 1);
                    polyface.FaceList.Add(faces[i + 2] + 1);
                    polyface.FaceList.Add(faces[i + 3] + 1);
                    if (images.Count > 0)
                    {
                        // With 5 faces but only 3 texture ids, faces 4 and 5 get image 0.
                        if (textures.Count > cnt)
                            polyface.FaceList.Add(textures[cnt]);
                        else
                            polyface.FaceList.Add(0);
                    }
                    else
                        polyface.FaceList.Add(-1);



                    cnt++;
                }
                // SortFaceList runs on every import, textured or not.
                polyface.SortFaceList();

                mdocument.Model.Entities.AddItem(polyface);

            }

            /// <summary>
            /// Builds one polyface. The texture path needs images, exactly one texture id per face
            /// and eight texture values per face. Faces are then grouped by texture id (-1 and each
            /// image index), vertices are copied once per group in order of first use, and each
            /// face's fifth entry holds its group's id. Otherwise it builds a plain polyface from
            /// the file vertices, with -1 in every fifth slot and all colors as indexed gradient
            /// colors.
            /// </summary>
            private void construct3()
            {
                bool multimapped = true;
                if (images.Count == 0)
                    multimapped = false;
                if (multimapped == true && textures.Count != (faces.Count / 4))
                    multimapped = false;
                // faces holds four entries per face, and each face needs eight texture values,
                // hence faces.Count * 2; 10 faces means 40 entries and 80 values.
                if (multimapped == true && texcoords.Count != (faces.Count * 2))
                    multimapped = false;
                if (multimapped == true)
                {
                    vdPolyface polyface = new vdPolyface(mdocument);
                    polyface.Flag = VectorDraw.Render.PolyFaceFlags.TEXTURE;

                    Dictionary<int, Int32Array> cachedfaces = new Dictionary<int, Int32Array>();
                    Dictionary<int, DoubleArray> cachedtexfaces = new Dictionary<int, DoubleArray>();
                    cachedfaces.Add(-1, new Int32Array());
                    cachedtexfaces.Add(-1, new DoubleArray());
                    for (int i = 0; i < images.Count; i++)
                    {
                        cachedfaces.Add(i, new Int32Array());
                        cachedtexfaces.Add(i, new DoubleArray());
                        polyface.MappedImages.AddItem(new vdMappedImage(mdocument.Images.Add(images[i]), new Matrix()));
                    }

                    // A texture id outside -1 to images.Count - 1 has no dictionary entry, so the
                    // lookup throws KeyNotFoundException.
                    for (int i = 0; i < textures.Count; i++)
                    {
                        Int32 textureid = textures[i];
                        Int32Array ar = cachedfaces[textureid];
                        for (int j = 0; j < 4; j++)
                            ar.AddItem(faces[i * 4 + j]);

                        DoubleArray ar2 = cachedtexfaces[textureid];
                        for (int j = 0; j < 8; j++)
                            ar2.Add(texcoords[(i * 8) + j]);
                    }
                    DoubleArray fulltexcoords = new DoubleArray();

                    // Groups are processed from -1 upward, so untextured faces come first in the
                    // face list.
                    for (int i = -1; i < images.Count; i++)//for every image
                    {
                        Dictionary<int, int> texrecordscachetorealindex = new Dictionary<int, int>();

                        Int32Array fa = cachedfaces[i];
                        DoubleArray fc = cachedtexfaces[i];
                        if (fa.Count == 0)
                            continue;
                        for (int j = 0; j < fa.Count; j += 4)
                        {
                            for (int p = 0; p < 4; p++)
                            {
                                Int32 ida = fa[j + p];
                                // The map from file vertex to new 0-based position is reset per
                                // group, so a vertex used by two images is copied twice.
                                if (texrecordscachetorealindex.ContainsKey(ida) == false)
                                {
                                    texrecordscachetorealindex.Add(ida, polyface.VertexList.Count);
                                    polyface.VertexList.Add(vertexes[ida * 3], vertexes[ida * 3 + 1], vertexes[ida * 3 + 2]);
                                }

                                polyface.FaceList.AddItem(texrecordscachetorealindex[ida] + 1);
                            }
                            // The fifth entry stores the group id, -1 for untextured faces.
                            polyface.FaceList.AddItem(i);
                        }
                        fulltexcoords.AddRange(fc);

                        if (colors.Count > 0)
                        {
                            polyface.GradientColors.IsIndexed = true;
                            // Colors are indexed by the original vertex and written at the
                            // position of its copy.
                            foreach (KeyValuePair<int, int> kp in texrecordscachetorealindex)
                            {
                                polyface.GradientColors.SetAt(kp.Value, colors[kp.Key]);
                            }
                        }
                    }

                    polyface.TexCoords = fulltexcoords;
                    mdocument.Model.Entities.AddItem(polyface);
                }
                else
                {
                    vdPolyface polyface = new vdPolyface(mdocument);
                    for (int i = 0; i < vertexes.Count; i += 3)
                    {
                        polyface.VertexList.Add(vertexes[i], vertexes[i + 1], vertexes[i + 2]);
                    }
                    for (int i = 0; i < faces.Count; i += 4)
                    {
                        polyface.FaceList.Add(faces[i] + 1);
                        polyface.FaceList.Add(faces[i + 1] + 1);
                        polyface.FaceList.Add(faces[i + 2] + 1);
                        polyface.FaceList.Add(faces[i + 3] + 1);
                        polyface.FaceList.Add(-1);
                    }
                    polyface.GradientColors.IsIndexed = true;
                    for (int i = 0; i < colors.Count; i++)
                        polyface.GradientColors.SetAt(i, colors[i]);

                    mdocument.Model.Entities.AddItem(polyface);
                }


            }

            /// <summary>
            /// Same grouping as construct3, but it adds one polyface per texture group to the
            /// model. Each polyface uses the palette foreground as pen color and, for groups 0 and
            /// up, the group's image as MaterialImage; the -1 group gets no image. Texture
            /// coordinates belong to each group's own polyface, and every fifth face entry is -1.
            /// </summary>
            private void construct()
            {
                bool multimapped = true;
                if (images.Count == 0)
                    multimapped = false;
                if (multimapped == true && textures.Count != (faces.Count / 4))
                    multimapped = false;
                if (multimapped == true && texcoords.Count != (faces.Count * 2))
                    multimapped = false;
                if (multimapped == true)
                {
                    Dictionary<int, Int32Array> cachedfaces = new Dictionary<int, Int32Array>();
                    Dictionary<int, DoubleArray> cachedtexfaces = new Dictionary<int, DoubleArray>();
                    cachedfaces.Add(-1, new Int32Array());
                    cachedtexfaces.Add(-1, new DoubleArray());
                    for (int i = 0; i < images.Count; i++)
                    {
                        cachedfaces.Add(i, new Int32Array());
                        cachedtexfaces.Add(i, new DoubleArray());
                        mdocument.Images.Add(images[i]);
                    }

                    for (int i = 0; i < textures.Count; i++)
                    {
                        Int32 textureid = textures[i];
                        Int32Array ar = cachedfaces[textureid];
                        for (int j = 0; j < 4; j++)
                            ar.AddItem(faces[i * 4 + j]);

                        DoubleArray ar2 = cachedtexfaces[textureid];
                        for (int j = 0; j < 8; j++)
                            ar2.Add(texcoords[(i * 8) + j]);
                    }
                    for (int i = -1; i < images.Count; i++)//for every image
                    {
                        Dictionary<int, int> texrecordscachetorealindex = new Dictionary<int, int>();

                        Int32Array fa = cachedfaces[i];
                        DoubleArray fc = cachedtexfaces[i];
                        if (fa.Count == 0)
                            continue;
                        vdPolyface polyface = new vdPolyface(mdocument);
                        polyface.PenColor = new vdColor(mdocument.Palette.Forground);
                        if (i >= 0)
                            polyface.PenColor.MaterialImage = mdocument.Images[i];
                        for (int j = 0; j < fa.Count; j += 4)
                        {
                            for (int p = 0; p < 4; p++)
                            {
                                Int32 ida = fa[j + p];
                                if (texrecordscachetorealindex.ContainsKey(ida) == false)
                                {
                                    texrecordscachetorealindex.Add(ida, polyface.VertexList.Count);
                                    polyface.VertexList.Add(vertexes[ida * 3], vertexes[ida * 3 + 1], vertexes[ida * 3 + 2]);
                                }

                                polyface.FaceList.AddItem(texrecordscachetorealindex[ida] + 1);
                            }
                            polyface.FaceList.AddItem(-1);
                        }

                        polyface.TexCoords = fc;
                        if (colors.Count > 0)
                        {
                            polyface.GradientColors.IsIndexed = true;
                            foreach (KeyValuePair<int, int> kp in texrecordscachetorealindex)
                            {
                                polyface.GradientColors.SetAt(kp.Value, colors[kp.Key]);
                            }
                        }
                        mdocument.Model.Entities.AddItem(polyface);
                    }
                }
                else
                {
                    vdPolyface polyface = new vdPolyface(mdocument);
                    for (int i = 0; i < vertexes.Count; i += 3)
                    {
                        polyface.VertexList.Add(vertexes[i], vertexes[i + 1], vertexes[i + 2]);
                    }
                    for (int i = 0; i < faces.Count; i += 4)
                    {
                        polyface.FaceList.Add(faces[i] + 1);
                        polyface.FaceList.Add(faces[i + 1] + 1);
                        polyface.FaceList.Add(faces[i + 2] + 1);
                        polyface.FaceList.Add(faces[i + 3] + 1);
                        polyface.FaceList.Add(-1);
                    }
                    polyface.GradientColors.IsIndexed = true;
                    for (int i = 0; i < colors.Count; i++)
                        polyface.GradientColors.SetAt(i, colors[i]);

                    mdocument.Model.Entities.AddItem(polyface);
                }
            }


            #endregion

            #region events
            /// <summary>
            /// Stores each value in its slot and, on the last property, commits the vertex. x, y
            /// and z are appended, and a color is appended only when red was supplied, with alpha
            /// 255 if slot 6 is still -1. The scratch slots are then reset. Slots 1, 2, 3, 200,
            /// 100, 50 with no alpha give ARGB(255, 200, 100, 50).
            /// </summary>
            void addpropItemVertex(
                    Int32 itemid,
                    Double value,
                    Int32 reversedIndex,
                    ref Int32 cancel
                )
            {
                if (itemid < 0)
                    return;

                vertex[itemid] = value;

                if (reversedIndex == 0)
                {
                    mdocument.MeterProgress.Progress();

                    vertexes.Add(vertex[0]);
                    vertexes.Add(vertex[1]);
                    vertexes.Add(vertex[2]);

                    if (vertex[3] != -1)
                    {
                        // Values are truncated to int, and Color.FromArgb throws for any channel
                        // outside 0 to 255.
                        Color color = Color.FromArgb(vertex[6] >= 0 ? (int)vertex[6] : 255, (int)vertex[3], (int)vertex[4], (int)vertex[5]);
                        colors.AddItem(color);

                    }

                    int i1 = 0;
                    vertex[i1++] = 0;
                    vertex[i1++] = 0;
                    vertex[i1++] = 0;
                    vertex[i1++] = -1;
                    vertex[i1++] = -1;
                    vertex[i1++] = -1;
                    vertex[i1++] = -1;
                }
            }
            /// <summary>
            /// Indices beyond the fourth are ignored, so larger polygons keep only their first four
            /// corners. A triangle is padded by repeating its first index, so 4 5 6 becomes 4 5 6
            /// 4.
            /// </summary>
            void addpropItemFace(
                    Int32 itemid,
                    Double value,
                    Int32 reversedIndex,
                    ref Int32 cancel
                )
            {
                if (itemid < 0)
                    return;
                if (itemid < 4)
                    face[itemid] = (Int32)value;

                if (reversedIndex == 0)
                {
                    mdocument.MeterProgress.Progress();

                    faces.Add(face[0]);
                    faces.Add(face[1]);
                    faces.Add(face[2]);
                    if (face[3] < 0)
                    {
                        faces.Add(face[0]);
                    }
                    else
                    {
                        faces.Add(face[3]);
                    }

                    // Only slot 3 is reset, since every face overwrites slots 0 to 2.
                    face[3] = -1;
                }
            }
            /// <summary>
            /// Commits exactly eight values per face on the last property: slots 0 to itemid are
            /// copied, then the list is padded to eight by repeating from slot 0. A triangle with
            /// six values (itemid 5) appends u1 v1 u2 v2 u3 v3 u1 v1, matching the repeated first
            /// corner of the face.
            /// </summary>
            void addpropItemTexture(
                    Int32 itemid,
                    Double value,
                    Int32 reversedIndex,
                    ref Int32 cancel
                )
            {
                if (itemid < 0)
                    return;
                if (itemid < 8)
                    texture[itemid] = value;

                if (reversedIndex == 0)
                {
                    for (int i = 0; i <= itemid; i++)
                    {
                        texcoords.Add(texture[i]);
                    }
                    int vv = 0;
                    for (int i = itemid + 1; i < 8; i++)
                    {
                        texcoords.Add(texture[vv]);
                        vv++;
                    }
                }
            }
            /// <summary>
            /// Every call appends one id; texid keeps only the last value.
            /// </summary>
            void addpropItemTextureId(
                    Int32 itemid,
                    Double value,
                    Int32 reversedIndex,
                    ref Int32 cancel
                )
            {
                texid = (Int32)value;
                textures.Add(texid);
            }
            /// <summary>
            /// Trims line breaks and spaces from the reported name before storing it.
            /// </summary>
            void addimage(string filename)
            {
                filename = filename.Trim(new char[] { '\r', '\n', ' ' });
                images.AddItem(filename);
            }
            /// <summary>
            /// Sizes the progress meter to vertices plus faces; started tells OpenInternal to stop
            /// the meter afterwards.
            /// </summary>
            void headerinfo(int nvertices, int ntriangles)
            {
                started = true;
                mdocument.MeterProgress.start("Loading file", nvertices + ntriangles);
            }
            #endregion
            /// <summary>
            /// Looks up the Open export in the vdgl module and wraps the six handlers as delegates
            /// held in fields, so they stay reachable during the native call. The parser then runs.
            /// construct2 turns whatever was collected into a polyface even when the native call
            /// fails or throws. Success needs a true return and at least one model entity.
            /// </summary>
            bool OpenInternal(vdDocument document, string filename)
            {

                lock (document)
                {
                    IntPtr moduleptr = VectorDraw.Render.vdgl.ModulePtr;
                    if (moduleptr == IntPtr.Zero)
                    {
                        document.RaiseGenericError("vdDocument.Open", "Missing Libraries");
                        return false;
                    }

                    IntPtr _proc = VectorDraw.WinMessages.Kernel32.GetProcAddress(moduleptr, "Open");
                    if (_proc == IntPtr.Zero)
                        return false;

                    OpenDelegate fproc = (OpenDelegate)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(_proc, typeof(OpenDelegate));

                    // Handlers are bound by method name, so renaming addpropItemVertex or the
                    // others makes CreateDelegate throw.
                    d_vertexcallback = Delegate.CreateDelegate(typeof(addpropItem), this, "addpropItemVertex");
                    d_facecallback = Delegate.CreateDelegate(typeof(addpropItem), this, "addpropItemFace");
                    d_headercallback = Delegate.CreateDelegate(typeof(getheaderinfo), this, "headerinfo");

                    IntPtr vertexcallback = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(d_vertexcallback);
                    IntPtr facecallback = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(d_facecallback);
                    IntPtr headercallback = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(d_headercallback);

                    d_addimagecallback = Delegate.CreateDelegate(typeof(addimagedelegate), this, "addimage");
                    IntPtr addimagecallback = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(d_addimagecallback);

                    d_texturecallback = Delegate.CreateDelegate(typeof(addpropItem), this, "addpropItemTexture");
                    IntPtr texturecallback = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(d_texturecallback);

                    d_textureidcallback = Delegate.CreateDelegate(typeof(addpropItem), this, "addpropItemTextureId");
                    IntPtr textureidcallback = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(d_textureidcallback);
                    
                    // mdocument must be set before the native call, because every handler uses it
                    // for progress and construct2 adds to its model.
                    mdocument = document;
                    mdocument.FileName = filename;
                    bool ret = false;
                    try
                    {
                        ret = fproc(filename, vertexcallback, facecallback, headercallback, addimagecallback, texturecallback, textureidcallback);
                    }
                    catch(Exception exc) { document.RaiseGenericError("vdDocument.Open", exc.Message); }

                    if (started == true)
                        document.MeterProgress.stop();

                    // Runs even after a failed parse, so partial data still produces an entity;
                    // ret then decides the result.
                    construct2();

                    document.EnsureDefaults();
                    
                    if (ret == true && document.Model.Entities.Count > 0)
                    {
                        document.UndoHistory.PushEnable(false);
                        // DoublePrecision is capped at 8, so 12 becomes 8 while 6 stays 6.
                        document.FileProperties.DoublePrecision = Math.Min(document.FileProperties.DoublePrecision, 8);
                        Matrix world2view = new Matrix();
                        // The model's world-to-view matrix is built from the direction (1, 1, 1)
                        // before switching to rendered mode and zooming.
                        world2view.ApplyWCS2ECS(new Vector(1, 1, 1));
                        document.Model.World2ViewMatrix = world2view;                        
                        document.Model.RenderMode = VectorDraw.Render.vdRender.Mode.Render;
                        document.Model.ZoomExtents();
                        document.UndoHistory.PopEnable();
                    }
                    else
                    {
                        ret = false;
                    }

                    return ret;
                }
            }

            /// <summary>
            /// Each call uses a new instance, so collected data never carries over between imports.
            /// </summary>
            public static bool Open(vdDocument document, string filename)
            {
                PLY ply = new PLY();
                return ply.OpenInternal(document, filename);
            }
            vdDocument mdocument = null;
            Delegate d_vertexcallback;
            Delegate d_facecallback;
            Delegate d_headercallback;
            Delegate d_addimagecallback;
            Delegate d_texturecallback;
            Delegate d_textureidcallback;

            /// <summary>
            /// Creates or truncates the file and writes through the stream overload. The using
            /// block closes the file even if writing throws. Errors opening the file are reported
            /// and return false.
            /// </summary>
            public static bool Save(vdDocument document, string filename)
            {
                try
                {
                    using (FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    {
                        return Save(document, stream);
                    }
                }
                catch (Exception exc)
                {
                    document.RaiseGenericError("vdDocument.Save", exc.Message);
                    return false;
                }
            }
            /// <summary>
            /// Writes ASCII PLY in two passes over the render primitives. The first pass counts
            /// vertices and faces for the header and writes a TextureFile comment per pen group.
            /// The second writes every vertex with its group's RGBA color, then the faces with
            /// their index list, texture coordinates and texture number. Triangles contribute 3
            /// vertices and quads 4, none shared, and face indices are 0-based running counts.
            /// </summary>
            public static bool Save(vdDocument document, Stream stream)
            {
                lock (document)
                {
                    bool res = true;
                    try
                    {
                        // Digits are clamped to 2 to 17, so precision 0 gives 0.## and precision
                        // 20 gives seventeen '#'.
                        int doubleprecision = Math.Max(document.FileProperties.DoublePrecision, 2);
                        doubleprecision = Math.Min(17, doubleprecision);
                        String formatnum = "0." + new String('#', doubleprecision);
                        // Three coordinates, then the prebuilt color string. With precision 3 a
                        // vertex prints as "1.5 2 0.125 255 0 0 255".
                        String format = "{0:" + formatnum + "} {1:" + formatnum + "} {2:" + formatnum + "} {3}";
                        StreamWriter writer = new StreamWriter(stream);
                        writer.WriteLine("ply");
                        writer.WriteLine("format ascii 1.0");
                        writer.WriteLine("comment author: VectorDraw");
                        int cnt_vertexes = 0, cnt_faces = 0;
                        String filepath = "";
                        // Only a FileStream has a name, so images are saved only when writing to a
                        // file; the comment lines are written either way.
                        if (stream is FileStream)
                        {
                            filepath = ((FileStream)stream).Name;
                        }
                        if (filepath != "")
                        {
                            filepath = Path.GetDirectoryName(filepath) + Path.DirectorySeparatorChar;
                        }






                        RenderFormats.PrimitiveRender3d.PrimitivesRender primRender = VectorDraw.Render.PrimitivesExport.Export(document);
                        {
                            int cnt_imgs = 0;
                            foreach (RenderFormats.PrimitiveRender3d.PenStylePrimitiveObjects penobj in primRender.items)
                            {
                                // Every group gets a name and a comment, image_0.png for the
                                // first, even without an image. The texture number written for a
                                // group's faces is the same number as in its name.
                                String name = "image_" + cnt_imgs.ToString() + ".png";
                                if (filepath != "" && penobj.penstyle.MaterialImage != null && penobj.penstyle.MaterialImage.IsValid() == true)
                                {
                                    penobj.penstyle.MaterialImage.Save(filepath + name, System.Drawing.Imaging.ImageFormat.Png);
                                }
                                writer.WriteLine("comment TextureFile " + name);
                                foreach (RenderFormats.PrimitiveRender3d.Primitive primitive in penobj.items)
                                {
                                    if (primitive is RenderFormats.PrimitiveRender3d.TRIANGLE)
                                    {
                                        cnt_vertexes += 3;
                                        cnt_faces++;
                                    }
                                    if (primitive is RenderFormats.PrimitiveRender3d.MESH)
                                    {
                                        RenderFormats.PrimitiveRender3d.MESH mesh = primitive as RenderFormats.PrimitiveRender3d.MESH;
                                        // Each five-entry face adds four vertices, so a FaceList
                                        // of 15 entries gives 12 vertices and 3 faces.
                                        cnt_vertexes += 4 * mesh.FaceList.Count / 5;
                                        cnt_faces += mesh.FaceList.Count / 5;
                                    }
                                }
                                cnt_imgs++;
                            }
                        }

                        writer.WriteLine(string.Format("element vertex {0}", cnt_vertexes));
                        writer.WriteLine("property double x");
                        writer.WriteLine("property double y");
                        writer.WriteLine("property double z");
                        writer.WriteLine("property uchar red");
                        writer.WriteLine("property uchar green");
                        writer.WriteLine("property uchar blue");
                        writer.WriteLine("property uchar alpha");
                        writer.WriteLine(string.Format("element face {0}", cnt_faces));
                        // Every face line in the body is followed by a texcoord list line and a
                        // texnumber line, matching these three declared properties.
                        writer.WriteLine("property list uchar int vertex_indices");
                        writer.WriteLine("property list uchar float texcoord");
                        writer.WriteLine("property int texnumber");
                        writer.WriteLine("end_header");

                        // Progress is sized to faces plus vertices, both counted above.
                        document.MeterProgress.start("Converting Entities", cnt_faces + cnt_vertexes);
                        foreach (RenderFormats.PrimitiveRender3d.PenStylePrimitiveObjects penobj in primRender.items)
                        {
                            Color penobjcolor = penobj.penstyle.color;
                            // The color string includes alpha from the pen color, for example "255
                            // 0 0 128".
                            String gcolor = penobjcolor.R.ToString() + " " + penobjcolor.G.ToString() + " " + penobjcolor.B.ToString() + " " + penobjcolor.A.ToString();

                            // Triangles then quads in each group, the same order as the face pass
                            // below, so vertex and face indices line up.
                            foreach (RenderFormats.PrimitiveRender3d.Primitive primitive in penobj.items)
                            {
                                if (primitive is RenderFormats.PrimitiveRender3d.TRIANGLE)
                                {
                                    RenderFormats.PrimitiveRender3d.TRIANGLE triangle = primitive as RenderFormats.PrimitiveRender3d.TRIANGLE;
                                    document.MeterProgress.Progress();
                                    writer.WriteLine(String.Format(Activator.GetNumberFormat(), format, triangle.p1.x, triangle.p1.y, triangle.p1.z, gcolor));
                                    document.MeterProgress.Progress();
                                    writer.WriteLine(String.Format(Activator.GetNumberFormat(), format, triangle.p2.x, triangle.p2.y, triangle.p2.z, gcolor));
                                    document.MeterProgress.Progress();
                                    writer.WriteLine(String.Format(Activator.GetNumberFormat(), format, triangle.p3.x, triangle.p3.y, triangle.p3.z, gcolor));
                                }
                            }

                            foreach (RenderFormats.PrimitiveRender3d.Primitive primitive in penobj.items)
                            {
                                if (primitive is RenderFormats.PrimitiveRender3d.MESH)
                                {
                                    RenderFormats.PrimitiveRender3d.MESH mesh = primitive as RenderFormats.PrimitiveRender3d.MESH;
                                    for (int i = 0; i < mesh.FaceList.Count; i += 5)
                                    {
                                        int idx1 = Math.Abs(mesh.FaceList[i]) - 1;
                                        int idx2 = Math.Abs(mesh.FaceList[i + 1]) - 1;
                                        int idx3 = Math.Abs(mesh.FaceList[i + 2]) - 1;
                                        int idx4 = Math.Abs(mesh.FaceList[i + 3]) - 1;

                                        gPoint p1 = mesh.object2view.Transform(mesh.VertexList[idx1]);
                                        gPoint p2 = mesh.object2view.Transform(mesh.VertexList[idx2]);
                                        gPoint p3 = mesh.object2view.Transform(mesh.VertexList[idx3]);
                                        gPoint p4 = mesh.object2view.Transform(mesh.VertexList[idx4]);
                                        document.MeterProgress.Progress();
                                        writer.WriteLine(String.Format(Activator.GetNumberFormat(), format, p1.x, p1.y, p1.z, gcolor));
                                        document.MeterProgress.Progress();
                                        writer.WriteLine(String.Format(Activator.GetNumberFormat(), format, p2.x, p2.y, p2.z, gcolor));
                                        document.MeterProgress.Progress();
                                        writer.WriteLine(String.Format(Activator.GetNumberFormat(), format, p3.x, p3.y, p3.z, gcolor));
                                        document.MeterProgress.Progress();
                                        writer.WriteLine(String.Format(Activator.GetNumberFormat(), format, p4.x, p4.y, p4.z, gcolor));

                                    }
                                }
                            }
                        }

                        int cnt_indexes = 0;
                        int cnt_images = 0;
                        foreach (RenderFormats.PrimitiveRender3d.PenStylePrimitiveObjects penobj in primRender.items)
                        {
                            int cnt_vindexes = 0;
                            foreach (RenderFormats.PrimitiveRender3d.Primitive primitive in penobj.items)
                            {
                                if (primitive is RenderFormats.PrimitiveRender3d.TRIANGLE)
                                {
                                    RenderFormats.PrimitiveRender3d.TRIANGLE triangle = primitive as RenderFormats.PrimitiveRender3d.TRIANGLE;
                                    cnt_vindexes += 3;
                                    document.MeterProgress.Progress();
                                    // Indices are 0-based. With 10 vertices already written, the
                                    // first triangle of the group writes "3 10 11 12".
                                    writer.WriteLine(String.Format("3 {0} {1} {2}", cnt_indexes + cnt_vindexes - 3, cnt_indexes + cnt_vindexes - 2, cnt_indexes + cnt_vindexes - 1));
                                    // A null tp1 means untextured: six -1 values and texture
                                    // number -1 are written, so every face still carries all three
                                    // properties.
                                    if (triangle.tp1 != null)
                                    {
                                        writer.WriteLine(String.Format("6 {0} {1} {2} {3} {4} {5}", (triangle.tp1.x).ToString("0.0000", Activator.GetNumberFormat()), (triangle.tp1.y).ToString("0.0000", Activator.GetNumberFormat()), (triangle.tp2.x).ToString("0.0000", Activator.GetNumberFormat()), (triangle.tp2.y).ToString("0.0000", Activator.GetNumberFormat()), (triangle.tp3.x).ToString("0.0000", Activator.GetNumberFormat()), (triangle.tp3.y).ToString("0.0000", Activator.GetNumberFormat())));
                                        writer.WriteLine(cnt_images);
                                    }
                                    else
                                    {
                                        writer.WriteLine("6 -1 -1 -1 -1 -1 -1");
                                        writer.WriteLine("-1");
                                    }
                                }
                            }
                            foreach (RenderFormats.PrimitiveRender3d.Primitive primitive in penobj.items)
                            {
                                if (primitive is RenderFormats.PrimitiveRender3d.MESH)
                                {
                                    RenderFormats.PrimitiveRender3d.MESH mesh = primitive as RenderFormats.PrimitiveRender3d.MESH;
                                    mesh.EnsureTextures();
                                    for (int i = 0; i < mesh.FaceList.Count; i += 5)
                                    {
                                        cnt_vindexes += 4;
                                        document.MeterProgress.Progress();
                                        writer.WriteLine(String.Format("4 {0} {1} {2} {3}", cnt_indexes + cnt_vindexes - 4, cnt_indexes + cnt_vindexes - 3, cnt_indexes + cnt_vindexes - 2, cnt_indexes + cnt_vindexes - 1));
                                        if (mesh.textureCoords != null)
                                        {
                                            // i steps by 5 while texture values step by 8, so face
                                            // k (i = 5k) starts at 8k; i = 10 reads
                                            // textureCoords[16] to [23].
                                            int cnt = ((8 * i) / 5);
                                            writer.WriteLine(String.Format("8 {0} {1} {2} {3} {4} {5} {6} {7}", (mesh.textureCoords[cnt++]).ToString("0.0000", Activator.GetNumberFormat()), (mesh.textureCoords[cnt++]).ToString("0.0000", Activator.GetNumberFormat()), (mesh.textureCoords[cnt++]).ToString("0.0000", Activator.GetNumberFormat()), (mesh.textureCoords[cnt++]).ToString("0.0000", Activator.GetNumberFormat()), (mesh.textureCoords[cnt++]).ToString("0.0000", Activator.GetNumberFormat()), (mesh.textureCoords[cnt++]).ToString("0.0000", Activator.GetNumberFormat()), (mesh.textureCoords[cnt++]).ToString("0.0000", Activator.GetNumberFormat()), (mesh.textureCoords[cnt++]).ToString("0.0000", Activator.GetNumberFormat())));
                                            writer.WriteLine(cnt_images);
                                        }
                                        else
                                        {
                                            writer.WriteLine("8 -1 -1 -1 -1 -1 -1 -1 -1");
                                            writer.WriteLine("-1");
                                        }
                                    }
                                }
                            }
                            // Moves the running offset past this group's vertices; the texture
                            // number moves to the next group.
                            cnt_indexes += cnt_vindexes;
                            cnt_images++;
                        }
                        document.MeterProgress.stop();

                        // Closing the writer also closes the stream, including a stream the caller
                        // passed in.
                        writer.Close();
                    }
                    catch (System.Exception exc)
                    {
                        document.RaiseGenericError("vdDocument.Save", exc.Message);
                        res = false;
                    }
                    return res;
                }
            }
        }

        #endregion

        #region External modulex
        /// <summary>
        /// Creates the managed ManagexFiles implementation lazily, at most once per process, and
        /// keeps it in a static field. Its private lockThreadObj hides the outer one inside this
        /// class, so module lookup uses a different lock from the conversion calls.
        /// </summary>
        private static class vdXFiles
        {
            /// <summary>
            /// A static instance whose finalizer calls UnInit on the loaded module, ignoring
            /// errors, and then drops it.
            /// </summary>
            static releaser mreleaser = new releaser();
            static object lockThreadObj = new object();

            static ManagexFiles mxfiles = null;

            /// <summary>
            /// Set before the load attempt, so a failed load is never retried and module returns
            /// null for the rest of the process.
            /// </summary>
            static bool calculated = false;
            class releaser
            {
                public releaser()
                {
                }
                ~releaser()
                {
                    try
                    {
                        if (mxfiles != null)
                        {
                            mxfiles.UnInit();
                        }
                    }
                    catch { }
                    mxfiles = null;
                }
            }

            public static ManagexFiles module(vdDocument doc)
            {
                lock (lockThreadObj)
                {

                    if (calculated == false)
                    {
                        calculated = true;
                        // Loading is attempted only when MessageManager.GetOperatingSystem()
                        // reports a system later than Vista; otherwise null is returned.
                        if (MessageManager.GetOperatingSystem() > MessageManager.OSType.Vista)
                        {
                            try
                            {
                                // Lookup order: Type.GetType on the type name, then an assembly
                                // Activator already holds under that name, then vdxFilesx64.dll or
                                // vdxFilesx86.dll by pointer size. The DLL is found by
                                // Activator.FindFile directly, or under a VDF_x64 or VDF_x86
                                // folder.
                                String managedtype = "VectorDraw.xFiles.Methods";
                                String xfilesdllname = "vdxFiles" + (IntPtr.Size == 8 ? "x64" : "x86") + ".dll";
                                Assembly asmbly = null;
                                Type type = Type.GetType(managedtype);
                                if (type == null)
                                {
                                    if (Activator.GetAssemply(managedtype, out asmbly) == false)
                                    {
                                        String path = Activator.FindFile(xfilesdllname);
                                        if (File.Exists(path) == false)
                                        {
                                            path = Activator.FindFile(((IntPtr.Size == 4) ? "\\VDF_x86\\" : "\\VDF_x64\\") + xfilesdllname);
                                        }
                                        if (File.Exists(path) == true)
                                        {
                                            try
                                            {
                                                asmbly = Assembly.LoadFrom(path);
                                            }
                                            catch (Exception exc)
                                            {
                                                if (doc != null)
                                                {
                                                    doc.RaiseGenericError("Error invoking ManagexFiles", string.Format("Application enviroment os={0}, {1}bit, <.net>{2} \r\n{3}", Environment.OSVersion.Platform, IntPtr.Size * 8, typeof(Image).Assembly.GetName().Version.ToString(), exc.Message));
                                                }
                                            }

                                            // Registers the loaded assembly with Activator so the
                                            // next lookup by the type name finds it.
                                            if (asmbly != null)
                                                Activator.AddAssemply(managedtype, asmbly);
                                            else
                                            {
                                                if (doc != null)
                                                {
                                                    doc.RaiseGenericError("Error invoking ManagexFiles ", "Assemply not loaded " + path);
                                                }
                                            }
                                        }
                                    }
                                    if (asmbly != null)
                                        type = asmbly.GetType(managedtype);
                                }
                                ConstructorInfo ctor = null;

                                if (type != null)
                                {
                                    // The type needs a public parameterless constructor, and the
                                    // instance must implement ManagexFiles; otherwise the as-cast
                                    // yields null.
                                    ctor = type.GetConstructor(VectorDraw.Serialize.Activator.EmptyTypes);
                                }
                                else
                                {
                                    if (doc != null)
                                    {
                                        doc.RaiseGenericError("Error invoking ManagexFiles ", "Assemply not Initialized ");
                                    }
                                }
                                if (ctor != null)
                                    mxfiles = ctor.Invoke(null) as ManagexFiles;
                                else
                                {
                                    if (doc != null)
                                    {

                                        doc.RaiseGenericError("Error invoking ManagexFiles ", "Methods not invoked ");
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                if (doc != null)
                                {
                                    doc.RaiseGenericError("Error invoking ManagexFiles ", exc.Message);
                                }
                            }

                            // A success message is prompted only when a document was supplied;
                            // calls made with a null document load silently.
                            if (mxfiles != null && doc!=null)
                            {
                                doc.Prompt("\r\nManaged Xfiles Successfully loaded");
                                doc.Prompt(null);
                            }

                        }
                    }
                    return mxfiles;
                }
            }

        }

        /// <summary>
        /// Cdecl delegate signature taking the document as a COM interface and source and
        /// destination names as BSTR strings.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool ConvertOD([MarshalAs(UnmanagedType.Interface)] object document, [MarshalAs(UnmanagedType.BStr)] string source, [MarshalAs(UnmanagedType.BStr)] string dest);

        /// <summary>
        /// Contract for the managed back end; each member mirrors one public operation above.
        /// Locking differs per member and is done by the callers. For example, OpenDwf and the PDF
        /// page queries run without lockThreadObj, while ToleranceDataToProxy and AcisDataToProxy
        /// calls run without a document lock.
        /// </summary>
        public interface ManagexFiles
        {
            bool OpenDwg(vdDocument document, string filename);
            bool Init();
            /// <summary>
            /// Called from the releaser's finalizer, with any exception ignored.
            /// </summary>
            void UnInit();

            byte[] ToleranceDataToProxy(string Textstring, double px, double py, double pz, double vx, double vy, double vz, double dx, double dy, double dz, int TextColor, double TextHeight, double ScaleFactor, int DimLineColor);
            /// <summary>
            /// Receives the joined SAT lines, each ending in CR LF.
            /// </summary>
            byte[] ACISDataToProxy(byte[] satData);
            vdImageDef OleBytesToImageBytes(vdDocument document, ByteArray dxfbytes, double width, double height);
            ByteArray OleBytesFromImageBytes(vdImage image);
            bool SaveDwg(vdDocument doc, string filename);
            bool DXF2DWG(vdDocument doc, string dxffilename, string dwgfilename);
            bool DWG2DXF(vdDocument doc, string dwgfilename, string dxffilename, ConversionUtilities.DxfVersion dxfversion, bool purgeUnusedBlocks);
            ByteArray GetThumbnailImage(vdDocument doc, string filename);

            bool OpenDgn(vdDocument doc, string filename);
            bool SaveDgn(vdDocument doc, string filename);

            MemoryStream SaveToMemory(vdDocument doc, string filetypeExtension);
            bool LoadFromMemory(vdDocument doc, Stream instream, string filetypeExtension);

            bool OpenCollada(vdDocument doc, String filename);
            bool SaveCollada(vdDocument doc, String filename);

            bool OpenDwf(vdDocument doc, String filename);
            bool DwfExport(vdDocument doc, String filename);

            /// <summary>
            /// vdpst can be null when the caller's table is not a vdPrintStyleTable.
            /// </summary>
            int ImportPrintStyle(VectorDraw.Professional.vdObjects.vdPrintStyleTable vdpst, String filename);
            /// <summary>
            /// acad_ctb receives the template resource bytes unchanged, and lweights the ascending,
            /// duplicate-free weights.
            /// </summary>
            int ExportPrintStyle(VectorDraw.Professional.vdObjects.vdPrintStyleTable vdpst, String directoryname, Byte[] acad_ctb, double[] lweights);

            double[] PDF_GetPageSizeByIndex(vdDocument doc, string pdffilename, int index);
            Bitmap PDF_RenderPageToBitmap(vdDocument doc, string pdffilename, int pageid, int width, int height);
            int PDF_GetPageCount(vdDocument doc, string pdffilename);
            int OpenPdf(vdDocument doc, string pdffilename, int pageindex);

            bool Convert(vdDocument doc, string source, string dest);

            String MtextContentsToRtf(String source);
            String RtfToMtextContents(string source);

            bool OpenSTEP(vdDocument doc, string filename);
            /// <summary>
            /// Implementations may rewrite pdfstream in place, and the returned code goes to the
            /// caller unchanged.
            /// </summary>
            int SetPdfPermissions(vdDocument doc, MemoryStream pdfstream, int version);
        }

        #endregion

    }
}
