/*
 * Chooses, caches and activates the annotation type that marks each element of a Revit document.
 * Untuk decides whether an element gets a category tag or a keynote, then looks up its category's
 * choice in one of two caches, searching only on a miss: category tags come from the categories
 * EnlargeName.TagCats names, keynotes from the list gathered in the constructor, and
 * EnlargeName.PilihTag ranks candidates by name. Activation and regeneration change the document,
 * so Untuk and Aktifkan belong inside an open transaction. Most Revit reads sit in empty catches
 * that turn failures into null or empty results, and notes go once each into the shared log list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using WinForms = System.Windows.Forms;

namespace Rennovel
{
    #region Bank tag

    /// <summary>
    /// One instance serves one document; the keynote list is filled only at construction and
    /// per-category choices, nulls included, stay cached for the instance's life, so families
    /// loaded later are not seen.
    /// </summary>
    internal class TagBank
    {
        private readonly Document _doc;
        /// <summary>
        /// May be null, in which case Sekali writes nothing.
        /// </summary>
        private readonly List<string> _log;

        private readonly List<FamilySymbol> _key = new List<FamilySymbol>();
        /// <summary>
        /// Per-category caches keyed by category id; a stored null means the search already ran and
        /// found nothing.
        /// </summary>
        private readonly Dictionary<long, FamilySymbol> _tagSym = new Dictionary<long, FamilySymbol>();
        private readonly Dictionary<long, FamilySymbol> _keySym = new Dictionary<long, FamilySymbol>();
        private readonly HashSet<string> _kabar = new HashSet<string>();

        public TagBank(Document doc, List<string> log)
        {
            _doc = doc;
            _log = log;
            foreach (FamilySymbol s in Kumpul(BuiltInCategory.OST_KeynoteTags)) _key.Add(s);
        }

        /// <summary>Ada tipe keynote di model ini?</summary>
        public bool AdaKeynote { get { return _key.Count > 0; } }

        /// <summary>
        /// Shares the tag cache with Untuk but, unlike it, returns the type without activating it.
        /// </summary>
        public FamilySymbol TagKategori(Category c)
        {
            if (c == null || c.Id == null) return null;
            long id = Util.Eid(c.Id);
            FamilySymbol s;
            if (!_tagSym.TryGetValue(id, out s))
            {
                s = CariTag(c);
                _tagSym[id] = s;
            }
            return s;
        }

        /// <summary>Sama dengan Siap, diumumkan.</summary>
        public FamilySymbol Aktifkan(FamilySymbol s) { return Siap(s); }

        /// <summary>Tipe tag/keynote untuk satu elemen. Pintu, jendela, dan dinding tirai
        /// memberi tag kategori, sisanya memberi keynote. Elemen yang tidak bisa ditandai -> null.</summary>
        public FamilySymbol Untuk(Element e, out bool tag)
        {
            // tag stays false for every early null return.
            tag = false;
            Category c = null;
            try { c = e.Category; } catch { }
            if (c == null || c.Id == null) return null;
            long id = Util.Eid(c.Id);

            // tag is set before the lookup, so tag true with a null result means the element needs
            // a category tag but the model has none.
            if (PakaiTag(e))
            {
                tag = true;
                FamilySymbol s;
                if (!_tagSym.TryGetValue(id, out s))
                {
                    s = CariTag(c);
                    _tagSym[id] = s;
                }
                if (s == null)
                {
                    // Reached for each such element, but Sekali logs each text once.
                    Sekali("[PERIKSA] Kategori '" + Nama(c) + "' belum punya tipe tag di model ini, jadi elemennya dilewati. Muat dulu family tag-nya lewat Insert > Load Family.");
                }
                return Siap(s);
            }
            FamilySymbol k;
            if (!_keySym.TryGetValue(id, out k))
            {
                k = CariKey(c);
                _keySym[id] = k;
            }
            // Null when the model has no keynote types, and no message is logged for that.
            return Siap(k);
        }

        // ------------------------------------------------------ tag tipe

        /// <summary>Pintu, jendela, panel dinding tirai, satu kategori lagi, dan dinding
        /// tirai memakai tag kategori. Sisanya keynote.</summary>
        private static bool PakaiTag(Element e)
        {
            BuiltInCategory bc = Kat(e);
            if (bc == BuiltInCategory.OST_Doors) return true;
            if (bc == BuiltInCategory.OST_Windows) return true;
            if (bc == BuiltInCategory.OST_CurtainWallPanels) return true;
            if (bc == (BuiltInCategory)(-2000090)) return true;

            // A wall counts as curtain when it has a curtain grid or its type kind is Curtain; an
            // exception in either check falls through to keynote.
            Wall w = e as Wall;
            if (w == null) return false;
            try { if (w.CurtainGrid != null) return true; } catch { }
            try
            {
                WallType t = w.WallType;
                if (t != null && t.Kind == WallKind.Curtain) return true;
            }
            catch { }
            return false;
        }

        private FamilySymbol CariTag(Category c)
        {
            string nama = null;
            try
            {
                // A category id with no BuiltInCategory name gives null from Enum.GetName, and the
                // category gets no tag.
                int id = (int)Util.Eid(c.Id);
                nama = Enum.GetName(typeof(BuiltInCategory), (BuiltInCategory)id);
            }
            catch { }
            if (string.IsNullOrEmpty(nama)) return null;

            foreach (string t in EnlargeName.TagCats(nama))
            {
                // Candidates are tried in TagCats order; a name missing from the enum, or one with
                // no loaded types, moves on to the next.
                if (!Enum.IsDefined(typeof(BuiltInCategory), t)) continue;
                BuiltInCategory bc;
                try { bc = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), t); }
                catch { continue; }
                List<FamilySymbol> ada = Kumpul(bc);
                if (ada.Count == 0) continue;
                // Pilih falls back to index 0, so the first collected type is used when no name
                // matches.
                FamilySymbol pilih = ada[Pilih(Nama(c), ada)];
                Sekali("[INFO] " + Nama(c) + " ditandai dengan tag '" + Penuh(pilih) + "'.");
                return pilih;
            }
            return null;
        }

        private FamilySymbol CariKey(Category c)
        {
            if (_key.Count == 0) return null;
            FamilySymbol pilih = _key[Pilih(Nama(c), _key)];
            Sekali("[INFO] " + Nama(c) + " ditandai dengan keynote '" + Penuh(pilih) + "'.");
            return pilih;
        }

        /// <summary>Di antara beberapa pilihan, yang paling cocok dengan kategori itu.</summary>
        private static int Pilih(string kategori, List<FamilySymbol> ada)
        {
            string[] nama = new string[ada.Count];
            for (int i = 0; i < ada.Count; i++) nama[i] = Penuh(ada[i]);
            int ix = EnlargeName.PilihTag(kategori, nama);
            return ix < 0 ? 0 : ix;
        }

        /// <summary>Tipe tag harus aktif sebelum dipakai, kalau tidak Revit menolak
        /// membuat instance-nya.</summary>
        private FamilySymbol Siap(FamilySymbol s)
        {
            if (s == null) return null;
            try
            {
                // Only inactive types are activated, and the regenerate follows so the type can be
                // placed at once; a failure is swallowed and the type is still returned.
                if (!s.IsActive)
                {
                    s.Activate();
                    _doc.Regenerate();
                }
            }
            catch { }
            return s;
        }

        private List<FamilySymbol> Kumpul(BuiltInCategory bc)
        {
            List<FamilySymbol> hasil = new List<FamilySymbol>();
            try
            {
                // Any collector failure yields an empty list.
                foreach (FamilySymbol s in new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilySymbol))
                    .OfCategory(bc)
                    .Cast<FamilySymbol>())
                {
                    hasil.Add(s);
                }
            }
            catch { }
            return hasil;
        }

        // ------------------------------------------------------ baca bentuk

        private static BuiltInCategory Kat(Element e)
        {
            try
            {
                Category c = e.Category;
                if (c != null && c.Id != null)
                    return (BuiltInCategory)(int)Util.Eid(c.Id);
            }
            catch { }
            // INVALID makes PakaiTag fall through to the wall checks.
            return BuiltInCategory.INVALID;
        }

        private static string Nama(Category c)
        {
            try { return c.Name ?? ""; } catch { return ""; }
        }

        private static string Penuh(FamilySymbol s)
        {
            string f = "";
            string t = "";
            try { if (s.Family != null) f = s.Family.Name ?? ""; } catch { }
            try { t = ((Element)s).Name ?? ""; } catch { }
            // Gives 'Family : Type', or whichever part is non-empty; this full text is what
            // PilihTag matches against.
            if (f.Length > 0 && t.Length > 0) return f + " : " + t;
            return f + t;
        }

        private void Sekali(string s)
        {
            if (_log == null) return;
            // HashSet.Add is false for a text already seen, so each message appears once.
            if (!_kabar.Add(s)) return;
            _log.Add(s);
        }
    }

    #endregion
}
