/*
 * Wraps Revit API members whose signatures differ between releases behind reflection: each helper
 * looks for the newer member first and falls back to an older one. On failure it returns null,
 * false, an empty list, an empty string, "?" or the unchanged input instead of throwing. Type
 * names are resolved in the assembly that holds Document, and a few reflected members are looked
 * up once and kept in static fields. Spec, ExtDef and Bind form a chain for creating and binding a
 * shared parameter, where the runtime type of each value (ForgeTypeId or an enum) picks the
 * overload used in the next step. Tag creation is the exception to the no-throw rule: errors
 * raised inside Revit's Create are unwrapped and rethrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Rennovel
{
    /// <summary>
    /// Helper kompatibilitas refleksi.
    /// =============================================================
    /// Tujuan utama: satu kode berjalan di beberapa versi Revit TANPA
    /// di-compile per versi.
    ///
    /// API yang membedakan antar rilis TIDAK dipanggil secara
    /// kompile-time; semua pemanggilan melalui refleksi.
    ///
    /// Tiap metode di bawah melakukan: ambil API baru (ForgeTypeId)
    /// dulu, jatuh ke API lama. Kegagalan SELALU ditangani.
    /// </summary>
    internal static class Api
    {
        // Tipe ForgeTypeId, SpecTypeId, dst. dicari di assembly yang sama
        // dengan Document.
        private static readonly Assembly Rvt = typeof(Document).Assembly;

        /// <summary>
        /// Both fields are resolved once during type initialization and either may be null; Spec
        /// uses whether SpecTypeId exists to choose between the new and the old path.
        /// </summary>
        private static readonly Type TSpecTypeId = T("Autodesk.Revit.DB.SpecTypeId");
        private static readonly Type TParamType = T("Autodesk.Revit.DB.ParameterType");

        /// <summary>
        /// Assembly.GetType(string) returns null for an unknown name, and the catch turns any other
        /// lookup failure into null too, so callers only need a null check.
        /// </summary>
        private static Type T(string full)
        {
            try { return Rvt.GetType(full); } catch { return null; }
        }

        // ------------------------------------------------------------
        // Nilai bernama statis, dibaca via Reflection. Bisa property
        // maupun field.
        // ------------------------------------------------------------
        private static object Static(Type t, string name)
        {
            // A null type gives null, so a chained call such as Static(T(name), member) simply
            // returns null when the type is absent.
            if (t == null) return null;
            try
            {
                // The property is tried before the field. Only public static members are found; an
                // instance or non-public member yields null.
                PropertyInfo pi = t.GetProperty(name,
                    BindingFlags.Static | BindingFlags.Public);
                if (pi != null) return pi.GetValue(null, null);
                FieldInfo fi = t.GetField(name,
                    BindingFlags.Static | BindingFlags.Public);
                return fi == null ? null : fi.GetValue(null);
            }
            catch { return null; }
        }

        // ============================================================
        // 1. SPEC
        //    Ada SpecTypeId: ambil nilai bernama (nested Int / String
        //    untuk Integer dan Text). Tidak ada: enum ParameterType.
        // ============================================================
        public static object Spec(string kind)
        {
            // Example: "Integer" becomes SpecTypeId.Int.Integer, "Text" becomes
            // SpecTypeId.String.Text, and "Length" becomes SpecTypeId.Length; a name with no such
            // member gives null through Static.
            if (TSpecTypeId != null)
            {
                // API baru: SpecTypeId.Int.Integer, SpecTypeId.String.Text,
                // SpecTypeId.Number, SpecTypeId.Length, dst.
                if (kind == "Integer")
                    return Static(TSpecTypeId.GetNestedType("Int"), "Integer");
                if (kind == "Text")
                    return Static(TSpecTypeId.GetNestedType("String"), "Text");
                return Static(TSpecTypeId, kind);
            }
            // Without SpecTypeId the kind must be an exact, case-sensitive ParameterType name,
            // e.g. "Length" gives ParameterType.Length; an unknown name makes Enum.Parse throw,
            // which is caught and returned as null.
            if (TParamType == null) return null;
            try
            {
                return Enum.Parse(TParamType, kind);
            }
            catch { return null; }
        }

        // ============================================================
        // 2. BIKIN SHARED PARAMETER
        //    Lama: ExternalDefinitionCreationOptions(name, ParameterType)
        //    Baru: (name, ForgeTypeId)
        //    Kita pilih konstruktor yang tipe parameter keduanya cocok
        //    dengan tipe obyek spec, jadi tidak perlu if per rilis.
        // ============================================================
        public static ExternalDefinitionCreationOptions ExtDef(string name, object spec)
        {
            // A null spec returns before spec.GetType() is called. The constructor is chosen by
            // the exact runtime type of spec: a ForgeTypeId selects (string, ForgeTypeId) and a
            // ParameterType value selects (string, ParameterType); if neither exists, the result
            // is null.
            if (spec == null) return null;
            try
            {
                ConstructorInfo ci = typeof(ExternalDefinitionCreationOptions)
                    .GetConstructor(new Type[]
                    {
                        typeof(string), spec.GetType()
                    });
                if (ci == null) return null;
                return (ExternalDefinitionCreationOptions)ci.Invoke(new object[]
                {
                    name, spec
                });
            }
            catch { return null; }
        }

        // ============================================================
        // 3. BINDING KE DOKUMEN
        //    Lama : BindingMap.Insert(Definition, Binding, BuiltInParameterGroup)
        //    Baru : BindingMap.Insert(Definition, Binding, ForgeTypeId)
        // ============================================================
        private static readonly object GrpIdentity = MakeGrpIdentity();

        /// <summary>
        /// Runs once, when GrpIdentity is initialized. It prefers GroupTypeId.IdentityData, falls
        /// back to BuiltInParameterGroup.PG_IDENTITY_DATA, and gives null when neither can be read.
        /// </summary>
        private static object MakeGrpIdentity()
        {
            object fid = Static(T("Autodesk.Revit.DB.GroupTypeId"), "IdentityData");
            if (fid != null) return fid;
            Type bip = T("Autodesk.Revit.DB.BuiltInParameterGroup");
            if (bip == null) return null;
            try
            {
                return Enum.Parse(bip, "PG_IDENTITY_DATA");
            }
            catch { return null; }
        }

        public static bool Bind(Document doc, Definition def, Binding bind)
        {
            try
            {
                // The three-argument Insert overload is chosen by the runtime type of the group
                // value; if the group is unknown or that overload is missing, the two-argument
                // Insert below binds without a group. Any exception, including one from a null
                // doc, yields false.
                if (GrpIdentity != null)
                {
                    MethodInfo mi = typeof(BindingMap).GetMethod("Insert",
                        new Type[] { typeof(Definition), typeof(Binding), GrpIdentity.GetType() });
                    if (mi != null)
                        return (bool)mi.Invoke(doc.ParameterBindings,
                            new object[] { def, bind, GrpIdentity });
                }
                return ((DefinitionBindingMap)doc.ParameterBindings).Insert(def, bind);
            }
            catch { return false; }
        }

        // ============================================================
        // 4. FILTER SCHEDULE "HasNoValue"
        // ============================================================
        public static object FilterHasNoValue()
        {
            try
            {
                Type t = T("Autodesk.Revit.DB.ScheduleFilterType");
                if (t == null || !t.IsEnum) return null;
                // The enum names are scanned instead of parsing directly, so a ScheduleFilterType
                // without HasNoValue returns null without throwing.
                foreach (string n in Enum.GetNames(t))
                    if (n == "HasNoValue") return Enum.Parse(t, n);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The result is null when the HasNoValue value or the (ScheduleFieldId,
        /// ScheduleFilterType) constructor is missing, so callers must check it before adding the
        /// filter.
        /// </summary>
        public static ScheduleFilter NoValueFilter(ScheduleFieldId id)
        {
            object tf = FilterHasNoValue();
            if (tf == null) return null;
            try
            {
                ConstructorInfo ci = typeof(ScheduleFilter)
                    .GetConstructor(new Type[] { typeof(ScheduleFieldId), tf.GetType() });
                if (ci == null) return null;
                return ci.Invoke(new object[] { id, tf }) as ScheduleFilter;
            }
            catch { return null; }
        }

        // ============================================================
        // 5. ANNOTATION / TAG
        // ============================================================

        public static string JenisBrowser(Element bo)
        {
            // Every failure path returns "", so the caller always gets a non-null string. With
            // DeclaredOnly, a Type property inherited from a base class is not found and also
            // gives "".
            if (bo == null) return "";
            try
            {
                // Property "Type" dibaca dengan DeclaredOnly agar refleksi tidak
                // melempar AmbiguousMatchException.
                System.Reflection.PropertyInfo p = bo.GetType().GetProperty("Type", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p == null) return "";
                object v = p.GetValue(bo, null);
                return v == null ? "" : v.ToString();
            }
            catch { return ""; }
        }

        // Parameter filter "Filtered by sheet" (Schedule > Properties).
        public static bool FilterBySheet(ScheduleDefinition def, bool on)
        {
            // True means a writable IsFilteredBySheet property was found and set; false means the
            // setting was not applied.
            if (def == null) return false;
            try
            {
                PropertyInfo p = def.GetType().GetProperty("IsFilteredBySheet");
                if (p == null || !p.CanWrite) return false;
                p.SetValue(def, on, null);
                return true;
            }
            catch { return false; }
        }

        // IndependentTag.Create punya dua bentuk:
        //   (doc, tagTypeId, viewId, Reference, bool, TagOrientation, XYZ)   — dengan tag type
        //   (doc, viewId, Reference, bool, TagMode, TagOrientation, XYZ)     — tanpa tag type
        // Bentuk 1 dicoba dulu, bentuk 2 + ChangeTypeId eksplisit sebagai cadangan.
        public static IndependentTag NewTag(Document doc, ElementId tagTypeId,
            ElementId viewId, Reference host, bool leader,
            TagOrientation orient, XYZ at)
        {
            Type tit = typeof(IndependentTag);
            try
            {
                MethodInfo m1 = tit.GetMethod("Create", new Type[]
                { typeof(Document), typeof(ElementId), typeof(ElementId),
                  typeof(Reference), typeof(bool), typeof(TagOrientation), typeof(XYZ) });
                // If the first overload is missing, control falls through to the second form.
                if (m1 != null)
                    return m1.Invoke(null,
                        new object[] { doc, tagTypeId, viewId, host, leader, orient, at })
                        as IndependentTag;
            }
            catch (TargetInvocationException tie)
            {
                // An error raised by Revit inside Create is unwrapped and rethrown, so a real
                // creation failure does not fall back to the second form; other lookup errors are
                // swallowed by the next catch.
                throw tie.InnerException ?? tie;
            }
            catch { }
            try
            {
                // Returns null if TagMode or the matching overload is missing. The tag is created
                // in by-category mode and then switched to tagTypeId unless that id is null or
                // invalid; a failed type change is ignored, so the tag can keep the type it was
                // created with.
                Type tm = T("Autodesk.Revit.DB.TagMode");
                if (tm == null) return null;
                MethodInfo m2 = tit.GetMethod("Create", new Type[]
                { typeof(Document), typeof(ElementId), typeof(Reference), typeof(bool),
                  tm, typeof(TagOrientation), typeof(XYZ) });
                if (m2 == null) return null;
                object tagMode = Enum.Parse(tm, "TM_ADDBY_CATEGORY");
                IndependentTag t = m2.Invoke(null,
                    new object[] { doc, viewId, host, leader, tagMode, orient, at }) as IndependentTag;
                if (t != null && tagTypeId != null && tagTypeId != ElementId.InvalidElementId)
                {
                    try { t.ChangeTypeId(tagTypeId); } catch { }
                }
                return t;
            }
            catch (TargetInvocationException tie)
            {
                throw tie.InnerException ?? tie;
            }
        }

        // Baru: GetTaggedLocalElementIds (method). Lama: TaggedLocalElementId (property).
        public static List<ElementId> TagHosts(IndependentTag tag)
        {
            // The method never returns null: a null tag or a complete failure gives an empty list.
            List<ElementId> ids = new List<ElementId>();
            if (tag == null) return ids;
            Type tit = typeof(IndependentTag);
            try
            {
                MethodInfo m = tit.GetMethod("GetTaggedLocalElementIds",
                    Type.EmptyTypes);
                // Once the method exists, its result is final, even if it is empty; the property
                // fallback is only used when the method is absent or the call throws. Null and
                // invalid ids are dropped.
                if (m != null)
                {
                    IEnumerable en = m.Invoke(tag, null) as IEnumerable;
                    if (en != null)
                        foreach (object o in en)
                        {
                            ElementId e = o as ElementId;
                            if (e != null && e != ElementId.InvalidElementId)
                                ids.Add(e);
                        }
                    return ids;
                }
            }
            catch { }
            try
            {
                PropertyInfo p = tit.GetProperty("TaggedLocalElementId");
                ElementId e = p == null ? null : p.GetValue(tag, null) as ElementId;
                if (e != null && e != ElementId.InvalidElementId) ids.Add(e);
            }
            catch { }
            return ids;
        }

        // SetLeaderElbow/SetLeaderEnd (method dgn Reference) dicoba dulu bila host ada,
        // lalu properti LeaderElbow/LeaderEnd sebagai cadangan.
        public static bool LeaderElbow(IndependentTag tag, Reference host, XYZ p)
        {
            return SetTitikTag(tag, host, p, "SetLeaderElbow", "LeaderElbow");
        }
        public static bool LeaderEnd(IndependentTag tag, Reference host, XYZ p)
        {
            return SetTitikTag(tag, host, p, "SetLeaderEnd", "LeaderEnd");
        }
        /// <summary>
        /// The Reference-taking method is tried only when host is non-null; otherwise, or when that
        /// method is missing or throws, the writable property is set. Returns true if either path
        /// succeeded, and false for a null tag or point.
        /// </summary>
        private static bool SetTitikTag(IndependentTag tag, Reference host, XYZ p, string metode, string properti)
        {
            if (tag == null || p == null) return false;
            Type tit = typeof(IndependentTag);
            if (host != null)
            {
                try
                {
                    MethodInfo m = tit.GetMethod(metode,
                        new Type[] { typeof(Reference), typeof(XYZ) });
                    if (m != null) { m.Invoke(tag, new object[] { host, p }); return true; }
                }
                catch { }
            }
            try
            {
                PropertyInfo prop = tit.GetProperty(properti);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(tag, p, null);
                    return true;
                }
            }
            catch { }
            return false;
        }

        // ============================================================
        // 6. BALUSTER
        // ============================================================
        private static object Get(object o, string nama)
        {
            // GetProperty without flags finds only public properties, so a missing member, a null
            // object or a getter that throws all give null, and chains like Get(Get(x, "A"), "B")
            // stop at the first gap.
            if (o == null) return null;
            try
            {
                PropertyInfo p = o.GetType().GetProperty(nama);
                return p == null ? null : p.GetValue(o, null);
            }
            catch { return null; }
        }

        private static object Call(object o, string nama, params object[] arg)
        {
            if (o == null) return null;
            try
            {
                // The method is looked up by name alone: an overloaded name throws
                // AmbiguousMatchException and is caught as null. Void methods also return null, so
                // null does not distinguish success from failure.
                MethodInfo m = o.GetType().GetMethod(nama);
                return m == null ? null : m.Invoke(o, arg);
            }
            catch { return null; }
        }

        private static ElementId FamilyOf(object infoJenisBalustrade)
        {
            // BalusterFamilyId (ElementId); kalau tidak ada -> InvalidElementId.
            ElementId e = Get(infoJenisBalustrade, "BalusterFamilyId") as ElementId;
            return (e != null) ? e : ElementId.InvalidElementId;
        }

        // Family baluster biasa (yang pertama valid dalam pola) serta
        // family post awal, sudut dan akhir dari sebuah tipe railing.
        public static bool Balusters(ElementType railingType,
            out ElementId regular, out ElementId startPost,
            out ElementId cornerPost, out ElementId endPost)
        {
            // All four outputs are set to InvalidElementId first, so they hold a defined value on
            // every false return.
            regular = startPost = cornerPost = endPost = ElementId.InvalidElementId;
            if (railingType == null) return false;

            System.Reflection.PropertyInfo pPlacement;
            try { pPlacement = railingType.GetType().GetProperty("BalusterPlacement"); }
            catch { return false; }
            if (pPlacement == null) return false;

            object placement;
            try { placement = pPlacement.GetValue(railingType, null); }
            catch { return false; }
            if (placement == null) return false;

            object pattern = Get(placement, "BalusterPattern");
            // The boxed count is unboxed through int?; a missing pattern or method gives 0, and
            // the loop is skipped.
            int n = Call(pattern, "GetBalusterCount") as int? ?? 0;
            // Example: with three balusters where index 0 has no family and index 1 has family id
            // 42, regular becomes 42 and index 2 is never read.
            for (int idx = 0; idx < n; idx++)
            {
                ElementId id = FamilyOf(Call(pattern, "GetBaluster", idx));
                if (id != ElementId.InvalidElementId) { regular = id; break; }
            }

            // Each post stays InvalidElementId when its part is missing. True is returned once the
            // placement is readable, even if all four ids are invalid.
            object postPattern = Get(placement, "PostPattern");
            startPost = FamilyOf(Get(postPattern, "StartPost"));
            cornerPost = FamilyOf(Get(postPattern, "CornerPost"));
            endPost = FamilyOf(Get(postPattern, "EndPost"));
            return true;
        }

        // ============================================================
        // 7. PEWARNAAN (OverrideGraphicSettings)
        //    Baru: pola foreground surface/cut. Lama: projection/cut fill.
        // ============================================================
        public static void IsiWarna(OverrideGraphicSettings o, ElementId pola, Autodesk.Revit.DB.Color w)
        {
            // The o argument must not be null, because GetType is called on it directly. Whether
            // any of the four calls takes effect is not reported, since Call swallows failures.
            if (o.GetType().GetMethod("SetSurfaceForegroundPatternId") != null)
            {
                Call(o, "SetSurfaceForegroundPatternId", pola);
                Call(o, "SetSurfaceForegroundPatternColor", w);
                Call(o, "SetCutForegroundPatternId", pola);
                Call(o, "SetCutForegroundPatternColor", w);
                return;
            }
            Call(o, "SetProjectionFillPatternId", pola);
            Call(o, "SetProjectionFillColor", w);
            Call(o, "SetCutFillPatternId", pola);
            Call(o, "SetCutFillColor", w);
        }

        // ============================================================
        // 8. UNIT
        // ============================================================
        private static readonly System.Reflection.MethodInfo MGetUnit
            = typeof(Parameter).GetMethod("GetUnitTypeId", Type.EmptyTypes);
        private static readonly System.Reflection.PropertyInfo PDispUnit
            = typeof(Parameter).GetProperty("DisplayUnitType");
        /// <summary>
        /// Each cache holds the conversion method found with the unit object's type on first use;
        /// later calls reuse it whatever unit type they pass.
        /// </summary>
        private static MethodInfo _from, _to;

        public static object UnitOf(Parameter p)
        {
            if (p == null) return null;
            try
            {
                // GetUnitTypeId is preferred over DisplayUnitType; null is returned when neither
                // exists or the read throws.
                if (MGetUnit != null) return MGetUnit.Invoke(p, null);      // 2022+
                if (PDispUnit != null) return PDispUnit.GetValue(p, null);  // 2019–2021
            }
            catch { }
            return null;
        }

        private static MethodInfo Conv(string name, System.Type unitType,
            ref MethodInfo cache)
        {
            // A failed lookup leaves the cache null, so it is retried on the next call rather than
            // remembered.
            if (cache != null) return cache;
            try
            {
                cache = typeof(UnitUtils).GetMethod(name,
                    new Type[] { typeof(double), unitType });
            }
            catch { }
            return cache;
        }

        /// <summary>
        /// Returns v unchanged when there is no unit or the conversion fails. Example: for a length
        /// parameter shown in millimetres, an internal value of 1.0 foot becomes 304.8.
        /// </summary>
        public static double FromInternal(Parameter p, double v)
        {
            object u = UnitOf(p);
            if (u == null) return v;
            try
            {
                MethodInfo m = Conv("ConvertFromInternalUnits", u.GetType(), ref _from);
                return m == null ? v : (double)m.Invoke(null, new object[] { v, u });
            }
            catch { return v; }
        }

        /// <summary>
        /// Inverse of FromInternal: 304.8 for a millimetre parameter becomes 1.0; on any failure v
        /// is returned unchanged.
        /// </summary>
        public static double ToInternal(Parameter p, double v)
        {
            object u = UnitOf(p);
            if (u == null) return v;
            try
            {
                MethodInfo m = Conv("ConvertToInternalUnits", u.GetType(), ref _to);
                return m == null ? v : (double)m.Invoke(null, new object[] { v, u });
            }
            catch { return v; }
        }

        // ============================================================
        // 9. Versi Revit ("2020", dst.)
        // ============================================================
        public static string Year(Application app)
        {
            // VersionNumber dibaca via refleksi; kalau tidak ada atau kosong -> "?".
            try
            {
                // A null app throws here and is caught, so it also returns "?".
                PropertyInfo p = ((object)app).GetType().GetProperty("VersionNumber");
                if (p != null)
                {
                    string v = p.GetValue(app, null) as string;
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }
            catch { }
            return "?";
        }

        // ============================================================
        // 10. Gambar dari tipe image
        // ============================================================
        public static Bitmap GambarImage(Element imageType)
        {
            // Null is returned when imageType is null, GetImage is missing, overloaded or throws,
            // or when the result is not a Bitmap.
            return Call(imageType, "GetImage") as Bitmap;
        }
    }
}
