// Stand-in for the VectorDraw host's document (VectorDraw.Professional.vdObjects and .Components): a plain data model,
// its events, and the hand-over of foreign formats through OnLoadUnknownFileName / OnSaveUnknownFileName.
// Written from what vdxFcnv calls; not the maker's code. See README.md and shared STANDINS.md section 1.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using VectorDraw.Geometry;
using VectorDraw.Professional.Constants;
using VectorDraw.Professional.Serialize;
using VectorDraw.Professional.vdCollections;
using VectorDraw.Professional.vdPrimaries;

namespace VectorDraw.Professional.vdObjects
{
    public delegate void LoadUnknownFileNameEventHandler(object sender, string fileName, out bool success);
    public delegate void SaveUnknownFileNameEventHandler(object sender, string fileName, out bool success);
    public delegate void GenericErrorEventHandler(object sender, string membername, string errormessage);
    public delegate void ProgressEventHandler(object sender, long percent, string jobDescription);
    public delegate void GetPassWordEventHandler(object sender, string fileName, ref string password);
    public delegate void PromptEventHandler(object sender, string prompt);
    public delegate void ExportedExtraFilesEventHandler(object sender, string fileName, string[] extraFiles);

    public class vdDocument
    {
        static readonly Dictionary<string, string> passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        vdDocument unregisterDocument;

        public event LoadUnknownFileNameEventHandler OnLoadUnknownFileName;
        public event SaveUnknownFileNameEventHandler OnSaveUnknownFileName;
        public event GenericErrorEventHandler OnGenericError;
        public event ProgressEventHandler OnProgress;
        public event GetPassWordEventHandler OnGetPassWord;
        public event PromptEventHandler OnPrompt;
        public event ExportedExtraFilesEventHandler OnExportedExtraFiles;

        public vdDocument()
        {
            Model = new vdLayout(this, "Model");
            LayOuts = new vdLayouts();
            Images = new vdImages(this);
            Palette = new vdPalette();
            FileProperties = new vdFileProperties();
            MeterProgress = new vdMeterProgress(this);
            UndoHistory = new vdUndoHistory();
            FreezeActionsStack = new Stack<bool>();
            SupportPath = "";
            FileName = "";
        }

        public vdLayout Model { get; private set; }
        public vdLayouts LayOuts { get; private set; }
        public vdLayout ActiveLayOut { get; set; }
        public vdImages Images { get; private set; }
        public vdPalette Palette { get; private set; }
        public vdFileProperties FileProperties { get; private set; }
        public vdMeterProgress MeterProgress { get; private set; }
        public vdUndoHistory UndoHistory { get; private set; }
        public Stack<bool> FreezeActionsStack { get; private set; }
        public string SupportPath { get; set; }
        public string FileName { get; set; }
        public bool IsDisposed { get; internal set; }

        public vdDocument TopMostDocumet
        {
            get { return unregisterDocument ?? this; }
        }

        public void SetUnRegisterDocument(vdDocument document)
        {
            unregisterDocument = document;
        }

        /// <summary>
        /// Only .dxf is read by this stub, and every other extension goes to OnLoadUnknownFileName.
        /// VectorDraw's own document also reads its native VDML and VDCL files itself.
        /// </summary>
        public bool Open(string fileName)
        {
            if (Path.GetExtension(fileName).Equals(".dxf", StringComparison.OrdinalIgnoreCase))
            {
                ClearAll();
                DxfFormat.Read(fileName, this);
                FileName = fileName;
                return true;
            }
            bool success = false;
            if (OnLoadUnknownFileName != null)
                OnLoadUnknownFileName(this, fileName, out success);
            return success;
        }

        public bool SaveAs(string fileName)
        {
            if (Path.GetExtension(fileName).Equals(".dxf", StringComparison.OrdinalIgnoreCase))
            {
                DxfFormat.Write(fileName, this);
                return true;
            }
            bool success = false;
            if (OnSaveUnknownFileName != null)
                OnSaveUnknownFileName(this, fileName, out success);
            return success;
        }

        public void New()
        {
            ClearAll();
        }

        public void ClearAll()
        {
            Model.Entities.Clear();
            LayOuts.Clear();
            Images.Clear();
        }

        public void EnsureDefaults()
        {
        }

        /// <summary>
        /// This is empty in the stub, so the view never changes. In VectorDraw, ZoomExtents fits
        /// the view to the extents of the drawing.
        /// </summary>
        public void ZoomExtents()
        {
        }

        public void RaiseGenericError(string membername, string errormessage)
        {
            if (OnGenericError != null)
                OnGenericError(this, membername, errormessage);
        }

        public void RaiseProgressEx(long percent, string jobDescription)
        {
            if (OnProgress != null)
                OnProgress(this, percent, jobDescription);
        }

        public bool RaiseGetPassWord(string fileName, ref string password)
        {
            string kept;
            if (passwords.TryGetValue(fileName, out kept))
            {
                password = kept;
                return true;
            }
            if (OnGetPassWord != null)
                OnGetPassWord(this, fileName, ref password);
            if (string.IsNullOrEmpty(password))
                return false;
            passwords[fileName] = password;
            return true;
        }

        public static void ClearPassWord(string fileName)
        {
            passwords.Remove(fileName);
        }

        public bool FindFile(string fileName, out string path)
        {
            List<string> folders = new List<string>(SupportPath.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            if (FileName != "")
                folders.Add(Path.GetDirectoryName(FileName));
            path = fileName;
            if (File.Exists(path))
                return true;
            foreach (string folder in folders)
            {
                path = Path.Combine(folder, Path.GetFileName(fileName));
                if (File.Exists(path))
                    return true;
            }
            path = "";
            return false;
        }

        public void Prompt(string prompt)
        {
            if (OnPrompt != null)
                OnPrompt(this, prompt);
        }

        public void RaiseExportedExtraFiles(string fileName, string[] extraFiles)
        {
            if (OnExportedExtraFiles != null)
                OnExportedExtraFiles(this, fileName, extraFiles);
        }
    }

    public class vdLayout
    {
        public vdLayout(vdDocument document, string name)
        {
            Document = document;
            Name = name;
            Entities = new vdEntities();
            Printer = new vdPrint(document);
            World2ViewMatrix = new Matrix();
        }

        public vdDocument Document { get; private set; }
        public string Name { get; set; }
        public vdEntities Entities { get; private set; }
        public vdPrint Printer { get; private set; }
        public Matrix World2ViewMatrix { get; set; }
        public VectorDraw.Render.vdRender.Mode RenderMode { get; set; }
        public bool DisableShowPrinterPaper { get; set; }
        public bool Deleted { get; set; }

        /// <summary>
        /// This is empty in the stub, unlike VectorDraw, where a layout's ZoomExtents fits its view
        /// to its entities.
        /// </summary>
        public void ZoomExtents()
        {
        }
    }

    public class vdPrint
    {
        public vdPrint(vdDocument document)
        {
            Document = document;
            PrinterName = "";
            margins = new MARGINS();
        }

        public vdDocument Document { get; private set; }
        public string PrinterName { get; set; }
        public MARGINS margins { get; set; }
    }

    public class vdPrintStyle
    {
        public double LineWeight { get; set; }
    }

    public class vdPrintStyleTable : List<vdPrintStyle>, VectorDraw.Professional.Interfaces.IvdPrintStyleTable
    {
        public vdPrint Printer { get; set; }
        public bool IsEmpty
        {
            get { return Count == 0; }
        }
    }

    public class vdPalette
    {
        public Color Background { get; set; } = Color.Black;
        public Color Forground { get; set; } = Color.White;

        public void CopyFrom(vdPalette other)
        {
            Background = other.Background;
            Forground = other.Forground;
        }
    }

    public class vdFileProperties
    {
        public ImportDwgFlags ImportDWGFlags { get; set; }
        public OBJImportProperties OBJImportProperties { get; set; }
        public string ExternalFileVersion { get; set; } = "";
        public string OwnerPassword { get; set; } = "";
        public string UserPassword { get; set; } = "";
        public PDFPermissions PDFExportProperties { get; set; }
        public int DoublePrecision { get; set; } = 15;
        public vdXProperties XProperties { get; private set; } = new vdXProperties();
    }

    /// <summary>Counts steps and hands them to the document's OnProgress as percents.</summary>
    public class vdMeterProgress
    {
        readonly vdDocument document;
        string job = "";
        long total;
        long done;

        public vdMeterProgress(vdDocument document)
        {
            this.document = document;
        }

        public void start(string jobDescription, long steps)
        {
            job = jobDescription;
            total = steps;
            done = 0;
            document.RaiseProgressEx(0, job);
        }

        public void Progress()
        {
            done++;
            if (total > 0)
                document.RaiseProgressEx(Math.Min(100, done * 100 / total), job);
        }

        public void SetProgressBarPercent(double fraction)
        {
            document.RaiseProgressEx((long)(Math.Min(1.0, fraction) * 100), job);
        }

        public void stop()
        {
            document.RaiseProgressEx(100, job);
        }
    }

    public class vdUndoHistory
    {
        readonly Stack<bool> enabled = new Stack<bool>();

        public void PushEnable(bool enable)
        {
            enabled.Push(enable);
        }

        public void PopEnable()
        {
            if (enabled.Count > 0)
                enabled.Pop();
        }
    }

    public class vdImageDef
    {
        byte[] bytes;

        public vdImageDef(vdDocument document)
        {
            Document = document;
            Name = "";
            FileName = "";
        }

        public vdDocument Document { get; private set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public bool IsEmbeded
        {
            get { return bytes != null; }
        }

        public void InternalSetBytes(VectorDraw.Generics.ByteArray data)
        {
            bytes = data.ToByteArray();
        }

        public VectorDraw.Generics.ByteArray InternalGetBytes()
        {
            if (bytes != null)
                return new VectorDraw.Generics.ByteArray(bytes);
            if (File.Exists(FileName))
                return new VectorDraw.Generics.ByteArray(File.ReadAllBytes(FileName));
            return new VectorDraw.Generics.ByteArray();
        }

        public void EmbedImage()
        {
            bytes = InternalGetBytes().ToByteArray();
        }

        public bool IsImageValid()
        {
            try
            {
                using (Image image = Image.FromStream(new MemoryStream(InternalGetBytes().ToByteArray())))
                {
                    return image.Width > 0;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}

namespace VectorDraw.Professional.Components
{
    using VectorDraw.Professional.vdObjects;

    public class vdDocumentComponent : IDisposable
    {
        public vdDocument Document { get; private set; } = new vdDocument();

        public void Dispose()
        {
            Document.IsDisposed = true;
        }
    }
}

namespace VectorDraw.Professional.Interfaces
{
    public interface IvdPrintStyleTable
    {
        VectorDraw.Professional.vdObjects.vdPrint Printer { get; }
    }
}

namespace VectorDraw.Professional.Constants
{
    [Flags]
    public enum ImportDwgFlags
    {
        None = 0,
        UsexFilesDwgImport = 1,
        XFilesDwgImportPurgeUnusedBlocks = 2,
    }

    [Flags]
    public enum OBJImportProperties
    {
        None = 0,
        MergeSamePolyfaces = 1,
    }

    /// <summary>The PDF permission bits handed to the converter.</summary>
    [Flags]
    public enum PDFPermissions
    {
        None = 0,
        AllowPrint = 4,
        AllowModify = 8,
        AllowCopy = 16,
        AllowAnnotate = 32,
    }

    public class MARGINS
    {
    }
}

namespace VectorDraw.Professional.Utilities
{
    public static class vdGlobals
    {
        public static string GetFileNameWithoutExtension(string fileName)
        {
            return Path.GetFileNameWithoutExtension(fileName);
        }
    }
}
