// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Memindah dan memutar elemen memakai Element.Pindahkan(Transform): lokasi dan geometri yang dipegang elemen
// ikut ditransformasi. Mengganti LocationCurve.Curve dengan kurva yang bentuknya lain hanya mengganti kurvanya:
// jenis elemen yang geometrinya mengikuti kurva menghitungnya dari kurva saat dibaca.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    [Serializable]
    public abstract partial class Location
    {
        [NonSerialized] internal Element _pemilik;

        public bool Move(XYZ translation)
        {
            if (translation == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("translation");
            Pemilik().Pindahkan(Transform.CreateTranslation(translation));
            return true;
        }

        public bool Rotate(Line axis, double angle)
        {
            if (axis == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("axis");
            Pemilik().Pindahkan(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.GetEndPoint(0)));
            return true;
        }

        internal Element Pemilik()
        {
            if (_pemilik == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The location does not belong to an element.");
            _pemilik.Sah();
            return _pemilik;
        }

        /// <summary>Mengubah lokasi saja (geometri diurus Element.Pindahkan).</summary>
        internal abstract void Transformasi(Transform t);
    }

    [Serializable]
    public partial class LocationPoint : Location
    {
        internal XYZ _titik;
        internal double _putar;

        internal LocationPoint(XYZ titik, double putar = 0.0) { _titik = titik; _putar = putar; }

        public XYZ Point
        {
            get { return _titik; }
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
                Pemilik().Pindahkan(Transform.CreateTranslation(value - _titik));
            }
        }

        public double Rotation { get { return _putar; } }

        internal override void Transformasi(Transform t)
        {
            _titik = t.OfPoint(_titik);
            XYZ arah = t.OfVector(new XYZ(Math.Cos(_putar), Math.Sin(_putar), 0));
            if (Math.Abs(arah.X) > 1e-12 || Math.Abs(arah.Y) > 1e-12) _putar = Math.Atan2(arah.Y, arah.X);
        }
    }

    [Serializable]
    public partial class LocationCurve : Location
    {
        internal Curve _kurva;

        internal LocationCurve(Curve kurva) { _kurva = kurva; }

        public Curve Curve
        {
            get { return _kurva; }
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
                if (!value.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve must be bound.");
                Element e = Pemilik();
                XYZ geser = value.GetEndPoint(0) - _kurva.GetEndPoint(0);
                XYZ geser1 = value.GetEndPoint(1) - _kurva.GetEndPoint(1);
                if (value.GetType() == _kurva.GetType() && geser.IsAlmostEqualTo(geser1)
                    && value.Evaluate(0.5, true).IsAlmostEqualTo(_kurva.Evaluate(0.5, true) + geser))
                {
                    e.Pindahkan(Transform.CreateTranslation(geser));
                    return;
                }
                e.Document.Ubah(e);
                _kurva = value;
            }
        }

        internal override void Transformasi(Transform t) { _kurva = _kurva.CreateTransformed(t); }
    }

    public static partial class ElementTransformUtils
    {
        private static Element Ambil(Document document, ElementId id)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (id == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementId");
            Element e = document.GetElement(id);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist in the document.");
            if (e.Location == null && e._geometri.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " cannot be moved.");
            return e;
        }

        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            if (translation == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("translation");
            Ambil(document, elementToMove).Pindahkan(Transform.CreateTranslation(translation));
        }

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
        {
            // Unlike MoveElement, this method does not null-check translation. An empty list with
            // a null translation returns without error here, whereas Revit throws
            // ArgumentNullException for a null translation.
            if (elementsToMove == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementsToMove");
            var semua = elementsToMove.Select(id => Ambil(document, id)).ToList();
            foreach (Element e in semua) e.Pindahkan(Transform.CreateTranslation(translation));
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            RotateElements(document, new List<ElementId> { elementToRotate }, axis, angle);
        }

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle)
        {
            if (axis == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("axis");
            if (elementsToRotate == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementsToRotate");
            var semua = elementsToRotate.Select(id => Ambil(document, id)).ToList();
            Transform t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.GetEndPoint(0));
            foreach (Element e in semua) e.Pindahkan(t);
        }

        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation)
        {
            return CopyElements(document, new List<ElementId> { elementToCopy }, translation);
        }

        /// <summary>Salinan elemen (beserta elemen yang di-host-nya) digeser sejauh translation.</summary>
        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation)
        {
            if (translation == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("translation");
            if (elementsToCopy == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementsToCopy");
            var asal = elementsToCopy.Select(id => Ambil(document, id)).ToList();
            document.PastikanBisaUbah();
            var peta = new Dictionary<long, Element>();
            foreach (Element e in asal) Salin(document, e, peta);
            foreach (Element b in peta.Values)
            {
                Element induk;
                if (peta.TryGetValue(b._indukId.Value, out induk)) b._indukId = induk.Id;
            }
            Transform t = Transform.CreateTranslation(translation);
            foreach (Element b in peta.Values) b.Pindahkan(t);
            return peta.Values.Select(b => b.Id).ToList();
        }

        private static void Salin(Document doc, Element e, Dictionary<long, Element> peta)
        {
            if (peta.ContainsKey(e.Id.Value)) return;
            Element b = (Element)Document.Deserialisasi(Document.Serialisasi(e));
            doc.Tambah(b);
            peta[e.Id.Value] = b;
            foreach (Element anak in doc.Semua.Where(x => x._indukId == e.Id).ToList()) Salin(doc, anak, peta);
        }
    }
}
