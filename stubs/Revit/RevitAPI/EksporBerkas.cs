// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Ekspor tampilan: garis geometri elemen yang tampak di tampilan diproyeksikan ke bidang tampilan (sheet: elemen
// milik sheet ditambah isi tiap viewport yang diskalakan ke kertas), lalu ditulis sebagai DXF teks (berkas .dwg
// stand-in) atau PDF sederhana. IFC: satu IfcBuildingElementProxy per elemen model. (Gambar raster:
// Tampilan/Ekspor.cs milik stubgeo.)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public partial class DWGExportOptions
    {
        public DWGExportOptions() { }
    }

    public enum IFCVersion
    {
        Default = 0, IFC2x2 = 1, IFC2x3 = 2, IFCCOBIE = 3, IFC2x3CV2 = 4, IFC4 = 5, IFC2x3FM = 6, IFC4RV = 7,
        IFC4DTV = 8, IFC2x3BFM = 9,
    }

    public partial class IFCExportOptions
    {
        public IFCExportOptions() { }
        public IFCVersion FileVersion { get; set; } = IFCVersion.Default;
    }

    public partial class PDFExportOptions
    {
        public PDFExportOptions() { }
        public string FileName { get; set; } = "";
        public bool Combine { get; set; }
    }

    public partial class Document
    {
        private View TampilanEkspor(ElementId id)
        {
            View v = id == null ? null : GetElement(id) as View;
            if (v == null || v.IsTemplate || v is ViewSchedule)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id " + id + " is not a printable view.");
            return v;
        }

        private static string NamaBerkas(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '-');
            return s;
        }

        /// <summary>DWG: satu berkas per tampilan (nama saja bila satu tampilan, nama-tampilan bila banyak).</summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            if (views == null || views.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No views to export.");
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");
            // Beyond the null check, the options object plays no part in what is written here; in
            // Revit, the settings on DWGExportOptions shape the exported layers, units and
            // content.
            var daftar = views.Select(TampilanEkspor).ToList();
            Directory.CreateDirectory(folder);
            foreach (View v in daftar)
            {
                string berkas = daftar.Count == 1 ? name : name + "-" + NamaBerkas(v.Name);
                if (!berkas.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) berkas += ".dwg";
                File.WriteAllText(Path.Combine(folder, berkas), ProyeksiGaris.Dxf(ProyeksiGaris.Garis(this, v)), Encoding.ASCII);
            }
            return true;
        }

        /// <summary>IFC harus di dalam transaksi (seperti Revit): elemen model jadi IfcBuildingElementProxy.</summary>
        public bool Export(string folder, string name, IFCExportOptions options)
        {
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");
            if (_transaksi == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("IFC export must be called inside an open transaction.");
            Directory.CreateDirectory(folder);
            string berkas = name.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase) ? name : name + ".ifc";
            // FileVersion only chooses the FILE_SCHEMA line in this stub: IFC4, IFC4RV and IFC4DTV
            // give IFC4, and every other value, the COBie and FM variants included, gives IFC2X3,
            // with the same entities written either way. Revit's exporter changes its output with
            // the chosen version.
            bool ifc4 = options.FileVersion == IFCVersion.IFC4 || options.FileVersion == IFCVersion.IFC4RV || options.FileVersion == IFCVersion.IFC4DTV;
            var sb = new StringBuilder();
            sb.Append("ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('ViewDefinition [CoordinationView]'),'2;1');\n");
            sb.Append("FILE_NAME('" + Teks(berkas) + "','" + DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture) + "',(''),(''),'','" + Teks(Application == null ? "" : Application.VersionName) + "','');\n");
            sb.Append("FILE_SCHEMA(('" + (ifc4 ? "IFC4" : "IFC2X3") + "'));\nENDSEC;\nDATA;\n");
            sb.Append("#1=IFCPROJECT('" + IfcGuid(Guid.NewGuid()) + "',$,'" + Teks(Title) + "',$,$,$,$,$,$);\n");
            int n = 2;
            foreach (Element e in _elemen.Values)
            {
                if (e is ElementType || e.ViewSpecific || e.Category == null || e.Category.CategoryType != CategoryType.Model) continue;
                Guid g;
                if (!Guid.TryParse(e.UniqueId.Length >= 36 ? e.UniqueId.Substring(0, 36) : "", out g)) g = Guid.NewGuid();
                sb.Append("#" + n++ + "=IFCBUILDINGELEMENTPROXY('" + IfcGuid(g) + "',$,'" + Teks(e.Name) + "','" + Teks(e.Category.Name) + "',$,$,$,'" + e.Id + "',$);\n");
            }
            sb.Append("ENDSEC;\nEND-ISO-10303-21;\n");
            File.WriteAllText(Path.Combine(folder, berkas), sb.ToString(), Encoding.ASCII);
            return true;
        }

        private static string Teks(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "")
                if (c == '\'') sb.Append("''");
                else if (c < 32 || c > 126) sb.Append("\\X2\\" + ((int)c).ToString("X4") + "\\X0\\");
                else sb.Append(c);
            return sb.ToString();
        }

        // GlobalId IFC: 128 bit GUID ditulis 22 karakter basis 64 IFC.
        private static string IfcGuid(Guid g)
        {
            const string A = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
            byte[] b = g.ToByteArray();
            var c = new char[22];
            // Pembagian panjang bilangan 128 bit (byte besar dulu) dengan 64, sisa menjadi digit dari belakang.
            for (int i = 21; i >= 0; i--)
            {
                int sisa = 0;
                for (int j = 0; j < b.Length; j++)
                {
                    int nilai = sisa * 256 + b[j];
                    b[j] = (byte)(nilai / 64);
                    sisa = nilai % 64;
                }
                c[i] = A[sisa];
            }
            return new string(c);
        }

        /// <summary>PDF: satu halaman per tampilan, digabung ke FileName.pdf atau satu berkas per tampilan.</summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            if (viewIds == null || viewIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No views to export.");
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");
            var daftar = viewIds.Select(TampilanEkspor).ToList();
            Directory.CreateDirectory(folder);
            string dasar = string.IsNullOrEmpty(options.FileName) ? Title : options.FileName;
            if (options.Combine)
                File.WriteAllBytes(Path.Combine(folder, dasar + ".pdf"), ProyeksiGaris.Pdf(daftar.Select(v => ProyeksiGaris.Garis(this, v)).ToList()));
            else
                foreach (View v in daftar)
                    File.WriteAllBytes(Path.Combine(folder, dasar + "-" + NamaBerkas(v.Name) + ".pdf"),
                        ProyeksiGaris.Pdf(new List<List<double[]>> { ProyeksiGaris.Garis(this, v) }));
            return true;
        }
    }

    /// <summary>Proyeksi garis geometri ke bidang tampilan (kaki), dan penulis keluarannya.</summary>
    internal static class ProyeksiGaris
    {
        internal static List<double[]> Garis(Document doc, View v)
        {
            var hasil = new List<double[]>();
            if (v is ViewSheet)
            {
                foreach (Element e in doc.Semua.Where(x => x.OwnerViewId == v.Id && !(x is Viewport)))
                    Tambah(hasil, e, XYZ.Zero, XYZ.BasisX, XYZ.BasisY);
                foreach (Viewport vp in doc.Semua.OfType<Viewport>().Where(x => x.OwnerViewId == v.Id))
                {
                    View isi = doc.GetElement(vp.ViewId) as View;
                    if (isi == null) continue;
                    List<double[]> g = Garis(doc, isi);
                    double s = Math.Max(1, isi.Scale);
                    BoundingBoxUV o = isi.Outline;
                    double cx = (o.Min.U + o.Max.U) / 2 * s, cy = (o.Min.V + o.Max.V) / 2 * s;
                    if (o.Max.U <= o.Min.U && g.Count > 0)
                    {
                        cx = (g.Min(a => Math.Min(a[0], a[2])) + g.Max(a => Math.Max(a[0], a[2]))) / 2;
                        cy = (g.Min(a => Math.Min(a[1], a[3])) + g.Max(a => Math.Max(a[1], a[3]))) / 2;
                    }
                    XYZ p = vp.GetBoxCenter();
                    foreach (double[] a in g)
                        hasil.Add(new[] { p.X + (a[0] - cx) / s, p.Y + (a[1] - cy) / s, p.X + (a[2] - cx) / s, p.Y + (a[3] - cy) / s });
                }
                return hasil;
            }
            foreach (Element e in doc.Semua.Where(v.Menampilkan).ToList())
                Tambah(hasil, e, v.Origin, v.RightDirection, v.UpDirection);
            return hasil;
        }

        private static void Tambah(List<double[]> hasil, Element e, XYZ o, XYZ r, XYZ u)
        {
            GeometryElement ge = null;
            try { ge = e.get_Geometry(new Options()); } catch { }
            if (ge == null) return;
            Action<IList<XYZ>> poli = pts =>
            {
                for (int i = 1; i < pts.Count; i++)
                {
                    XYZ p = pts[i - 1] - o, q = pts[i] - o;
                    hasil.Add(new[] { p.DotProduct(r), p.DotProduct(u), q.DotProduct(r), q.DotProduct(u) });
                }
            };
            Jelajah(ge, poli);
        }

        private static void Jelajah(IEnumerable<GeometryObject> isi, Action<IList<XYZ>> poli)
        {
            foreach (GeometryObject g in isi)
            {
                if (g is Curve) poli(((Curve)g).Tessellate());
                else if (g is PolyLine) poli(((PolyLine)g).GetCoordinates());
                else if (g is Solid) { foreach (Edge ed in ((Solid)g).Edges) poli(ed.Tessellate()); }
                else if (g is Mesh)
                {
                    Mesh m = (Mesh)g;
                    for (int i = 0; i < m.NumTriangles; i++)
                    {
                        MeshTriangle t = m.get_Triangle(i);
                        poli(new[] { t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2), t.get_Vertex(0) });
                    }
                }
                else if (g is GeometryInstance) Jelajah(((GeometryInstance)g).GetInstanceGeometry(), poli);
                else if (g is GeometryElement) Jelajah((GeometryElement)g, poli);
            }
        }

        private static string F(double v) { return v.ToString("0.######", CultureInfo.InvariantCulture); }

        /// <summary>DXF R12 teks, satuan mm.</summary>
        internal static string Dxf(List<double[]> garis)
        {
            var sb = new StringBuilder();
            sb.Append("0\nSECTION\n2\nHEADER\n9\n$INSUNITS\n70\n4\n0\nENDSEC\n0\nSECTION\n2\nENTITIES\n");
            foreach (double[] g in garis)
                sb.Append("0\nLINE\n8\n0\n10\n" + F(g[0] * 304.8) + "\n20\n" + F(g[1] * 304.8) + "\n30\n0\n11\n"
                    + F(g[2] * 304.8) + "\n21\n" + F(g[3] * 304.8) + "\n31\n0\n");
            sb.Append("0\nENDSEC\n0\nEOF\n");
            return sb.ToString();
        }

        private static void Batas(List<double[]> g, out double x0, out double y0, out double x1, out double y1)
        {
            x0 = y0 = 0; x1 = y1 = 1;
            if (g.Count == 0) return;
            x0 = g.Min(a => Math.Min(a[0], a[2])); x1 = g.Max(a => Math.Max(a[0], a[2]));
            y0 = g.Min(a => Math.Min(a[1], a[3])); y1 = g.Max(a => Math.Max(a[1], a[3]));
            if (x1 - x0 < 1e-9) x1 = x0 + 1;
            if (y1 - y0 < 1e-9) y1 = y0 + 1;
        }

        /// <summary>PDF 1.4: satu halaman A3 mendatar per daftar garis, gambar dipaskan ke halaman.</summary>
        internal static byte[] Pdf(List<List<double[]>> halaman)
        {
            const double W = 1190.55, H = 841.89, M = 28.35;
            var obj = new List<string>();
            var kids = new List<int>();
            int n = halaman.Count;
            for (int i = 0; i < n; i++)
            {
                List<double[]> g = halaman[i];
                double x0, y0, x1, y1;
                Batas(g, out x0, out y0, out x1, out y1);
                double k = Math.Min((W - 2 * M) / (x1 - x0), (H - 2 * M) / (y1 - y0));
                var isi = new StringBuilder("0.5 w\n");
                foreach (double[] a in g)
                    isi.Append(F(M + (a[0] - x0) * k) + " " + F(M + (a[1] - y0) * k) + " m " + F(M + (a[2] - x0) * k) + " " + F(M + (a[3] - y0) * k) + " l S\n");
                string s = isi.ToString();
                int halId = 3 + 2 * i, isiId = 4 + 2 * i;
                kids.Add(halId);
                obj.Add(halId + " 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + F(W) + " " + F(H) + "] /Contents " + isiId + " 0 R >>\nendobj\n");
                obj.Add(isiId + " 0 obj\n<< /Length " + Encoding.ASCII.GetByteCount(s) + " >>\nstream\n" + s + "endstream\nendobj\n");
            }
            obj.Insert(0, "2 0 obj\n<< /Type /Pages /Kids [" + string.Join(" ", kids.Select(x => x + " 0 R")) + "] /Count " + n + " >>\nendobj\n");
            obj.Insert(0, "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            var sb = new StringBuilder("%PDF-1.4\n");
            var posisi = new List<int>();
            foreach (string o in obj) { posisi.Add(Encoding.ASCII.GetByteCount(sb.ToString())); sb.Append(o); }
            int xref = Encoding.ASCII.GetByteCount(sb.ToString());
            sb.Append("xref\n0 " + (obj.Count + 1) + "\n0000000000 65535 f \n");
            foreach (int p in posisi) sb.Append(p.ToString("D10") + " 00000 n \n");
            sb.Append("trailer\n<< /Size " + (obj.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }
    }
}
