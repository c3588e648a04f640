using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Rennovel
{
    /// <summary>
    /// Kategori yang benar-benar dipakai elemen (bukan tipe) di dokumen, dengan namanya sebagai
    /// label pilihan. Nama dibandingkan tanpa membedakan huruf besar/kecil.
    /// </summary>
    internal static class Cats
    {
        public static SortedDictionary<string, Category> All(Document doc)
        {
            var hasil = new SortedDictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                string nm = LabelOf(e);
                // The first category seen under a name keeps it.
                if (nm != null && !hasil.ContainsKey(nm)) hasil[nm] = e.Category;
            }
            return hasil;
        }

        public static string[] Labels(SortedDictionary<string, Category> cats)
        {
            return cats.Keys.ToArray();
        }

        /// <summary>Label kategori elemen; null bila elemen atau kategorinya tidak ada.</summary>
        public static string LabelOf(Element e)
        {
            if (e == null) return null;
            try
            {
                Category c = e.Category;
                if (c == null || string.IsNullOrEmpty(c.Name)) return null;
                return c.Name;
            }
            catch { return null; }
        }

        /// <summary>Semua elemen (bukan tipe) dalam kategori itu, urut id.</summary>
        public static List<Element> Collect(Document doc, Category cat)
        {
            if (cat == null) return new List<Element>();
            return new FilteredElementCollector(doc).OfCategoryId(cat.Id).WhereElementIsNotElementType()
                .ToElements().Where(e => e != null).ToList();
        }
    }
}
