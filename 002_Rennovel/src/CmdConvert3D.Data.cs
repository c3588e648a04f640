/*
 * Holds the shared state for the 3D conversion command: process-wide static caches and counters,
 * record classes for each conversion job and its results, and PetaRender, a Revit export context
 * that tags geometry positions with a material or colour code. The static collections are keyed by
 * geometry object identity, element id or case-insensitive string, and they keep their contents
 * between command runs unless cleared. PetaRender has to be driven by a Revit exporter. Start
 * seeds the transform stack, instance nodes push and pop combined transforms, OnMaterial sets the
 * current code, and each later OnPolymesh records points under that code.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

namespace Rennovel
{
    public partial class CmdConvert3D : IExternalCommand
    {
        /// <summary>
        /// Shared across the whole command. The per-context stopwatch inside PetaRender is a
        /// separate instance.
        /// </summary>
        static readonly System.Diagnostics.Stopwatch _jam = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Time limit in seconds, kept apart from PetaRender.Batas, which defaults to 20.
        /// </summary>
        static double _batasFam = 110; // detik

        // ================= RONA: satu komponen warna dari benda mana saja =================
        internal sealed class Rona
        {
            /// <summary>
            /// Material takes priority in Kunci. The colour fields matter only while this stays
            /// invalid.
            /// </summary>
            public ElementId Mat = ElementId.InvalidElementId;
            public string Nama = "";
            public byte R = 128, G = 128, B = 128;
            public bool AdaGaris;
            public Document Asal;
            public bool AdaWarna;
            public byte GR, GG;
            public byte GB;
            public string Dari = "";
            /// <summary>
            /// Builds a deduplication key. A valid material gives "m" plus its id text. Otherwise,
            /// with no colour, it is empty. With a colour it is "w" plus Nama, "|" and the decimal
            /// channels, so Nama "Kaca" with R=10, G=20, B=30 gives "wKaca|10,20,30".
            /// </summary>
            public string Kunci
            {
                get
                {
                    if (((Mat != null) && (Mat != ElementId.InvalidElementId)))
                    {
                        return ("m" + Util.EidText(Mat));
                    }
                    if ((AdaWarna == false))
                    {
                        return "";
                    }
                    return (((((("w" + Nama) + "|") + R) + ",") + G) + ",") + B;
                }
            }
        }
        /// <summary>
        /// Uses SamaRef, so two distinct geometry objects never share an entry even if
        /// GeometryObject.Equals would call them equal.
        /// </summary>
        static readonly Dictionary<GeometryObject, Rona> _rupa = new Dictionary<GeometryObject, Rona>(new SamaRef());
        /// <summary>
        /// Holds an array of Rona per geometry object, also keyed by object identity.
        /// </summary>
        static readonly Dictionary<GeometryObject, Rona[]> _ronaTri = new Dictionary<GeometryObject, Rona[]>(new SamaRef());
        /// <summary>
        /// Compares by reference and hashes with the runtime identity hash, so keys do not depend
        /// on any Equals or GetHashCode override.
        /// </summary>
        sealed class SamaRef : IEqualityComparer<GeometryObject>
        {
            public bool Equals(GeometryObject a, GeometryObject b) { return ReferenceEquals(a, b); }
            public int GetHashCode(GeometryObject o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }
        sealed class PetaPakai { public PetaRender Pr; public Transform Balik; public Document Fd; }
        static readonly Dictionary<long, PetaPakai> _petaEl = new Dictionary<long, PetaPakai>();
        static readonly Dictionary<string, byte[]> _warnaSub = new Dictionary<string, byte[]>();
        static readonly List<string> _matGagal = new List<string>();
        static readonly List<string> _matNama = new List<string>();
        static readonly Dictionary<string, Document> _famBuka = new Dictionary<string, Document>();
        static readonly List<Document> _famUrut = new List<Document>();
        static readonly HashSet<string> _renderKabar = new HashSet<string>();
        static readonly List<KeyValuePair<Document, PetaRender>> _petaFam = new List<KeyValuePair<Document, PetaRender>>();
        /// <summary>
        /// Keys ignore case, so "Walls" and "walls" hit the same entry. The same holds for _catSisi
        /// and _garisLapis.
        /// </summary>
        static readonly Dictionary<string, int> _catGaris = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, double> _catSisi = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, byte[]> _garisLapis = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        static readonly List<string> _lapisPolos = new List<string>();
        static readonly HashSet<Document> _lapisDok = new HashSet<Document>();
        static readonly List<string> _darurat = new List<string>();
        static readonly HashSet<long> _tepiFam = new HashSet<long>();
        static readonly List<ElementId> _tepiInst = new List<ElementId>();
        /// <summary>
        /// Export context that records which material or colour each emitted vertex and triangle
        /// centroid belongs to. The records are stored in Titik under position keys, with counts
        /// per element and per code.
        /// </summary>
        sealed class PetaRender : IPhotoRenderContext
        {
            private readonly Transform _dasar;
            private long _el;
            private HashSet<long> _saja;
            /// <summary>
            /// Transform stack. Start pushes _dasar, and each instance pushes its combined
            /// transform on top. OnPolymesh always maps points through the top entry.
            /// </summary>
            private readonly Stack<Transform> _t = new Stack<Transform>();
            private readonly System.Diagnostics.Stopwatch _jam = new System.Diagnostics.Stopwatch();
            /// <summary>
            /// Current code set by OnMaterial. Zero or more is a material id, any other value
            /// except KODE_KOSONG is a colour-only code, and KODE_KOSONG means skip.
            /// </summary>
            private long _kode = long.MinValue;
            public int Jala, TanpaMat;
            /// <summary>
            /// IsCanceled compares elapsed time against this, so an export that runs longer than
            /// this many seconds is abandoned.
            /// </summary>
            public double Batas = 20; // detik
            public string NamaView = "";
            public readonly Dictionary<string, long> Titik = new Dictionary<string, long>();
            public readonly HashSet<long> Material = new HashSet<long>();
            public readonly HashSet<long> WarnaTanpa = new HashSet<long>();
            public readonly Dictionary<long, int> TriPer = new Dictionary<long, int>();
            public readonly Dictionary<long, int> JalaPer = new Dictionary<long, int>();
            public readonly Dictionary<long, HashSet<long>> MatPer = new Dictionary<long, HashSet<long>>();
            public readonly Dictionary<long, string> ViewPer = new Dictionary<long, string>();
            /// <summary>
            /// A null transform falls back to identity, so the stack never starts with null.
            /// </summary>
            public PetaRender(Transform ke) => _dasar = ke ?? Transform.Identity;
            /// <summary>
            /// Keeps the first code seen for a key, but lets a material code replace a colour-only
            /// one. For example, -5 and then 42 stores 42, and a later -7 leaves 42.
            /// </summary>
            private void Catat(string k, long km)
            { if (((!Titik.TryGetValue(k, out long a)) || ((a < 0L) && (km >= 0L)))) { Titik[k] = km; } }
            /// <summary>
            /// Passing null removes the filter, so every element proceeds.
            /// </summary>
            public void Hanya(IEnumerable<long> id) => _saja = id == null ? null : new HashSet<long>(id);
            public bool Start() { _t.Clear(); _t.Push(_dasar); _jam.Reset(); _jam.Start(); return true; }
            public void Finish() => _jam.Stop();
            public bool IsCanceled() => _jam.Elapsed.TotalSeconds > Batas;
            public RenderNodeAction OnViewBegin(ViewNode node) => RenderNodeAction.Proceed;
            public void OnViewEnd(ElementId elementId) { }
            /// <summary>
            /// Stores the element id before filtering, so polymesh counts are attributed to it.
            /// Elements outside _saja are skipped, with none of their geometry visited.
            /// </summary>
            public RenderNodeAction OnElementBegin(ElementId elementId) { _el = Util.Eid(elementId); return ((_saja != null) && !_saja.Contains(_el)) ? RenderNodeAction.Skip : RenderNodeAction.Proceed; }
            public void OnElementEnd(ElementId elementId) { }
            public RenderNodeAction OnInstanceBegin(InstanceNode node)
            {
                var m = _t.Peek();
                // If Multiply throws, the parent transform is pushed unchanged. This keeps pushes
                // and pops paired.
                try { m = m.Multiply(node.GetTransform()); } catch { }
                _t.Push(m);
                return RenderNodeAction.Proceed;
            }
            /// <summary>
            /// Never pops the base transform, even with an unbalanced end call.
            /// </summary>
            public void OnInstanceEnd(InstanceNode node) { if (_t.Count > 1) { _t.Pop(); } }
            /// <summary>
            /// Linked models are skipped, so only geometry of the host document is recorded.
            /// </summary>
            public RenderNodeAction OnLinkBegin(LinkNode node) => RenderNodeAction.Skip;
            public void OnLinkEnd(LinkNode node) { }
            public RenderNodeAction OnFaceBegin(FaceNode node) => RenderNodeAction.Proceed;
            public void OnFaceEnd(FaceNode node) { }
            public void OnRPC(RPCNode node) { }
            public void OnLight(LightNode node) { }
            public void OnMaterial(MaterialNode node)
            {
                // Resets first, so a null node or a failure leaves the code empty and later
                // polymeshes record no positions.
                _kode = KODE_KOSONG;
                try {
                    if (node == null) return;
                    var me = node.MaterialId;
                    // A valid material id wins over the node colour.
                    if (((me != null) && (me != ElementId.InvalidElementId))) { _kode = Util.Eid(me); return; }
                    var col = node.Color;
                    if (((col != null) && col.IsValid)) { _kode = Conv3D.KodeWarna(col.Red, col.Green, col.Blue); return; }
                } catch { }
            }
            public void OnPolymesh(PolymeshTopology node)
            {
                // The mesh counters and the view name are updated before the empty-code return, so
                // meshes without a usable code are still counted.
                Jala++;
                { JalaPer.TryGetValue(_el, out var l0); JalaPer[_el] = (l0 + 1); }
                if (!ViewPer.ContainsKey(_el)) ViewPer[_el] = NamaView;
                if ((node == null) || (_kode == KODE_KOSONG)) return;
                try {
                    long k = _kode;
                    // A material code is added to the element's material set. Any other code
                    // counts the mesh as colour-only.
                    if (k >= 0L) { Material.Add(k); if (!MatPer.TryGetValue(_el, out var hs)) { hs = new HashSet<long>(); MatPer[_el] = hs; } hs.Add(k); }
                    else { TanpaMat++; WarnaTanpa.Add(k); }
                    var xf = _t.Peek();
                    var pts = node.GetPoints();
                    var v = new XYZ[(pts.Count)];
                    // Vertices go into model space through the stack top and are keyed with "t"
                    // plus KunciXyz of the point.
                    for (int i = 0; ((i) < (v.Length)); i++) { v[i] = xf.OfPoint(pts[i]); Catat(("t" + CmdConvert3D.KunciXyz(v[i])), k); }
                    int f = 0;
                    // Each facet is keyed by its centroid, the mean of its three transformed
                    // vertices, with prefix "c".
                    foreach (PolymeshFacet fc in node.GetFacets()) { Catat(("c" + CmdConvert3D.KunciXyz((((v[(fc.V1)]) + (v[(fc.V2)])) + (v[(fc.V3)])) / 3.0)), k); f++; }
                    { TriPer.TryGetValue(k, out var t0); TriPer[k] = (t0 + f); }
                } catch { }
            }
        }

        sealed class BendaCat
        {
            public GeometryObject G;
            public Material M;
            public string N;
            public double S;
            public double T;
        }

        /// <summary>
        /// One conversion job: the source element with its geometry and name, plus the results the
        /// conversion fills in (symbol, shape counters, leftover and classified geometry lists, and
        /// created-element records).
        /// </summary>
        internal class Tugas
        {
            public readonly Element Sumber;
            public readonly List<GeometryObject> Bentuk;
            public readonly string Nama;
            public FamilySymbol Sym;
            public int Extrusion, Blend, Sweep, SweptBlend, Blok, Darurat, AcuanBuang;
            public bool Dipilah, Jadi;
            public string NamaFamily = "";
            public XYZ Geser = XYZ.Zero;
            public readonly List<GeometryObject> Sisa = new List<GeometryObject>();
            public readonly List<GeometryObject> SisaFam = new List<GeometryObject>();
            public readonly List<BendaMassa> Massa = new List<BendaMassa>();
            public readonly List<GeometryObject> Biasa = new List<GeometryObject>();
            public readonly List<BlokRekam> Rekam = new List<BlokRekam>();
            public readonly List<PadatRekam> Padat = new List<PadatRekam>();
            public readonly List<KeyValuePair<long, ElementId>> AcuanTampak = new List<KeyValuePair<long, ElementId>>();
            public readonly List<ElementId> AcuanLekuk = new List<ElementId>();
            public string Sebab = "";
            public Tugas(Element sumber, List<GeometryObject> bentuk, string nama) { Sumber = sumber; Bentuk = bentuk; Nama = nama; }
        }

        /// <summary>
        /// Links a created element id to its source geometry and to parallel lists of material and
        /// style ids.
        /// </summary>
        internal sealed class BlokRekam
        {
            public readonly ElementId Id;
            public readonly List<GeometryObject> Asal;
            public readonly List<ElementId> Mat;
            public readonly List<ElementId> Gaya;
            public BlokRekam(ElementId id, List<GeometryObject> asal, List<ElementId> mat, List<ElementId> gaya) { Id = id; Asal = asal; Mat = mat; Gaya = gaya; }
        }

        /// <summary>
        /// Single-solid counterpart of BlokRekam, with one material and one style id.
        /// </summary>
        internal sealed class PadatRekam
        {
            public readonly ElementId Id;
            public readonly ElementId Mat;
            public readonly ElementId Gaya;
            public readonly GeometryObject Asal;
            public PadatRekam(ElementId id, GeometryObject asal, ElementId mat, ElementId gaya) { Id = id; Asal = asal; Mat = mat; Gaya = gaya; }
        }

        sealed class Nasib
        {
            public GeometryObject G;
            public int Tri;
            public double[] Lo, Hi;
            public string Jalur = "", Akhir = "", Hasil = "", Sebab = "", Berisik = "", Cadangan = "";
            /// <summary>
            /// Starts at -1 until a value is assigned. _luasAkhir uses the same starting value.
            /// </summary>
            public double Luas = -1;
        }

        /// <summary>
        /// Geometry with its triangle array, loft data, volume and solid, plus fit results (Kotak,
        /// Naik, Jari) set after construction.
        /// </summary>
        internal class BendaMassa
        {
            public readonly GeometryObject Asal;
            public readonly double[] Tri;
            public readonly Conv3D.Loft L;
            public readonly double Vol;
            public readonly Solid Padat;
            public Conv3D.Kotak Kotak;
            public Conv3D.SapuanNaik Naik;
            public double Jari;
            public string Sebab = "";
            public BendaMassa(GeometryObject asal, double[] tri, Conv3D.Loft l, double vol, Solid padat) { Asal = asal; Tri = tri; L = l; Vol = vol; Padat = padat; }
        }

        static readonly Dictionary<long, int> _garisFam = new Dictionary<long, int>();
        static readonly List<KeyValuePair<ElementId, int>> _garisInst = new List<KeyValuePair<ElementId, int>>();
        static string _garisDiag = "";
        static string _garisBaca = "";
        static int _nilaiLemah = int.MinValue; static string _teraLemah = "";
        /// <summary>
        /// Two-slot counters. _tampakLewat and _sumberRona have the same shape.
        /// </summary>
        static readonly int[] _tampakGaris = new int[2];
        static readonly int[] _tampakLewat = new int[2];
        static readonly int[] _sumberRona = new int[2];

        static string _katJadi = "", _katPindah = "", _katTolak = "";

        static readonly List<string> _denahPotong = new List<string>();

        static readonly List<KeyValuePair<GeometryObject, double[]>> _mentah = new List<KeyValuePair<GeometryObject, double[]>>();
        static readonly Dictionary<string, int> _gagalLengkung = new Dictionary<string, int>();
        static readonly Dictionary<string, string> _contohLengkung = new Dictionary<string, string>();

        static readonly List<string> _bungkam = new List<string>();
        static double _rakitPersenMin = 100;
        static double _luasAkhir = -1;
        static string _cadanganAkhir = "";
        /// <summary>
        /// Four fixed labels, indexed by position.
        /// </summary>
        static readonly string[] URUTAN_SUDUT = new string[] { "urutan +1", "urutan terbalik +1", "urutan", "urutan terbalik" };
        /// <summary>
        /// Equals 2 × 1024 × 1024.
        /// </summary>
        static long BATAS_RFA = 2097152L;
        static string _silSebab = "";
        static readonly HashSet<int> _disimpanN = new HashSet<int>();
        static readonly List<Nasib> _nasibUrut = new List<Nasib>();
        /// <summary>
        /// Looks up a geometry's Nasib by identity, while _nasibUrut keeps the entries in insertion
        /// order.
        /// </summary>
        static readonly Dictionary<GeometryObject, Nasib> _nasib = new Dictionary<GeometryObject, Nasib>(new SamaRef());
        static readonly List<string> _hilangContoh = new List<string>();
        static string _isu = "";
        static string _garisNyataSebab = "";
        static string _padatSebab = "";

        static readonly List<double[]> _garisImpor = new List<double[]>();
        static XYZ _kerasGeser = XYZ.Zero;

        static readonly HashSet<string> _kabar = new HashSet<string>();
    }
}
