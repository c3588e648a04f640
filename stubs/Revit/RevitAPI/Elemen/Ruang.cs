// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Room: titik letak di satu level; batasnya dicari setiap kali dibaca dari dinding yang memotong level itu
// (garis lokasi dinding membentuk denah; daerah terkecil yang memuat titik room), lalu tiap sisi digeser ke muka
// dinding (setengah tebal), seperti batas "muka dinding" Revit. Tanpa daerah tertutup luasnya 0 (Not Enclosed).
// Grid: datum dengan kurva (garis atau busur) dan nama yang bertambah sendiri.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Rujukan elemen di dokumen ini atau di link.</summary>
    public partial class LinkElementId
    {
        public LinkElementId(ElementId hostElementId)
        {
            HostElementId = hostElementId ?? ElementId.InvalidElementId;
            LinkInstanceId = ElementId.InvalidElementId;
            LinkedElementId = ElementId.InvalidElementId;
        }

        public LinkElementId(ElementId linkInstanceId, ElementId linkedElementId)
        {
            HostElementId = ElementId.InvalidElementId;
            LinkInstanceId = linkInstanceId ?? ElementId.InvalidElementId;
            LinkedElementId = linkedElementId ?? ElementId.InvalidElementId;
        }

        public ElementId HostElementId { get; private set; }
        public ElementId LinkInstanceId { get; private set; }
        public ElementId LinkedElementId { get; private set; }
    }

    public enum SpatialElementBoundaryLocation { Finish = 0, Center = 1, CoreBoundary = 2, CoreCenter = 3 }

    public partial class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
        public bool StoreFreeBoundaryFaces { get; set; }
    }

    /// <summary>Satu sisi batas room: kurvanya dan elemen pembatasnya.</summary>
    public partial class BoundarySegment
    {
        private readonly Curve _kurva;

        internal BoundarySegment(Curve kurva, ElementId elemen) { _kurva = kurva; ElementId = elemen; }

        public ElementId ElementId { get; private set; }
        /// <summary>
        /// Always InvalidElementId in this stub, because only walls of this document bound rooms.
        /// Revit gives the bounding element's id inside a linked model when a link bounds the room.
        /// </summary>
        public ElementId LinkElementId { get { return ElementId.InvalidElementId; } }
        public Curve GetCurve() { return _kurva.Clone(); }
    }

    [Serializable]
    public abstract partial class SpatialElement : Element
    {
        internal SpatialElement() { }

        public double Area { get { return Batas(SpatialElementBoundaryLocation.Finish).Sum(l => Denah.Luas(l.Select(s => s.Key).ToList())); } }

        public double Perimeter
        {
            get { return Batas(SpatialElementBoundaryLocation.Finish).Sum(l => l.Sum(s => s.Key.DistanceTo(TitikBerikut(l, s)))); }
        }

        private static XYZ TitikBerikut(List<KeyValuePair<XYZ, ElementId>> l, KeyValuePair<XYZ, ElementId> s)
        {
            int i = l.IndexOf(s);
            return l[(i + 1) % l.Count].Key;
        }

        public string Number
        {
            get { return NilaiParam(BuiltInParameter.ROOM_NUMBER) as string ?? ""; }
            set { Sah(); _dok.Ubah(this); SetNilaiParam(BuiltInParameter.ROOM_NUMBER, value ?? ""); }
        }

        public Level Level { get { return _dok == null ? null : _dok.GetElement(_levelId) as Level; } }

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");
            var hasil = new List<IList<BoundarySegment>>();
            foreach (List<KeyValuePair<XYZ, ElementId>> l in Batas(options.SpatialElementBoundaryLocation))
            {
                var seg = new List<BoundarySegment>();
                for (int i = 0; i < l.Count; i++)
                    seg.Add(new BoundarySegment(Line.CreateBound(l[i].Key, l[(i + 1) % l.Count].Key), l[i].Value));
                hasil.Add(seg);
            }
            return hasil;
        }

        /// <summary>Loop batas: titik sudut (berlawanan jarum jam) dan elemen pembatas sisi yang mulai di titik itu.</summary>
        internal abstract List<List<KeyValuePair<XYZ, ElementId>>> Batas(SpatialElementBoundaryLocation letak);
    }

    namespace Architecture
    {
        /// <summary>Ruangan: nama, nomor, level, titik letak; batas dan luasnya dari dinding sekelilingnya.</summary>
        [Serializable]
        public partial class Room : SpatialElement
        {
            internal Room()
            {
                _kategoriId = new ElementId(BuiltInCategory.OST_Rooms);
                Deklarasi(BuiltInParameter.ROOM_NAME, StorageType.String, SpecTypeId.String.Text, "Room");
                Deklarasi(BuiltInParameter.ROOM_NUMBER, StorageType.String, SpecTypeId.String.Text, "");
                DeklarasiTurunan(BuiltInParameter.ROOM_AREA, StorageType.Double, SpecTypeId.Area);
                DeklarasiTurunan(BuiltInParameter.ROOM_LEVEL_ID, StorageType.ElementId, null);
                Deklarasi(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, SpecTypeId.String.Text, "");
            }

            /// <summary>Seperti Revit: nama room dan nomornya ("Room 1"); menulis Name menulis parameter Name.</summary>
            internal override string NamaElemen()
            {
                string n = NilaiParam(BuiltInParameter.ROOM_NAME) as string ?? "";
                return Number.Length == 0 ? n : n + " " + Number;
            }

            internal override void SetNama(string nama)
            {
                if (string.IsNullOrEmpty(nama)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name cannot be empty.");
                Sah();
                _dok.Ubah(this);
                SetNilaiParam(BuiltInParameter.ROOM_NAME, nama);
            }

            internal override bool BergantungPada(ElementId id) { return base.BergantungPada(id) || id == _levelId; }

            public bool IsPointInRoom(XYZ point)
            {
                if (point == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("point");
                Level l = Level;
                if (l == null || Location == null) return false;
                // The height tested is the fixed TINGGI above the level, not the room's own upper
                // limit and limit offset that Revit uses.
                if (point.Z < l.ProjectElevation - 1e-6 || point.Z > l.ProjectElevation + Denah.TINGGI) return false;
                var uv = new UV(point.X, point.Y);
                return Batas(SpatialElementBoundaryLocation.Finish).Any(b => Denah.DiDalam(b.Select(s => s.Key).ToList(), uv));
            }

            internal override object BacaTurunan(DefParam d)
            {
                if (d.Bawaan == BuiltInParameter.ROOM_AREA) return Area;
                if (d.Bawaan == BuiltInParameter.ROOM_LEVEL_ID) return _levelId;
                return base.BacaTurunan(d);
            }

            internal override List<List<KeyValuePair<XYZ, ElementId>>> Batas(SpatialElementBoundaryLocation letak)
            {
                var lp = _lokasi as LocationPoint;
                Level l = Level;
                if (lp == null || l == null) return new List<List<KeyValuePair<XYZ, ElementId>>>();
                // Only Center behaves differently here. Finish, CoreBoundary and CoreCenter all
                // shift to the wall face by half the full thickness, while Revit measures
                // CoreBoundary and CoreCenter from the wall's core layers.
                return Denah.Cari(_dok, l, lp.Point, letak != SpatialElementBoundaryLocation.Center);
            }

            internal override BoundingBoxXYZ Kotak(View view)
            {
                Level l = Level;
                var titik = Batas(SpatialElementBoundaryLocation.Finish).SelectMany(b => b.Select(s => s.Key)).ToList();
                if (titik.Count == 0 || l == null) return null;
                titik.Add(new XYZ(titik[0].X, titik[0].Y, l.ProjectElevation + Denah.TINGGI));
                return BoundingBoxXYZ.Dari(titik);
            }

            internal static Room Buat(Document doc, Level level, UV titik)
            {
                var r = new Room { _levelId = level.Id, _lokasi = new LocationPoint(new XYZ(titik.U, titik.V, level.ProjectElevation)) };
                int n = 1;
                var nomor = new HashSet<string>(doc.Semua.OfType<Room>().Select(x => x.Number));
                while (nomor.Contains(n.ToString(CultureInfo.InvariantCulture))) n++;
                r.SetNilaiParam(BuiltInParameter.ROOM_NUMBER, n.ToString(CultureInfo.InvariantCulture));
                return doc.Tambah(r);
            }
        }

        /// <summary>Tag room di satu view.</summary>
        [Serializable]
        public partial class RoomTag : SpatialElementTag
        {
            internal ElementId _room = ElementId.InvalidElementId;

            internal RoomTag() { _kategoriId = new ElementId(BuiltInCategory.OST_RoomTags); }

            public Room Room { get { return _dok == null ? null : _dok.GetElement(_room) as Room; } }
            public ElementId TaggedLocalRoomId { get { return _room; } }
            public LinkElementId TaggedRoomId { get { return new LinkElementId(_room); } }

            internal override bool BergantungPada(ElementId id) { return base.BergantungPada(id) || id == _room; }

            internal static RoomTag Buat(Document doc, LinkElementId roomId, UV titik, ElementId viewId)
            {
                // Only HostElementId is read, so a room in a linked model is rejected. Revit can
                // tag linked rooms through LinkInstanceId and LinkedElementId.
                var room = doc.GetElement(roomId.HostElementId) as Room;
                if (room == null) throw new Autodesk.Revit.Exceptions.ArgumentException("roomId is not a room of this document.");
                View v = viewId == null ? null : doc.GetElement(viewId) as View;
                if (v == null || v.IsTemplate || v is ViewSchedule || v is ViewSheet)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Room tags cannot be placed in this view.");
                double z = room.Level == null ? 0 : room.Level.ProjectElevation;
                var t = new RoomTag { _room = room.Id, _tampilanId = v.Id, _lokasi = new LocationPoint(new XYZ(titik.U, titik.V, z)) };
                return doc.Tambah(t);
            }
        }
    }

    /// <summary>Tag elemen ruang (room, area, space).</summary>
    [Serializable]
    public abstract partial class SpatialElementTag : Element
    {
        internal SpatialElementTag() { }

        public XYZ TagHeadPosition
        {
            get { var lp = _lokasi as LocationPoint; return lp == null ? null : lp.Point; }
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
                Sah();
                _dok.Ubah(this);
                _lokasi = new LocationPoint(value);
            }
        }

        internal override BoundingBoxXYZ Kotak(View view)
        {
            XYZ p = TagHeadPosition;
            return p == null ? null : BoundingBoxXYZ.Dari(new[] { p });
        }
    }

    /// <summary>Grid: datum bernama dengan garis atau busurnya.</summary>
    [Serializable]
    public partial class Grid : DatumPlane
    {
        internal Grid()
        {
            _kategoriId = new ElementId(BuiltInCategory.OST_Grids);
            DeklarasiTurunan(BuiltInParameter.DATUM_TEXT, StorageType.String, SpecTypeId.String.Text, false);
        }

        public Curve Curve { get { return ((Curve)_geometri[0]).Clone(); } }
        public bool IsCurved { get { return _geometri[0] is Arc; } }

        public static Grid Create(Document document, Line line) { return Buat(document, line); }
        public static Grid Create(Document document, Arc arc) { return Buat(document, arc); }

        private static Grid Buat(Document document, Curve c)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (c == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("curve");
            if (document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.ArgumentException("Grids cannot be created in a family document.");
            if (!c.IsBound || c.Length < 1.0 / 256) throw new Autodesk.Revit.Exceptions.ArgumentException("The grid curve must be bound and not too short.");
            var g = new Grid { _geometri = new List<GeometryObject> { c.Clone() }, _nama = NamaBerikut(document) };
            return document.Tambah(g);
        }

        // Seperti Revit: nama grid terakhir dinaikkan (angka +1, huruf ke huruf berikutnya); grid pertama "1".
        private static string NamaBerikut(Document doc)
        {
            var semua = doc.Semua.OfType<Grid>().ToList();
            var pakai = new HashSet<string>(semua.Select(g => g.Name));
            string n = semua.Count == 0 ? "1" : Naik(semua[semua.Count - 1].Name);
            while (pakai.Contains(n)) n = Naik(n);
            return n;
        }

        private static string Naik(string s)
        {
            if (string.IsNullOrEmpty(s)) return "1";
            int i = s.Length;
            while (i > 0 && char.IsDigit(s[i - 1])) i--;
            if (i < s.Length)
                return s.Substring(0, i) + (long.Parse(s.Substring(i), CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture);
            char akhir = s[s.Length - 1];
            if (akhir == 'Z' || akhir == 'z') return s + (akhir == 'Z' ? "A" : "a");
            if (char.IsLetter(akhir)) return s.Substring(0, s.Length - 1) + (char)(akhir + 1);
            return s + "1";
        }

        internal override object BacaTurunan(DefParam d)
        {
            if (d.Bawaan == BuiltInParameter.DATUM_TEXT) return Name;
            return base.BacaTurunan(d);
        }

        internal override void TulisTurunan(DefParam d, object nilai)
        {
            if (d.Bawaan == BuiltInParameter.DATUM_TEXT) { SetNama((string)nilai); return; }
            base.TulisTurunan(d, nilai);
        }
    }

    /// <summary>Denah dari garis lokasi dinding: daerah tertutup terkecil yang memuat sebuah titik.</summary>
    internal static class Denah
    {
        /// <summary>Ketinggian ruang yang dipakai uji titik (batas atas room bawaan Revit, 8 kaki).</summary>
        internal const double TINGGI = 8.0;
        private const double TOL = 1e-6;

        private sealed class Sisi
        {
            public XYZ A, B;
            public ElementId Pemilik;
            public double SetengahTebal;
        }

        internal static List<List<KeyValuePair<XYZ, ElementId>>> Cari(Document doc, Level level, XYZ titik, bool keMuka)
        {
            var hasil = new List<List<KeyValuePair<XYZ, ElementId>>>();
            double z = level.ProjectElevation;
            var sisi = new List<Sisi>();
            foreach (Wall w in doc.Semua.OfType<Wall>())
            {
                double dasar = w.Dasar, atas = dasar + w.Tinggi;
                if (!(dasar <= z + 0.01 && atas > z + 0.01) || w._lokasi == null) continue;
                IList<XYZ> t = w.Kurva.Tessellate();
                for (int i = 0; i + 1 < t.Count; i++)
                {
                    XYZ a = new XYZ(t[i].X, t[i].Y, z), b = new XYZ(t[i + 1].X, t[i + 1].Y, z);
                    if (a.DistanceTo(b) > TOL) sisi.Add(new Sisi { A = a, B = b, Pemilik = w.Id, SetengahTebal = w.Tebal / 2 });
                }
            }
            List<Sisi> terpecah = Pecah(sisi);
            List<List<Sisi>> muka = Muka(terpecah);
            var uv = new UV(titik.X, titik.Y);
            List<Sisi> pilih = null;
            double luasPilih = double.MaxValue;
            foreach (List<Sisi> m in muka)
            {
                List<XYZ> p = m.Select(s => s.A).ToList();
                double luas = Luas(p);
                if (luas <= TOL || !DiDalam(p, uv) || luas >= luasPilih) continue;
                pilih = m;
                luasPilih = luas;
            }
            if (pilih == null) return hasil;
            List<XYZ> sudut = keMuka ? Geser(pilih) : pilih.Select(s => s.A).ToList();
            var loop = new List<KeyValuePair<XYZ, ElementId>>();
            for (int i = 0; i < pilih.Count; i++) loop.Add(new KeyValuePair<XYZ, ElementId>(sudut[i], pilih[i].Pemilik));
            // At most one outer loop is returned, with no inner loops for islands inside the room
            // as Revit gives.
            hasil.Add(loop);
            return hasil;
        }

        // Sisi dipecah di setiap titik potong dengan sisi lain.
        private static List<Sisi> Pecah(List<Sisi> sisi)
        {
            var hasil = new List<Sisi>();
            foreach (Sisi s in sisi)
            {
                var t = new List<double> { 0, 1 };
                foreach (Sisi o in sisi)
                {
                    if (o == s) continue;
                    double ts, to;
                    if (Potong(s.A, s.B, o.A, o.B, out ts, out to)) t.Add(ts);
                    foreach (XYZ q in new[] { o.A, o.B })
                    {
                        double tq = Proyeksi(s.A, s.B, q);
                        if (tq > TOL && tq < 1 - TOL && Titik(s.A, s.B, tq).DistanceTo(q) < TOL) t.Add(tq);
                    }
                }
                t = t.Distinct().OrderBy(x => x).ToList();
                for (int i = 0; i + 1 < t.Count; i++)
                {
                    if (t[i + 1] - t[i] < TOL) continue;
                    hasil.Add(new Sisi { A = Titik(s.A, s.B, t[i]), B = Titik(s.A, s.B, t[i + 1]), Pemilik = s.Pemilik, SetengahTebal = s.SetengahTebal });
                }
            }
            return hasil;
        }

        private static bool Potong(XYZ a, XYZ b, XYZ c, XYZ d, out double t, out double u)
        {
            t = u = 0;
            double rx = b.X - a.X, ry = b.Y - a.Y, sx = d.X - c.X, sy = d.Y - c.Y;
            double det = rx * sy - ry * sx;
            if (Math.Abs(det) < 1e-12) return false;
            double qx = c.X - a.X, qy = c.Y - a.Y;
            t = (qx * sy - qy * sx) / det;
            u = (qx * ry - qy * rx) / det;
            return t > TOL && t < 1 - TOL && u > -TOL && u < 1 + TOL;
        }

        private static double Proyeksi(XYZ a, XYZ b, XYZ q)
        {
            XYZ d = b - a;
            return (q - a).DotProduct(d) / d.DotProduct(d);
        }

        private static XYZ Titik(XYZ a, XYZ b, double t) { return a + (b - a) * t; }

        // Muka denah (setengah-sisi): tiap muka dibatasi berlawanan jarum jam, daerahnya di kiri sisinya.
        private static List<List<Sisi>> Muka(List<Sisi> sisi)
        {
            var simpul = new List<XYZ>();
            Func<XYZ, int> idx = p =>
            {
                int i = simpul.FindIndex(q => q.DistanceTo(p) < 1e-5);
                if (i >= 0) return i;
                simpul.Add(p);
                return simpul.Count - 1;
            };
            var arah = new List<Tuple<int, int, Sisi>>();
            foreach (Sisi s in sisi)
            {
                int a = idx(s.A), b = idx(s.B);
                if (a == b || arah.Any(x => x.Item1 == a && x.Item2 == b)) continue;
                arah.Add(Tuple.Create(a, b, s));
                arah.Add(Tuple.Create(b, a, s));
            }
            var keluar = arah.GroupBy(x => x.Item1).ToDictionary(g => g.Key, g => g.OrderBy(x => Sudut(simpul[x.Item1], simpul[x.Item2])).ToList());
            var terpakai = new HashSet<Tuple<int, int, Sisi>>();
            var hasil = new List<List<Sisi>>();
            foreach (var awal in arah)
            {
                if (terpakai.Contains(awal)) continue;
                var muka = new List<Sisi>();
                var kini = awal;
                for (int langkah = 0; langkah <= arah.Count; langkah++)
                {
                    terpakai.Add(kini);
                    muka.Add(new Sisi { A = simpul[kini.Item1], B = simpul[kini.Item2], Pemilik = kini.Item3.Pemilik, SetengahTebal = kini.Item3.SetengahTebal });
                    // Di simpul ujung: sisi keluar berikutnya searah jarum jam dari sisi balik.
                    List<Tuple<int, int, Sisi>> k = keluar[kini.Item2];
                    int balik = k.FindIndex(x => x.Item2 == kini.Item1);
                    var berikut = k[(balik - 1 + k.Count) % k.Count];
                    kini = berikut;
                    if (kini == awal) break;
                }
                if (kini == awal) hasil.Add(muka);
            }
            return hasil;
        }

        private static double Sudut(XYZ a, XYZ b) { return Math.Atan2(b.Y - a.Y, b.X - a.X); }

        // Sisi digeser ke dalam (kiri) sejauh setengah tebal dindingnya; sudut baru = potongan sisi bertetangga.
        private static List<XYZ> Geser(List<Sisi> m)
        {
            int n = m.Count;
            var garis = new List<Tuple<XYZ, XYZ>>();
            foreach (Sisi s in m)
            {
                XYZ d = (s.B - s.A).Normalize();
                XYZ kiri = new XYZ(-d.Y, d.X, 0);
                garis.Add(Tuple.Create(s.A + kiri * s.SetengahTebal, d));
            }
            var hasil = new List<XYZ>();
            for (int i = 0; i < n; i++)
            {
                var p = garis[(i - 1 + n) % n];
                var q = garis[i];
                double det = p.Item2.X * q.Item2.Y - p.Item2.Y * q.Item2.X;
                if (Math.Abs(det) < 1e-9) { hasil.Add(q.Item1); continue; }
                XYZ w = q.Item1 - p.Item1;
                double t = (w.X * q.Item2.Y - w.Y * q.Item2.X) / det;
                hasil.Add(p.Item1 + p.Item2 * t);
            }
            return hasil;
        }

        /// <summary>Luas bertanda poligon datar (positif bila berlawanan jarum jam).</summary>
        internal static double Luas(List<XYZ> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++)
            {
                XYZ s = p[i], t = p[(i + 1) % p.Count];
                a += s.X * t.Y - t.X * s.Y;
            }
            return a / 2;
        }

        internal static bool DiDalam(List<XYZ> p, UV t)
        {
            bool dalam = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            {
                if ((p[i].Y > t.V) != (p[j].Y > t.V)
                    && t.U < (p[j].X - p[i].X) * (t.V - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X)
                    dalam = !dalam;
            }
            return dalam;
        }
    }
}
