/*
 * Maps a tool title to an icon kind and a group colour, and draws that kind as a vector icon onto
 * a Graphics, either into a new transparent square bitmap or onto the caller's surface. ForTitle
 * finds the kind by the first matching prefix in a fixed table. Grup maps a kind to a panel group,
 * and Tint maps that group to a colour. Draw builds a Kanvas holding the scale factor and a
 * round-capped pen in that colour, dispatches to one shape routine, then disposes the pen and
 * restores the caller's smoothing mode. Shape routines use 24x24 design coordinates and draw
 * through small helpers that scale every point via the Kanvas. Funnel and Arrow are separate
 * pixel-sized markers centred in a rectangle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Rennovel
{
    /// <summary>
    /// Perpustakaan ikon vektor untuk tombol-tombol plugin — satu gaya untuk seluruh jendela.
    /// Semua ikon digambar pada kanvas 24x24 lalu diskalakan ke ukuran yang diminta.
    /// </summary>
    internal static class Icons
    {
        /// <summary>
        /// Returns true and sets kind and color when the trimmed title begins, ignoring case, with
        /// a prefix from the table below; otherwise it returns false with kind null and color
        /// Color.Empty. For example, "Link: A" matches the "Link:" row, giving kind "link" and,
        /// through Tint and Grup, the Model colour (154, 140, 242).
        /// </summary>
        public static bool ForTitle(string title, out string kind, out Color color)
        {
            kind = null;
            color = Color.Empty;
            // A null title is treated as empty, so null, empty and whitespace-only titles all take
            // the false return on the next line.
            string t = (title ?? "").Trim();
            if (t.Length == 0) return false;
            // Urutan menentukan pemenang karena StartsWith — jangan diutak-atik:
            // "Baca Link Model" & "Link:" keduanya ikon Link meski judulnya berbeda.
            string[][] peta =
            {
                new[] { "Penomoran Pintu",                         "door"     },
                new[] { "Nomor Urut per Ruang",                    "door"     },
                new[] { "Penomoran Jendela",                       "window"   },
                new[] { "Penomoran Curtain Wall",                  "curtain"  },
                new[] { "Penomoran Elemen",                        "list"     },
                new[] { "Kelola Sheet",                            "order"    },
                new[] { "Export Schedule",                         "export"   },
                new[] { "Import Schedule",                         "import"   },
                new[] { "Preview / Edit",                          "edit"     },
                new[] { "Filter + TextJoin",                       "filter"   },
                new[] { "Gambar Schedule Pintu Otomatis",           "sheet"    },
                new[] { "Baluster Schedule",                       "rail"     },
                new[] { "Baca Link Model",                         "link"     },
                new[] { "Tampilan Jendela",                        "theme"    },
                new[] { "Enlarge and Detail Drawing Automation",   "callout"  },
                new[] { "Steel Cutting List Drawing",              "steelcut" },
                new[] { "Rebar Automation",                        "rebar"    },
                new[] { "Automatic Tagging",                       "tag"      },
                new[] { "Converter 3D Item Maker Automation",      "convert"  },
                new[] { "Pembuat Kolom Praktis Otomatis",          "column"   },
                new[] { "All Layer DWG to 0",                      "layer0"   },
                new[] { "Road with Gradient Maker",                "jalan"    },
                new[] { "Pad Maker",                               "pad"      },
                new[] { "Rebuild Element Layer",                   "rebuildlayer" },
                new[] { "Clash Detection Report",                  "clash"    },
                new[] { "KBM Automation",                          "kbm"      },
                new[] { "MCP Connector",                           "mcp"      },
                new[] { "Akun",                                    "akun"     },
                new[] { "Pembuat Tegak Lurus Grid Curtain System", "gridtegak" },
                new[] { "PDF to DWG",                              "pdfdwg"   },
                new[] { "Tracing IMG to DWG",                      "trace"    },
                new[] { "Turunkan Versi Family",                   "famlama"  },
                new[] { "Informasi Skala Otomatis",                "skala"    },
                new[] { "Auditor Model",                           "audit"    },
                new[] { "Pendeteksi Bug",                          "bug"      },
                new[] { "Pendeteksi Material dan Warna",           "matdet"   },
                new[] { "Dimensi dari View 3D",                    "dim3d"    },
                new[] { "Tag Legend Component",                    "legtag"   },
                new[] { "Keynote Legend Component",                "legkey"   },
                new[] { "Bibit legend",                         "sheet"    },
                new[] { "Link:",                                   "link"     },
            };
            // Rows are tried top to bottom and the first prefix match returns, so a row is reached
            // only when no earlier prefix fits. Several rows share a kind; for example, both the
            // door schedule drawing and "Bibit legend" give "sheet".
            foreach (string[] p in peta)
                if (t.StartsWith(p[0], StringComparison.OrdinalIgnoreCase))
                {
                    kind = p[1];
                    // The colour is derived from the kind rather than stored in the table, so it
                    // always agrees with what Draw uses for the same kind.
                    color = Tint(p[1]);
                    return true;
                }
            return false;
        }

        /// <summary>Nama grup panel untuk tiap jenis ikon.</summary>
        public static string Grup(string kind)
        {
            // Every kind that Draw handles appears in exactly one case here. Any other string,
            // including null, falls to the default and gets the empty string, which Tint turns
            // into the grey fallback.
            switch (kind)
            {
                case "door": case "window": case "curtain": case "list":  return "Penomoran";
                case "export": case "import": case "edit": case "filter":
                case "pdfdwg": case "trace": case "famlama": case "skala":
                case "kbm": return "Data";
                case "sheet": case "callout": case "tag": case "order": case "dim3d":
                case "legtag": case "legkey": case "steelcut": return "Penyajian";
                case "convert": case "rail": case "link": case "column": case "layer0":
                case "jalan": case "pad": case "gridtegak": case "rebuildlayer": case "rebar": return "Model";
                case "audit": case "bug": case "matdet": case "theme": return "Pemeriksaan";
                case "clash": return "Manager Data";
                case "mcp": return "Connector";
                case "akun": return "Client Login";
                default: return "";
            }
        }

        /// <summary>Warna tetap untuk tiap grup.</summary>
        public static Color Tint(string kind)
        {
            // The colour depends only on the group, so all kinds in one group share a tint; for
            // example, "pdfdwg" gives "Data", which gives (51, 182, 127). An unknown kind gets
            // grey (120, 120, 130).
            switch (Grup(kind))
            {
                case "Penomoran":            return Color.FromArgb(74, 155, 234);
                case "Data":                 return Color.FromArgb(51, 182, 127);
                case "Penyajian":            return Color.FromArgb(238, 130, 80);
                case "Model":                return Color.FromArgb(154, 140, 242);
                case "Pemeriksaan":          return Color.FromArgb(236, 95, 92);
                case "Manager Data":         return Color.FromArgb(214, 160, 46);
                case "Connector":            return Color.FromArgb(46, 176, 196);
                case "Client Login":         return Color.FromArgb(222, 104, 168);
                default:                     return Color.FromArgb(120, 120, 130);
            }
        }

        /// <summary>Bitmap persegi transparan berisi satu ikon.</summary>
        public static Bitmap Tile(int size, string kind)
        {
            // The caller owns the returned bitmap and must dispose it; only the Graphics is
            // disposed here, once drawing ends.
            Bitmap b = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(b))
            {
                // Clearing to transparent leaves only the icon strokes opaque, so the tile can sit
                // on any background.
                g.Clear(Color.Transparent);
                // size is passed as S, so the 24-unit design is scaled by size/24, and any size
                // under 24 switches to pixel snapping.
                Draw(g, kind, size);
            }
            return b;
        }

        /// <summary>Menggambar satu ikon berukuran <paramref name="S"/> px; di bawah 24 px titik-titiknya dikunci ke tengah pixel.</summary>
        public static void Draw(Graphics g, string kind, float S)
        {
            // The smoothing mode is saved before switching to anti-aliasing and restored in the
            // finally block, so the caller's Graphics comes back unchanged even if a shape routine
            // throws.
            SmoothingMode sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Kanvas creates a new Pen in the kind's tint. That one pen is shared by every helper
            // call in the chosen routine and released in the finally block.
            Kanvas c = new Kanvas(g, S, Tint(kind));
            try
            {
                // An unknown or null kind matches no case, so nothing is drawn, but the pen is
                // still disposed and smoothing is still restored.
                switch (kind)
                {
                    case "door":     Door(c);     break;
                    case "window":   Window(c);   break;
                    case "curtain":  Curtain(c);  break;
                    case "list":     List(c);     break;
                    case "export":   Export(c);   break;
                    case "import":   Import(c);   break;
                    case "edit":     Edit(c);     break;
                    case "filter":   Filter(c);   break;
                    case "pdfdwg":   PdfDwgIcon(c);    break;
                    case "trace":    TraceIcon(c);     break;
                    case "famlama":  FamLamaIcon(c);   break;
                    case "skala":    SkalaIcon(c);     break;
                    case "sheet":    Sheet(c);    break;
                    case "callout":  Callout(c);  break;
                    case "tag":      TagIcon(c);  break;
                    case "order":    Order(c);    break;
                    case "dim3d":    Dim3D(c);    break;
                    case "legtag":   LegTag(c);   break;
                    case "legkey":   LegKey(c);   break;
                    case "steelcut": SteelCutIcon(c);    break;
                    case "convert":  Convert3D(c); break;
                    case "rail":     Rail(c);     break;
                    case "link":     Link(c);     break;
                    case "column":    Column(c);    break;
                    case "layer0":    Layer0Icon(c);      break;
                    case "jalan":     JalanIcon(c);       break;
                    case "pad":       PadIcon(c);         break;
                    case "rebuildlayer": RebuildLayerIcon(c); break;
                    case "clash":        ClashIcon(c);       break;
                    case "gridtegak": GridTegakIcon(c);   break;
                    case "rebar":     RebarIcon(c);       break;
                    case "akun":      AkunIcon(c);        break;
                    case "kbm":       KbmIcon(c);         break;
                    case "mcp":       McpIcon(c);         break;
                    case "audit":     Audit(c);     break;
                    case "bug":       BugIcon(c);   break;
                    case "matdet":    Pipet(c);     break;
                    case "theme":     ThemeIcon(c); break;
                }
            }
            finally
            {
                c.Pen.Dispose();
                g.SmoothingMode = sm;
            }
        }

        // ------------------------------------------------------------ kanvas

        /// <summary>Ikon corong filter kecil di tengah kotak; terisi bila filter aktif.</summary>
        public static void Funnel(Graphics g, Rectangle box, Color ink, bool isi)
        {
            // Unlike the icons, the funnel uses fixed pixel sizes of 11 by 10, centred with
            // integer division: for a 20 by 20 box at (0,0), x = 4 and y = 5. With w / 2 = 5, the
            // stem runs between x + 4 and x + 7. Its left edge stops 2 px above the right edge,
            // which gives a slanted bottom.
            int w = 11, h = 10;
            int x = box.Left + (box.Width  - w) / 2;
            int y = box.Top  + (box.Height - h) / 2;
            SmoothingMode sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Point[] corong =
            {
                new Point(x,         y),
                new Point(x + w,     y),
                new Point(x + w / 2 + 2, y + h / 2),
                new Point(x + w / 2 + 2, y + h),
                new Point(x + w / 2 - 1, y + h - 2),
                new Point(x + w / 2 - 1, y + h / 2),
            };
            // A filled polygon marks an active filter; otherwise only a 1.2 px outline is drawn.
            // The brush or pen is disposed right after use.
            if (isi)
                using (SolidBrush p = new SolidBrush(ink)) g.FillPolygon(p, corong);
            else
                using (Pen p = new Pen(ink, 1.2f)) g.DrawPolygon(p, corong);
            g.SmoothingMode = sm;
        }

        /// <summary>Penanda urut ▲/▼ di tengah kotak.</summary>
        public static void Arrow(Graphics g, Rectangle box, Color ink, bool naik)
        {
            // The marker is a fixed 7 by 4 px triangle. For a 16 by 16 box at (0,0), x = 4 and y =
            // 6, so the ascending form has its base on y = 10 from x 4 to 11 and its apex at (7,
            // 6). The descending form swaps base and apex.
            int w = 7, h = 4;
            int x = box.Left + (box.Width  - w) / 2;
            int y = box.Top  + (box.Height - h) / 2;
            SmoothingMode sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Point[] panah = naik
                ? new Point[] { new Point(x,         y + h),
                                new Point(x + w,     y + h),
                                new Point(x + w / 2, y) }
                : new Point[] { new Point(x,         y),
                                new Point(x + w,     y),
                                new Point(x + w / 2, y + h) };
            using (SolidBrush p = new SolidBrush(ink)) g.FillPolygon(p, panah);
            g.SmoothingMode = sm;
        }

        /// <summary>Konteks gambar satu ikon pada koordinat 24x24.</summary>
        private sealed class Kanvas
        {
            /// <summary>
            /// All fields are set once per Draw call. Shape routines read K and Kecil, and may
            /// change Pen.Width temporarily, as Convert3D does.
            /// </summary>
            public readonly Graphics G;
            /// <summary>Faktor skala (<c>S/24</c>).</summary>
            public readonly float K;
            public readonly Pen Pen;
            public readonly bool Kecil;

            /// <summary>
            /// Below 24 px the pen width is S/10, clamped to at least 1: S = 16 gives 1.6 and S = 8
            /// gives 1. From 24 px up it is 1.8 design units scaled, so S = 24 gives 1.8 and S = 48
            /// gives 3.6. Round caps and joins soften line ends and corners at every size.
            /// </summary>
            public Kanvas(Graphics g, float S, Color warna)
            {
                G = g;
                K = S / 24f;
                Kecil = S < 24f;
                Pen = new Pen(warna, Kecil ? Math.Max(1f, S / 10f) : 1.8f * K);
                Pen.StartCap = LineCap.Round;
                Pen.EndCap = LineCap.Round;
                Pen.LineJoin = LineJoin.Round;
            }

            /// <summary>Titik terskala; pada ukuran kecil dikunci ke tengah pixel.</summary>
            public PointF P(float x, float y)
            {
                // At S = 16, K = 2/3, so design point (5, 21) becomes (3.33, 14), which is floored
                // and offset to (3.5, 14.5), the centre of a pixel. This keeps thin strokes from
                // smearing across two pixels.
                if (!Kecil) return new PointF(x * K, y * K);
                return new PointF(
                    (float)Math.Floor(x * K) + 0.5f,
                    (float)Math.Floor(y * K) + 0.5f);
            }
        }

        // ------------------------------------------------------------ komponen

        private static PointF[] Titik(Kanvas c, float[] xy)
        {
            // Values are read as x, y pairs, and an odd trailing value is dropped by the integer
            // division. Each pair goes through P, so snapping applies to every helper built on
            // this.
            PointF[] p = new PointF[xy.Length / 2];
            for (int i = 0; i < p.Length; i++) p[i] = c.P(xy[i * 2], xy[i * 2 + 1]);
            return p;
        }

        /// <summary>
        /// L draws an open polyline through the pairs, whereas Z on the next line closes the shape
        /// back to its first point.
        /// </summary>
        private static void L(Kanvas c, params float[] xy) { c.G.DrawLines(c.Pen, Titik(c, xy)); }

        private static void Z(Kanvas c, params float[] xy) { c.G.DrawPolygon(c.Pen, Titik(c, xy)); }

        /// <summary>Persegi bersudut bulat dengan jari-jari <paramref name="r"/>.</summary>
        private static void R(Kanvas c, float x, float y, float w, float h, float r)
        {
            // The corners come from snapped points, but the corner diameter is scaled without
            // snapping. The four arcs run clockwise from the top-left, and CloseFigure joins the
            // last arc back to the first.
            PointF a = c.P(x, y), b = c.P(x + w, y + h);
            float d = 2 * r * c.K;
            using (GraphicsPath gp = new GraphicsPath())
            {
                gp.AddArc(a.X, a.Y, d, d, 180, 90);
                gp.AddArc(b.X - d, a.Y, d, d, 270, 90);
                gp.AddArc(b.X - d, b.Y - d, d, d, 0, 90);
                gp.AddArc(a.X, b.Y - d, d, d, 90, 90);
                gp.CloseFigure();
                c.G.DrawPath(c.Pen, gp);
            }
        }

        /// <summary>
        /// Only the centre passes through P; the radius is scaled by K alone, so the circle's size
        /// is not snapped.
        /// </summary>
        private static void O(Kanvas c, float cx, float cy, float r)
        {
            PointF p = c.P(cx, cy);
            float rr = r * c.K;
            c.G.DrawEllipse(c.Pen, p.X - rr, p.Y - rr, 2 * rr, 2 * rr);
        }

        /// <summary>
        /// This works like O, but with separate horizontal and vertical radii in design units.
        /// </summary>
        private static void Oval(Kanvas c, float cx, float cy, float rx, float ry)
        {
            PointF p = c.P(cx, cy);
            c.G.DrawEllipse(c.Pen, p.X - rx * c.K, p.Y - ry * c.K, 2 * rx * c.K, 2 * ry * c.K);
        }

        /// <summary>Busur lingkaran dengan sudut mulai dan sapuan dalam derajat.</summary>
        private static void A(Kanvas c, float cx, float cy, float r, float mulai, float sapu)
        {
            // GDI+ angles start at the positive x axis, and because y points down, positive sweeps
            // turn clockwise on screen. Negative sweeps, as in Convert3D, turn the other way.
            PointF p = c.P(cx, cy);
            float rr = r * c.K;
            c.G.DrawArc(c.Pen, p.X - rr, p.Y - rr, 2 * rr, 2 * rr, mulai, sapu);
        }

        /// <summary>Rangkaian kurva Bezier.</summary>
        private static void B(Kanvas c, params float[] xy) { c.G.DrawBeziers(c.Pen, Titik(c, xy)); }

        /// <summary>Titik bulat terisi seukuran tebal pena.</summary>
        private static void Noktah(Kanvas c, float x, float y)
        {
            // The diameter follows the pen at 1.1 times its width. The position is scaled by K
            // directly rather than through P, so the dot is not pixel-snapped at small sizes.
            float d = c.Pen.Width * 1.1f;
            using (SolidBrush s = new SolidBrush(c.Pen.Color))
                c.G.FillEllipse(s, x * c.K - d / 2, y * c.K - d / 2, d, d);
        }

        // ------------------------------------------------------------ gambar

        // 1 ▯ Pintu
        private static void Door(Kanvas c)
        {
            // The door frame is an open polyline with no bottom edge. A wider floor line lies
            // under it, and a knob dot sits at the right.
            L(c, 5, 21, 5, 4, 19, 4, 19, 21);
            L(c, 3, 21, 21, 21);
            Noktah(c, 15, 12.5f);
        }

        // 2 ▯ Jendela
        private static void Window(Kanvas c)
        {
            R(c, 4, 3, 16, 18, 1);
            L(c, 12, 3, 12, 21);
            L(c, 4, 12, 20, 12);
        }

        // 3 ▯ Curtain Wall
        private static void Curtain(Kanvas c)
        {
            R(c, 3, 3, 18, 18, 1);
            L(c, 9, 3, 9, 21);
            L(c, 15, 3, 15, 21);
            L(c, 3, 9, 21, 9);
            L(c, 3, 15, 21, 15);
        }

        // 4 ≡ Nomor Urut
        private static void List(Kanvas c)
        {
            L(c, 5, 9, 19, 9);
            L(c, 4, 15, 18, 15);
            L(c, 10, 4, 8, 20);
            L(c, 16, 4, 14, 20);
        }

        // 5 ↪ Export
        private static void Export(Kanvas c)
        {
            // The page outline skips the corner that the fold on the next line fills, and stops at
            // (19, 13) to leave room for the outgoing arrow at y 18.
            L(c, 11.5f, 21, 5, 21, 5, 3, 14, 3, 19, 8, 19, 13);
            L(c, 14, 3, 14, 8, 19, 8);
            L(c, 14, 18, 21, 18);
            L(c, 18, 15, 21, 18, 18, 21);
        }

        // PDF to DWG — kertas dengan lipatan pojok kanan-atas + panah ke bidang DWG
        private static void PdfDwgIcon(Kanvas c)
        {
            L(c, 3, 3, 9, 3, 12, 6, 12, 21, 3, 21, 3, 3);
            L(c, 9, 3, 9, 6, 12, 6);
            L(c, 5.5f, 11, 9.5f, 11);
            L(c, 5.5f, 15, 9.5f, 15);
            L(c, 13.5f, 12, 17, 12);
            L(c, 15.5f, 10.5f, 17, 12, 15.5f, 13.5f);
            // The closed triangle spanning x 18.5 to 22 is the shape that the small arrow at y 12
            // points toward.
            Z(c, 18.5f, 6, 22, 18, 18.5f, 18);
        }

        // Tracing IMG to DWG — gambar raster + panah + garis vektor bertitik
        private static void TraceIcon(Kanvas c)
        {
            // The three Noktah calls repeat the vertices of the polyline drawn just before them,
            // so its two ends and its corner get round dots.
            R(c, 2, 4, 10, 10, 1);
            L(c, 3.5f, 12, 6, 9, 8, 11, 10.5f, 8);
            L(c, 13, 9, 15.5f, 9);
            L(c, 14.3f, 7.8f, 15.5f, 9, 14.3f, 10.2f);
            L(c, 16.5f, 20, 19, 13, 22, 17);
            Noktah(c, 16.5f, 20);
            Noktah(c, 19, 13);
            Noktah(c, 22, 17);
        }

        // 6 ↩ Import
        private static void Import(Kanvas c)
        {
            // This mirrors Export: the page outline is open on the left side, where the arrow
            // enters from x 2 to 9.
            L(c, 5, 13, 5, 3, 14, 3, 19, 8, 19, 21, 12, 21);
            L(c, 14, 3, 14, 8, 19, 8);
            L(c, 2, 18, 9, 18);
            L(c, 6, 15, 9, 18, 6, 21);
        }

        // 7 ✎ Edit
        private static void Edit(Kanvas c)
        {
            R(c, 3, 4, 18, 16, 1);
            L(c, 3, 10, 21, 10);
            L(c, 3, 15, 21, 15);
            L(c, 10, 4, 10, 20);
        }

        // 8 ✦ Filter
        private static void Filter(Kanvas c)
        {
            // Eight x, y pairs outline a funnel: a top edge at y 4, sloping sides, and a stem from
            // x 9 to 15 whose right edge ends at y 19 and left edge at y 21.
            float[] titik = { 4, 4, 20, 4, 20, 6.2f, 15, 11.5f, 15, 19, 9, 21, 9, 11.5f, 4, 6.2f };
            Z(c, titik);
        }

        // 9 ▤ Gambar Schedule Pintu
        private static void Sheet(Kanvas c)
        {
            R(c, 3, 4, 18, 16, 1);
            L(c, 15, 4, 15, 20);
            L(c, 15, 15, 21, 15);
            L(c, 6, 8, 12, 8);
            L(c, 6, 12, 12, 12);
        }

        // 10 ◎ Enlarge & Detail Drawing
        private static void Callout(Kanvas c)
        {
            // A magnifier: a circle of radius 7 at (10, 10), a handle from (21, 21) to (15, 15),
            // and a plus sign inside the circle.
            O(c, 10, 10, 7);
            L(c, 21, 21, 15, 15);
            L(c, 7, 10, 13, 10);
            L(c, 10, 7, 10, 13);
        }

        // 11 🏷 Automatic Tagging — label dengan lubang
        private static void TagIcon(Kanvas c)
        {
            // A five-point tag with a square corner at the top left and a point at the bottom
            // right; the dot near the square corner is its hole.
            Z(c, 3, 3, 11.2f, 3, 21, 12.8f, 12.8f, 21, 3, 11.2f);
            Noktah(c, 7.5f, 7.5f);
        }

        // 12 ☰ Kelola Sheet
        private static void Order(Kanvas c)
        {
            Z(c, 9, 3, 15, 3, 20, 8, 20, 17, 9, 17);
            L(c, 15, 3, 15, 8, 20, 8);
            L(c, 16, 17, 16, 21, 5, 21, 5, 7, 9, 7);
        }

        // 13 ⬢ Dimensi dari View 3D — kubus
        private static void Dim3D(Kanvas c)
        {
            // A hexagonal cube silhouette; the inner edges on the next lines meet at the centre
            // (12, 12).
            Z(c, 12, 3, 20, 7.5f, 20, 16.5f, 12, 21, 4, 16.5f, 4, 7.5f);
            L(c, 4, 7.5f, 12, 12, 20, 7.5f);
            L(c, 12, 12, 12, 21);
        }

        // 14 ◩ Tag Legend Component
        private static void LegTag(Kanvas c)
        {
            Z(c, 3, 13, 11, 13, 11, 21, 3, 21);
            L(c, 9, 15, 15, 10);
            // The upper box's fifth point at (11, 6.5) forms a pointer on its left side, and the
            // leader from the lower square ends at (15, 10) on the box's bottom edge.
            Z(c, 13, 3, 21, 3, 21, 10, 13, 10, 11, 6.5f);
        }

        // 15 ⌶ Keynote Legend Component
        private static void LegKey(Kanvas c)
        {
            Z(c, 3, 13, 11, 13, 11, 21, 3, 21);
            L(c, 9, 15, 14, 10);
            // Unlike LegTag, the upper box is a plain rectangle with a dot in its middle.
            Z(c, 13, 3, 21, 3, 21, 11, 13, 11);
            Noktah(c, 17, 7);
        }

        // 16 ⎕ Steel Cutting List Drawing
        private static void SteelCutIcon(Kanvas c)
        {
            // A trapezoid profile with two holes, above a dimension line that has end ticks at x 3
            // and 21.
            Z(c, 3, 5, 17, 5, 21, 14, 3, 14);
            O(c, 7.5f, 9.5f, 1.4f);
            O(c, 12, 9.5f, 1.4f);
            L(c, 3, 19, 21, 19);
            L(c, 3, 17, 3, 21);
            L(c, 21, 17, 21, 21);
        }

        // 19 ⊞ Turunkan Versi Family — kotak family + panah turun
        private static void FamLamaIcon(Kanvas c)
        {
            // A box holding two text lines, beside a down arrow at x 18 whose head spans x 14 to
            // 22.
            Z(c, 3, 3, 14, 3, 14, 14, 3, 14);
            L(c, 18, 4, 18, 20);
            L(c, 14, 16, 18, 20, 22, 16);
            L(c, 6, 8, 11, 8);
            L(c, 6, 11, 11, 11);
        }

        // 20 ⊡ Informasi Skala Otomatis — kertas berbingkai dengan batang skala
        private static void SkalaIcon(Kanvas c)
        {
            // An outer frame with two text lines, above a scale bar whose ticks alternate between
            // 2 and 3 units tall.
            Z(c, 3, 3, 21, 3, 21, 21, 3, 21);
            Z(c, 5, 14, 19, 14, 19, 19, 5, 19);
            L(c, 8, 14, 8, 16);
            L(c, 11, 14, 11, 17);
            L(c, 14, 14, 14, 16);
            L(c, 17, 14, 17, 17);
            L(c, 6, 7, 18, 7);
            L(c, 6, 10, 13, 10);
        }

        // 17 ⬡ Converter 3D — dua panah melingkar mengelilingi kubus
        private static void Convert3D(Kanvas c)
        {
            // Each arc ends where its arrowhead sits. At 225°, 12 + 9.5·cos 225° ≈ 5.28 on both
            // axes, matching the head corner (5.3, 5.3). The second arc, from 180° sweeping to
            // 45°, ends near (18.7, 18.7).
            A(c, 12, 12, 9.5f, 0, -135);
            L(c, 5.3f, 2.3f, 5.3f, 5.3f, 8.6f, 5.3f);
            A(c, 12, 12, 9.5f, 180, -135);
            L(c, 18.7f, 21.7f, 18.7f, 18.7f, 15.4f, 18.7f);
            // Garis kubus lebih tipis; rusuk dalamnya hanya digambar pada ukuran penuh.
            float lebar = c.Pen.Width;
            // The shared pen's width is saved and restored at the end of the routine; Math.Max
            // keeps the thinner cube stroke at no less than 1 px.
            c.Pen.Width = Math.Max(1f, lebar * 0.75f);
            Z(c, 12, 6.5f, 17, 9.25f, 17, 14.75f, 12, 17.5f, 7, 14.75f, 7, 9.25f);
            // K >= 1 means S is at least 24, so below that size only the cube's hexagon outline is
            // drawn.
            if (c.K >= 1)
            {
                L(c, 7, 9.25f, 12, 12, 17, 9.25f);
                L(c, 12, 12, 12, 17.5f);
            }
            c.Pen.Width = lebar;
        }

        // 18 ⥅ Baluster Schedule
        private static void Rail(Kanvas c)
        {
            // Top and bottom rails, with four balusters spaced 4 units apart.
            L(c, 3, 6, 21, 6);
            L(c, 3, 20, 21, 20);
            L(c, 5, 6, 5, 20);
            L(c, 9, 6, 9, 20);
            L(c, 13, 6, 13, 20);
            L(c, 17, 6, 17, 20);
        }

        // 19 🔗 Baca Link Model
        private static void Link(Kanvas c)
        {
            // The two arcs are half-circles of radius 5 around (15, 9) and (9, 15), starting at
            // 225° and 45° and each sweeping 180°. They form two open links joined by this
            // diagonal.
            L(c, 9, 15, 15, 9);
            A(c, 15, 9, 5, 225, 180);
            A(c, 9, 15, 5, 45, 180);
        }

        // 20 ⌸ Pembuat Kolom Praktis Otomatis
        private static void Column(Kanvas c)
        {
            // Slabs at y 5 and 19, the two column sides at x 7 and 17, and short marks at y 9 and
            // 15 between them.
            L(c, 3, 5, 21, 5);
            L(c, 3, 19, 21, 19);
            L(c, 7, 5, 7, 19);
            L(c, 17, 5, 17, 19);
            L(c, 11, 9, 13, 9);
            L(c, 11, 15, 13, 15);
        }

        // All Layer DWG to 0 — tumpukan layer + angka nol
        private static void Layer0Icon(Kanvas c)
        {
            // A diamond top layer, two chevrons each 4 units lower, and a tall oval at x 19.5
            // beside the stack.
            Z(c, 9, 3.5f, 16.5f, 7.5f, 9, 11.5f, 1.5f, 7.5f);
            L(c, 1.5f, 11.5f, 9, 15.5f, 16.5f, 11.5f);
            L(c, 1.5f, 15.5f, 9, 19.5f, 16.5f, 15.5f);
            Oval(c, 19.5f, 15.5f, 2.5f, 4.5f);
        }

        // 21 Road with Gradient Maker
        private static void JalanIcon(Kanvas c)
        {
            // Two parallel edges rise from left to right, three short dashes run between them, and
            // a ground line lies at y 22.
            L(c, 2, 20, 22, 8);
            L(c, 2, 14, 22, 2);
            L(c, 2, 17, 6, 15);
            L(c, 10, 13, 14, 11);
            L(c, 18, 9, 22, 7);
            L(c, 2, 22, 22, 22);
        }

        // 22 ⌗ Pad Maker
        private static void PadIcon(Kanvas c)
        {
            // A ground profile with a recess from x 7 to 17 down to y 18, a base line at y 21, and
            // a downward arrow at x 12.
            L(c, 2, 10, 7, 10, 7, 18, 17, 18, 17, 10, 22, 10);
            L(c, 2, 21, 22, 21);
            L(c, 12, 3, 12, 13);
            L(c, 9.5f, 10.5f, 12, 13, 14.5f, 10.5f);
        }

        // 23 ≣ Rebuild Element Layer
        private static void RebuildLayerIcon(Kanvas c)
        {
            // Three bars with widths 3, 6 and 3 and corner radius 0.5, above a rightward arrow at
            // y 22.
            R(c, 3, 3, 3, 16, 0.5f);
            R(c, 9, 3, 6, 16, 0.5f);
            R(c, 18, 3, 3, 16, 0.5f);
            L(c, 3, 22, 20, 22);
            L(c, 17.5f, 19.5f, 20, 22, 17.5f, 24.5f);
        }

        // 24 ⚠ Clash Detection Report
        private static void ClashIcon(Kanvas c)
        {
            // A page with a folded corner and three text lines, the last one shorter.
            L(c, 5, 3, 14, 3, 19, 8, 19, 21, 5, 21, 5, 3);
            L(c, 14, 3, 14, 8, 19, 8);
            L(c, 8, 11, 16, 11);
            L(c, 8, 14.5f, 16, 14.5f);
            L(c, 8, 18, 13, 18);
        }

        // 25 ⊞ Pembuat Tegak Lurus Grid Curtain System
        private static void GridTegakIcon(Kanvas c)
        {
            // A square split into quadrants, with a right-angle mark in the lower-right quadrant
            // touching the centre lines.
            R(c, 3, 3, 18, 18, 1);
            L(c, 12, 3, 12, 21);
            L(c, 3, 12, 21, 12);
            L(c, 15, 12, 15, 15, 12, 15);
        }

        // 26 👤 Akun
        private static void AkunIcon(Kanvas c)
        {
            // A head circle of radius 4, and an arc centred at (12, 21) from 180° sweeping 180°,
            // which with y pointing down is the upper half. A base line at y 21 closes it.
            O(c, 12, 8, 4);
            A(c, 12, 21, 7.5f, 180, 180);
            L(c, 4.5f, 21, 19.5f, 21);
        }

        // 27 KBM Automation
        private static void KbmIcon(Kanvas c)
        {
            // An irregular closed outline, a dimension line below it with end ticks at x 3 and 17,
            // and small strokes inside the outline.
            L(c, 3, 8, 13, 4, 21, 9, 17, 20, 5, 18, 3, 8);
            L(c, 3, 22, 17, 22);
            L(c, 3, 20.5f, 3, 23.5f);
            L(c, 17, 20.5f, 17, 23.5f);
            L(c, 8, 10, 8, 15);
            L(c, 8, 12.5f, 10, 11, 12, 12.5f, 12, 15);
            L(c, 10, 11, 10, 15);
            L(c, 13.5f, 10, 15, 10, 13.5f, 12, 15, 12);
        }

        // 28 🔌 MCP Connector
        private static void McpIcon(Kanvas c)
        {
            // A body 8 by 6 with two small pin squares, a rounded 11 by 9 housing below it, and a
            // cable from y 17 down to 22.
            R(c, 6, 2, 8, 6, 0.3f);
            R(c, 7.75f, 4, 1.5f, 1.5f, 0.3f);
            R(c, 10.75f, 4, 1.5f, 1.5f, 0.3f);
            R(c, 4.5f, 8, 11, 9, 2);
            L(c, 10, 17, 10, 22);
        }

        // 29 Rebar Automation
        private static void RebarIcon(Kanvas c)
        {
            // A rounded square with a bar circle of radius 1.3 at each corner and two diagonal
            // strokes between them.
            R(c, 4, 4, 16, 16, 2.5f);
            O(c, 7.5f, 7.5f, 1.3f);
            O(c, 16.5f, 7.5f, 1.3f);
            O(c, 7.5f, 16.5f, 1.3f);
            O(c, 16.5f, 16.5f, 1.3f);
            L(c, 9.7f, 6.5f, 13.7f, 10.5f);
            L(c, 6.5f, 9.7f, 10.5f, 13.7f);
        }

        // 30 ⚙ Tampilan Jendela — roda gigi delapan gerigi
        private static void ThemeIcon(Kanvas c)
        {
            // The array holds 8 teeth × 4 points × 2 coordinates = 64 values. Tooth i is centred
            // at i·45°; its inner points lie at radius 6.6, ±0.21 rad, and its outer points at
            // radius 9, ±0.14 rad, so each tooth narrows outward. For i = 0, the first point is
            // about (18.46, 10.62) and the second about (20.91, 10.74). Z then joins each tooth to
            // the next, forming the gaps.
            float[] t = new float[64];
            for (int i = 0; i < 8; i++)
            {
                double b = i * Math.PI / 4;
                double[] a = { b - 0.21, b - 0.14, b + 0.14, b + 0.21 };
                double[] r = { 6.6, 9, 9, 6.6 };
                for (int j = 0; j < 4; j++)
                {
                    t[i * 8 + j * 2]     = (float)(12 + r[j] * Math.Cos(a[j]));
                    t[i * 8 + j * 2 + 1] = (float)(12 + r[j] * Math.Sin(a[j]));
                }
            }
            Z(c, t);
            O(c, 12, 12, 3);
        }

        // 31 Auditor Model — perisai dengan centang
        private static void Audit(Kanvas c)
        {
            // The 13 points make four cubic curves, since DrawBeziers needs 3n + 1 points. The
            // curves meet at (12, 3), (20.5, 6), (12, 21) and (3.5, 6), and a check mark sits
            // inside.
            B(c, 12, 3, 14.5f, 5, 17.5f, 6, 20.5f, 6, 21, 12, 17, 18.5f, 12, 21, 7, 18.5f, 3, 12, 3.5f, 6, 6.5f, 6, 9.5f, 5, 12, 3);
            L(c, 9, 12, 11, 14, 15, 10);
        }

        // 32 🐞 Pendeteksi Bug
        private static void BugIcon(Kanvas c)
        {
            // A head half-arc above y 8, two short neck lines, a body with radius-4 corners, and
            // three legs per side plus a centre line.
            A(c, 12, 8, 3, 180, 180);
            L(c, 9, 8, 9, 9);
            L(c, 15, 8, 15, 9);
            R(c, 7, 9, 10, 11, 4);
            L(c, 3, 13, 7, 13);
            L(c, 17, 13, 21, 13);
            L(c, 12, 14, 12, 20);
            L(c, 4, 19, 7.4f, 17);
            L(c, 20, 19, 16.6f, 17);
            L(c, 4, 7, 7.8f, 9.8f);
            L(c, 20, 7, 16.2f, 9.8f);
        }

        // 33 💧 Pendeteksi Material dan Warna
        private static void Pipet(Kanvas c)
        {
            // A closed outline running from the tip at (4, 20) to a rounded end near (17, 4),
            // crossed by the short stroke on the next line.
            Z(c, 4, 20, 4, 16, 15.7f, 4.3f, 16.4f, 4, 17.1f, 4.3f, 19.7f, 6.9f, 20, 7.6f, 19.7f, 8.3f, 8, 20);
            L(c, 11, 7, 17, 13);
        }
    }
}
