/*
 * Pure mesh geometry on flat triangle arrays of nine doubles per triangle: tube detection,
 * T-junction closing, a thin-plate test and thickening an open surface into a closed shell. Pipa
 * builds indexed triangles through Satukan and splits them into regions with Kawasan. It keeps
 * exactly two circular caps, then walks the mesh in breadth-first layers from one cap to the
 * other, and checks every layer's centre and radius. RapatT, Pelat and Cangkang each work on their
 * own input. Cangkang depends on Searahkan to reorder F in place, and both use the Kunci edge key,
 * which packs two indices below 10,000,000 into one long.
 */
using System;
using System.Collections.Generic;

namespace Rennovel {

/// <summary>
/// Geometri mesh murni (tanpa API Revit): deteksi tabung, perapatan sambungan-T,
/// uji pelat tipis, dan penebalan permukaan terbuka jadi cangkang.
/// </summary>
internal static partial class Conv3D {
  /// <summary>Mendeteksi mesh tabung: dua tutup lingkaran berjari sama dan badan yang lurus di tiap
  /// panggung. Mengembalikan titik-titik garis tengah (titik kolinear digabung) beserta jarinya,
  /// atau null.</summary>
  public static double[][] Pipa(double[] tri, out double jari) {
    // jari stays 0 on every rejection and is set only just before the successful return.
    jari = 0;
    List<double[]> titik;
    int[] indeks;
    if (!Satukan(tri, out titik, out indeks)) {
      return null;
    }
    double diag = Diag(tri);
    if (!(diag > 0)) {
      return null;
    }
    // Triangles with two equal corner indices are dropped, and at least 20 of the rest are needed
    // to continue.
    List<int[]> F = new List<int[]>();
    for (int t = 0; t + 2 < indeks.Length; t += 3) {
      int a = indeks[t], b = indeks[t + 1], c = indeks[t + 2];
      if (a == b || b == c || a == c) {
        continue;
      }
      F.Add(new int[] { a, b, c });
    }
    if (F.Count < 20) {
      return null;
    }
    int nv = titik.Count;
    // pakai marks only vertices used by a kept triangle, so the later reachability check ignores
    // vertices that belong to no triangle.
    List<HashSet<int>> adjacency = new List<HashSet<int>>(nv);
    for (int v = 0; v < nv; v++) {
      adjacency.Add(new HashSet<int>());
    }
    double[][] normals = new double[F.Count][];
    bool[] pakai = new bool[nv];
    for (int n = 0; n < F.Count; n++) {
      for (int e = 0; e < 3; e++) {
        int a = F[n][e], b = F[n][(e + 1) % 3];
        pakai[a] = true;
        adjacency[a].Add(b);
        adjacency[b].Add(a);
      }
      // Normal gives null for a zero-area triangle, so the normals array can hold null entries
      // when it is passed to Kawasan.
      normals[n] = Normal(titik[F[n][0]], titik[F[n][1]], titik[F[n][2]]);
    }
    const double EPSILON = 1e-5;
    // The tolerance scales with the mesh size: a diagonal of 100 gives eps = 0.001.
    double eps = diag * EPSILON;
    List<List<int>> komponen = Kawasan(titik, F, normals, eps);
    List<Tutup> tutup = new List<Tutup>();
    foreach (List<int> comp in komponen) {
      // Components with fewer than 22 triangles, or (below) fewer than 24 boundary vertices, are
      // never treated as caps.
      if (comp.Count < 22) {
        continue;
      }
      // An edge used by exactly one triangle of the component lies on the component's rim. Ek
      // packs min*nv+max, and dividing or taking the remainder by nv recovers both ends: with nv =
      // 50, edge (7,3) gives 157, then 157/50 = 3 and 157%50 = 7.
      Dictionary<long, int> satuDiComp = new Dictionary<long, int>();
      foreach (int n in comp) {
        for (int e = 0; e < 3; e++) {
          long key = Ek(F[n][e], F[n][(e + 1) % 3], nv);
          satuDiComp[key] = satuDiComp.TryGetValue(key, out int c) ? c + 1 : 1;
        }
      }
      HashSet<int> tepi = new HashSet<int>();
      foreach (KeyValuePair<long, int> entri in satuDiComp) {
        if (entri.Value == 1) {
          tepi.Add((int)(entri.Key / nv));
          tepi.Add((int)(entri.Key % nv));
        }
      }
      if (tepi.Count < 24) {
        continue;
      }
      // The rim is projected onto the plane of the component's first triangle, taking that
      // triangle's first vertex as the 2D origin.
      double[] n0 = normals[comp[0]];
      Basis(n0, out double[] u, out double[] vv);
      double[] asal = titik[F[comp[0]][0]];
      List<int> daftar = new List<int>(tepi);
      // Sorting makes Batas follow index order, not the order around the ring.
      daftar.Sort();
      double[][] xy = new double[daftar.Count][];
      for (int t = 0; t < daftar.Count; t++) {
        double[] p = Kurang(titik[daftar[t]], asal);
        xy[t] = new double[] { Dot(p, u), Dot(p, vv) };
      }
      // Lingkaran's result is read as 2D centre x, centre y and radius. A null result means the
      // component is not used as a cap.
      double[] lingkaran = Lingkaran(xy);
      if (lingkaran == null) {
        continue;
      }
      // The 2D centre is mapped back to 3D as asal + u*x + vv*y. Titik collects every vertex of
      // the cap, interior ones included.
      Tutup T = new Tutup {
        Titik = new HashSet<int>(),
        Batas = daftar,
        N = n0,
        R = lingkaran[2],
        Pusat = new double[] { asal[0] + u[0] * lingkaran[0]
                                       + vv[0] * lingkaran[1],
                               asal[1] + u[1] * lingkaran[0]
                                       + vv[1] * lingkaran[1],
                               asal[2] + u[2] * lingkaran[0]
                                       + vv[2] * lingkaran[1] }
      };
      foreach (int n in comp) {
        T.Titik.Add(F[n][0]);
        T.Titik.Add(F[n][1]);
        T.Titik.Add(F[n][2]);
      }
      tutup.Add(T);
    }
    if (tutup.Count != 2) {
      return null;
    }
    Tutup A = tutup[0], B = tutup[1];
    // The first cap's radius becomes the tube radius only if the two radii pass Sepadan with 0.01.
    if (!Sepadan(A.R, B.R, 0.01)) {
      return null;
    }
    double jariPipa = A.R;
    // The shape tolerance is 0.5% of the radius plus eps: R = 10 with eps = 0.001 gives 0.051.
    double sisip = jariPipa * 0.005 + eps;
    // Pelapisan menurut keterhubungan dari titik tutup A: lapis ke-k = titik berjarak k tepi.
    // Titik terpakai yang tak terjangkau berarti mesh tidak tersambung.
    int[] layer = new int[nv];
    for (int v = 0; v < nv; v++) {
      layer[v] = -1;
    }
    List<List<int>> levels = new List<List<int>>();
    List<int> cur = new List<int>(A.Titik);
    cur.Sort();
    foreach (int v in cur) {
      layer[v] = 0;
    }
    levels.Add(cur);
    // Each pass labels the unvisited neighbours of the current level with the next level number,
    // so every vertex lands in exactly one level.
    while (true) {
      List<int> nx = new List<int>();
      foreach (int v in cur) {
        foreach (int w in adjacency[v]) {
          if (layer[w] < 0) {
            layer[w] = levels.Count;
            nx.Add(w);
          }
        }
      }
      if (nx.Count == 0) {
        break;
      }
      levels.Add(nx);
      cur = nx;
    }
    for (int v = 0; v < nv; v++) {
      if (pakai[v] && layer[v] < 0) {
        return null;
      }
    }
    // Trailing levels that lie entirely inside cap B are merged, so that cap B ends up as one
    // final stage, just as cap A is level 0.
    while (levels.Count >= 2 && SemuaDi(levels[levels.Count - 1], B.Titik)
                              && SemuaDi(levels[levels.Count - 2], B.Titik)) {
      levels[levels.Count - 2].AddRange(levels[levels.Count - 1]);
      levels.RemoveAt(levels.Count - 1);
    }
    int panggung = levels.Count;
    // The last stage must hold exactly cap B's vertices, counted and checked for membership,
    // otherwise the mesh is not one straight run from A to B.
    if (panggung < 2 || levels[panggung - 1].Count != B.Titik.Count
        || !SemuaDi(levels[panggung - 1], B.Titik)) {
      return null;
    }
    // The end stages use the fitted circle centres, because their level sets include cap interior
    // vertices. The middle stages use the mean of their vertices.
    double[][] pusat = new double[panggung][];
    pusat[0] = A.Pusat;
    pusat[panggung - 1] = B.Pusat;
    for (int k = 1; k < panggung - 1; k++) {
      double[] s = new double[3];
      foreach (int v in levels[k]) {
        s[0] += titik[v][0];
        s[1] += titik[v][1];
        s[2] += titik[v][2];
      }
      int c = levels[k].Count;
      pusat[k] = new double[] { s[0] / c, s[1] / c, s[2] / c };
    }
    // Pusat antar-panggung harus berjarak, dan ujungnya sejajar normal tutup masing-masing.
    for (int k = 0; k + 1 < panggung; k++) {
      if (Panjang(Kurang(pusat[k + 1], pusat[k])) <= sisip) {
        return null;
      }
    }
    // A threshold of 0.9999 lets the first segment deviate from cap A's normal by about 0.81
    // degrees, in either direction.
    if (Math.Abs(Dot(A.N, Satuan(Kurang(pusat[1], pusat[0])))) < 0.9999) {
      return null;
    }
    if (Math.Abs(Dot(B.N, Satuan(Kurang(pusat[panggung - 1],
                                        pusat[panggung - 2])))) < 0.9999) {
      return null;
    }
    // Every vertex must sit one radius from the centre line on each side of its stage. Caps test
    // only their rim, because interior cap vertices lie closer to the axis.
    for (int k = 0; k < panggung; k++) {
      List<int> mv = k == 0 ? A.Batas : (k == panggung - 1 ? B.Batas : levels[k]);
      foreach (int v in mv) {
        if (k > 0
            && Math.Abs(KeGaris(titik[v], pusat[k - 1], pusat[k]) - jariPipa) > sisip) {
          return null;
        }
        if (k < panggung - 1
            && Math.Abs(KeGaris(titik[v], pusat[k], pusat[k + 1]) - jariPipa) > sisip) {
          return null;
        }
      }
    }
    // Gabungkan pusat yang kolinear dengan pendahulunya.
    List<double[]> ringkas = new List<double[]>();
    ringkas.Add(pusat[0]);
    // Centre k is dropped when the direction from the last kept centre and the direction to the
    // next centre agree within 0.9999999. Chains of straight stages therefore shrink to their
    // ends.
    for (int k = 1; k < panggung - 1; k++) {
      double[] u = Satuan(Kurang(pusat[k], ringkas[ringkas.Count - 1]));
      double[] w2 = Satuan(Kurang(pusat[k + 1], pusat[k]));
      if (Dot(u, w2) > 0.9999999) {
        continue;
      }
      ringkas.Add(pusat[k]);
    }
    ringkas.Add(pusat[panggung - 1]);
    if (ringkas.Count >= 3) {
      // Pipa berkelok harus terletak pada satu bidang.
      double[] sumbuKelok = null;
      // The first non-zero cross product of successive segments fixes the bend plane. Every kept
      // centre must then lie within sisip of that plane through the first centre.
      for (int k = 1; k + 1 < ringkas.Count && sumbuKelok == null; k++) {
        double[] cp = Silang(Kurang(ringkas[k], ringkas[k - 1]),
                             Kurang(ringkas[k + 1], ringkas[k]));
        if (Panjang(cp) > 0) {
          sumbuKelok = Satuan(cp);
        }
      }
      if (sumbuKelok == null) {
        return null;
      }
      foreach (double[] pk in ringkas) {
        if (Math.Abs(Dot(sumbuKelok, Kurang(pk, ringkas[0]))) > sisip) {
          return null;
        }
      }
    }

    // The returned centres run from cap A to cap B.
    jari = jariPipa; return ringkas.ToArray();
  }

  /// <summary>
  /// The key is undirected, with the smaller index first, so both triangles sharing an edge produce
  /// the same key.
  /// </summary>
  private static long Ek(int a, int b, int nv) {
    return a < b ? (long)a * nv + b : (long)b * nv + a;
  }

  /// <summary>Benar bila semua anggota <paramref name="l"/> ada di <paramref name="set"/>.</summary>
  private static bool SemuaDi(List<int> l, HashSet<int> set) {
    // An empty list returns true.
    foreach (int v in l) {
      if (!set.Contains(v)) {
        return false;
      }
    }
    return true;
  }

  // Vektor tiga komponen.

  private static double Dot(double[] a, double[] b) {
    return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
  }

  private static double[] Kurang(double[] a, double[] b) {
    return new double[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
  }

  private static double[] Silang(double[] a, double[] b) {
    return new double[] { a[1] * b[2] - a[2] * b[1],
                          a[2] * b[0] - a[0] * b[2],
                          a[0] * b[1] - a[1] * b[0] };
  }

  private static double Panjang(double[] a) {
    return Math.Sqrt(Dot(a, a));
  }

  private static double[] Satuan(double[] a) {
    double p = Panjang(a);
    // A zero-length input yields a zero vector rather than NaN, so dot products taken with it come
    // out as 0.
    return p > 0 ? new double[] { a[0] / p, a[1] / p, a[2] / p } : new double[3];
  }

  /// <summary>Normal segitiga; null bila segitiga merosot (luas nol).</summary>
  private static double[] Normal(double[] a, double[] b, double[] c) {
    double[] n = Silang(Kurang(b, a), Kurang(c, a));
    return Panjang(n) > 0 ? Satuan(n) : null;
  }

  /// <summary>Basis ortonormal bidang tegak lurus <paramref name="n"/>.</summary>
  private static void Basis(double[] n, out double[] u, out double[] v) {
    // The reference axis is chosen so it is not nearly parallel to n, which keeps the cross
    // product away from zero. v = n × u is unit length when n is a unit normal.
    double[] acuan = Math.Abs(n[0]) < 0.9 ? new double[] { 1, 0, 0 }
                                          : new double[] { 0, 1, 0 };
    u = Satuan(Silang(n, acuan));
    v = Silang(n, u);
  }

  /// <summary>Jarak tegak lurus <paramref name="p"/> ke garis lurus antara a dan b.</summary>
  private static double KeGaris(double[] p, double[] a, double[] b) {
    // The projection onto the line's unit direction is removed from p - a. If a equals b, s is
    // zero and the result is simply |p - a|.
    double[] s = Satuan(Kurang(b, a));
    double[] d = Kurang(p, a);
    double aks = Dot(d, s);
    return Panjang(new double[] { d[0] - s[0] * aks,
                                  d[1] - s[1] * aks,
                                  d[2] - s[2] * aks });
  }

  /// <summary>Merapatkan sambungan-T: titik batas yang terletak di tengah tepi batas segitiga lain
  ///  disisipkan ke tepi itu, dan segitiganya dipecah jadi kipas dari titik beratnya.
  ///  <paramref name="sisip"/> = jumlah titik yang disisipkan.</summary>
  public static double[] RapatT(double[] tri, double tol, out int sisip) {
    sisip = 0;
    // At least two triangles and a positive tol are required. Otherwise the input array itself is
    // returned with sisip = 0.
    if (tri == null || tri.Length < 18 || !(tol > 0)) {
      return tri;
    }
    // Trailing doubles beyond a multiple of nine are ignored.
    int jumlah = tri.Length / 9;
    List<double[]> titik = new List<double[]>();
    Dictionary<long, List<int>> sel = new Dictionary<long, List<int>>();
    int[] indeks = new int[jumlah * 3];
    for (int t = 0; t < jumlah; t++) {
      for (int s = 0; s < 3; s++) {
        // Each corner gets an index into titik through Las, which receives sel and tol.
        indeks[t * 3 + s] = Las(titik, sel, tri, t * 9 + s * 3, tol);
      }
    }
    long nv = titik.Count;
    Dictionary<long, int> hitung = new Dictionary<long, int>();
    Dictionary<long, int> pertama = new Dictionary<long, int>();
    for (int t = 0; t < jumlah; t++) {
      int a = indeks[t * 3], b = indeks[t * 3 + 1], c = indeks[t * 3 + 2];
      if (a == b || b == c || a == c) {
        continue;
      }
      for (int e = 0; e < 3; e++) {
        int p = indeks[t * 3 + e], q = indeks[t * 3 + (e + 1) % 3];
        // nv is a long, so the product cannot overflow int.
        long key = Math.Min(p, q) * nv + Math.Max(p, q);
        hitung.TryGetValue(key, out int n);
        hitung[key] = n + 1;
        // pertama stores the half-edge (triangle*3 + corner) of the first triangle on the edge.
        // For a boundary edge that is its only triangle.
        if (n == 0) {
          pertama[key] = t * 3 + e;
        }
      }
    }
    List<long> tepiBatas = new List<long>();
    HashSet<int> titikBatas = new HashSet<int>();
    foreach (KeyValuePair<long, int> entri in hitung) {
      if (entri.Value == 1) {
        tepiBatas.Add(entri.Key);
        titikBatas.Add((int)(entri.Key / nv));
        titikBatas.Add((int)(entri.Key % nv));
      }
    }
    if (tepiBatas.Count == 0) {
      return tri;
    }
    // Each boundary edge tests every boundary vertex, so the work is the product. For example,
    // 5000 edges × 9000 vertices = 4.5e7 exceeds the limit, and the input is returned unchanged.
    if ((double)tepiBatas.Count * titikBatas.Count > 4e7) {
      return tri;
    }
    int[] calon = new int[titikBatas.Count];
    titikBatas.CopyTo(calon);
    Dictionary<int, List<KeyValuePair<double, int>>> sisipan =
        new Dictionary<int, List<KeyValuePair<double, int>>>();
    foreach (long key in tepiBatas) {
      int setengah = pertama[key];
      // a→b is the boundary edge. c is the opposite corner, which is excluded together with a and
      // b.
      int t = setengah / 3, e = setengah % 3;
      int a = indeks[t * 3 + e];
      int b = indeks[t * 3 + (e + 1) % 3];
      int c = indeks[t * 3 + (e + 2) % 3];
      double[] asal = titik[a];
      double[] arah = Kurang(titik[b], asal);
      double kuadrat = Dot(arah, arah);
      if (!(kuadrat > 0)) {
        continue;
      }
      double panjang = Math.Sqrt(kuadrat);
      List<KeyValuePair<double, int>> daftar = null;
      foreach (int v in calon) {
        if (v == a || v == b || v == c) {
          continue;
        }
        double[] d = Kurang(titik[v], asal);
        // f is the position along the edge from 0 at a to 1 at b. With an edge length of 10 and
        // tol 0.01, f = 0.0005 puts the point 0.005 from a, too near an end to insert.
        double f = Dot(d, arah) / kuadrat;
        if (f * panjang < tol || (1 - f) * panjang < tol) {
          continue;
        }
        double[] tegak = Kurang(d, Kali(arah, f));
        // The perpendicular offset must be under tol, compared in squares to avoid a square root.
        if (Dot(tegak, tegak) >= tol * tol) {
          continue;
        }
        if (daftar == null) {
          daftar = new List<KeyValuePair<double, int>>();
        }
        daftar.Add(new KeyValuePair<double, int>(f, v));
      }
      if (daftar != null) {
        // Sorting by f orders the inserted points from a to b. The half-edge key matches the
        // corner s at which they are appended below.
        daftar.Sort((x, y) => x.Key.CompareTo(y.Key));
        sisipan[setengah] = daftar;
        sisip += daftar.Count;
      }
    }
    if (sisip == 0) {
      return tri;
    }
    List<double> hasil = new List<double>(tri.Length + sisip * 18);
    // Triangles without insertions are copied with their original coordinates, not the welded
    // ones.
    for (int t = 0; t < jumlah; t++) {
      if (!sisipan.ContainsKey(t * 3) && !sisipan.ContainsKey(t * 3 + 1)
          && !sisipan.ContainsKey(t * 3 + 2)) {
        for (int j = 0; j < 9; j++) {
          hasil.Add(tri[t * 9 + j]);
        }
        continue;
      }
      // keliling lists each corner followed by the points inserted on the edge leaving that
      // corner, so the polygon keeps the triangle's winding. berat is the centroid of the three
      // original corners.
      List<double[]> keliling = new List<double[]>();
      double[] berat = new double[3];
      for (int s = 0; s < 3; s++) {
        double[] p = new double[] { tri[t * 9 + s * 3],
                                    tri[t * 9 + s * 3 + 1],
                                    tri[t * 9 + s * 3 + 2] };
        keliling.Add(p);
        berat = Tambah(berat, Kali(p, 1.0 / 3.0));
        if (sisipan.TryGetValue(t * 3 + s, out List<KeyValuePair<double, int>> daftar)) {
          foreach (KeyValuePair<double, int> kv in daftar) {
            keliling.Add(titik[kv.Value]);
          }
        }
      }
      // Each polygon edge and the centroid form one triangle, so a triangle with one inserted
      // point becomes four.
      for (int k = 0; k < keliling.Count; k++) {
        double[] p = keliling[k];
        double[] q = keliling[(k + 1) % keliling.Count];
        hasil.Add(berat[0]);
        hasil.Add(berat[1]);
        hasil.Add(berat[2]);
        hasil.Add(p[0]);
        hasil.Add(p[1]);
        hasil.Add(p[2]);
        hasil.Add(q[0]);
        hasil.Add(q[1]);
        hasil.Add(q[2]);
      }
    }
    return hasil.ToArray();
  }

  /// <summary>Benar bila mesh berupa pelat tipis: sisi kotak pembatas terpendek paling banyak 5% sisi
  ///  terpanjang, dan luas segitiganya sedikitnya 90% luas permukaan kotak itu.</summary>
  public static bool Pelat(double[] tri) {
    // Null input, fewer than nine doubles, or a length that is not a multiple of nine gives false.
    if (tri == null || tri.Length < 9 || tri.Length % 9 != 0) {
      return false;
    }
    double[] min = new double[] { double.MaxValue, double.MaxValue, double.MaxValue };
    double[] max = new double[] { double.MinValue, double.MinValue, double.MinValue };
    for (int i = 0; i + 2 < tri.Length; i += 3) {
      for (int s = 0; s < 3; s++) {
        if (tri[i + s] < min[s]) {
          min[s] = tri[i + s];
        }
        if (tri[i + s] > max[s]) {
          max[s] = tri[i + s];
        }
      }
    }
    double[] ukuran = Kurang(max, min);
    // After sorting, index 0 is the shortest box side and index 2 the longest, and which axis each
    // came from is lost.
    Array.Sort(ukuran);
    if (ukuran[2] <= 0) {
      return false;
    }
    if (ukuran[0] / ukuran[2] > PELAT_PIPIH) {
      return false;
    }
    double luas = 0;
    for (int i = 0; i + 8 < tri.Length; i += 9) {
      double[] a = new double[] { tri[i], tri[i + 1], tri[i + 2] };
      double[] b = new double[] { tri[i + 3], tri[i + 4], tri[i + 5] };
      double[] c = new double[] { tri[i + 6], tri[i + 7], tri[i + 8] };
      luas += Panjang(Silang(Kurang(b, a), Kurang(c, a))) / 2;
    }
    // This is the box surface area. Sides 1, 50 and 100 give 2*(50 + 5000 + 100) = 10300. A plate
    // modelled with both faces, about 10000, reaches 0.97 of it, while a single face reaches only
    // 0.485.
    double kotak = 2 * (ukuran[0] * ukuran[1] + ukuran[1] * ukuran[2] + ukuran[0] * ukuran[2]);
    return kotak > 0 && luas / kotak >= PELAT_ISI;
  }

  private static long Kunci(int a, int b) {
    // b must stay below 10,000,000 so that / and % by that factor recover a and b.
    return a * 10000000L + b;
  }

  /// <summary>Menyamakan arah putar segitiga bertetangga dalam tiap kawasan terhubung: segitiga
  ///  tetangga yang melalui tepi bersama dengan arah yang sama dibalik.</summary>
  private static void Searahkan(List<int[]> F) {
    // perTepi lists, for each undirected edge, every triangle using it, including edges shared by
    // more than two.
    Dictionary<long, List<int>> perTepi = new Dictionary<long, List<int>>();
    for (int n = 0; n < F.Count; n++) {
      for (int e = 0; e < 3; e++) {
        int a = F[n][e], b = F[n][(e + 1) % 3];
        long key = Kunci(Math.Min(a, b), Math.Max(a, b));
        if (!perTepi.TryGetValue(key, out List<int> daftar)) {
          daftar = new List<int>();
          perTepi[key] = daftar;
        }
        daftar.Add(n);
      }
    }
    bool[] dikunjungi = new bool[F.Count];
    Stack<int> tumpukan = new Stack<int>();
    // A depth-first walk over each connected region keeps the winding of the region's first
    // triangle. Each neighbour is compared against the popped triangle's current order.
    for (int awal = 0; awal < F.Count; awal++) {
      if (dikunjungi[awal]) {
        continue;
      }
      dikunjungi[awal] = true;
      tumpukan.Push(awal);
      while (tumpukan.Count > 0) {
        int k = tumpukan.Pop();
        for (int e = 0; e < 3; e++) {
          int a = F[k][e], b = F[k][(e + 1) % 3];
          if (!perTepi.TryGetValue(Kunci(Math.Min(a, b), Math.Max(a, b)), out List<int> tetangga)) {
            continue;
          }
          foreach (int q in tetangga) {
            if (q == k || dikunjungi[q]) {
              continue;
            }
            int[] r = F[q];
            bool searah = false;
            for (int s = 0; s < 3; s++) {
              // A neighbour traversing the shared edge a→b in the same direction is wound
              // oppositely to k. Swapping two corners reverses it in place in F.
              if (r[s] == a && r[(s + 1) % 3] == b) {
                searah = true;
                break;
              }
            }
            if (searah) {
              int tukar = r[1];
              r[1] = r[2];
              r[2] = tukar;
            }
            dikunjungi[q] = true;
            tumpukan.Push(q);
          }
        }
      }
    }
  }

  /// <summary>Menebalkan mesh permukaan jadi cangkang tertutup: tiap titik digeser setengah tebal ke
  ///  kedua arah normal titiknya, tepi batas ditutup dinding samping. Tebal dibatasi 1% diagonal.
  ///  Null (dengan <paramref name="sebab"/>) bila hasilnya tidak tertutup rapat.</summary>
  public static double[] Cangkang(double[] tri, double tebalMaks, out string sebab,
                                  out double luas, out double tebalDipakai) {
    // sebab keeps SEBAB_CANGKANG on every failure and is cleared to "" only on success.
    sebab = SEBAB_CANGKANG;
    luas = 0;
    tebalDipakai = 0;
    if (!(tebalMaks > 0)) {
      return null;
    }
    List<double[]> titik;
    int[] indeks;
    if (!Satukan(tri, out titik, out indeks)) {
      return null;
    }
    double diag = Diag(tri);
    if (!(diag > 0)) {
      return null;
    }
    // The thickness is capped at 1% of the diagonal: diag 200 with tebalMaks 5 gives min(5, 2) =
    // 2.
    tebalDipakai = Math.Min(tebalMaks, diag * 0.01);
    if (!(tebalDipakai > 0)) {
      return null;
    }
    List<int[]> F = new List<int[]>();
    HashSet<long> sudahAda = new HashSet<long>();
    for (int t = 0; t + 2 < indeks.Length; t += 3) {
      int a = indeks[t], b = indeks[t + 1], c = indeks[t + 2];
      if (a == b || b == c || a == c) {
        continue;
      }
      // Triangles are deduplicated by their sorted index triple, so the same triangle with either
      // winding is kept only once.
      int kecil = Math.Min(a, Math.Min(b, c));
      int besar = Math.Max(a, Math.Max(b, c));
      int tengah = a + b + c - kecil - besar;
      if (sudahAda.Add(Kunci(kecil, tengah) * 10000000L + besar)) {
        F.Add(new int[] { a, b, c });
      }
    }
    if (F.Count < 1) {
      return null;
    }
    // Orientation must be unified first, or the area-weighted normals of opposite-wound neighbours
    // would cancel.
    Searahkan(F);
    double[][] normalTitik = new double[titik.Count][];
    for (int v = 0; v < titik.Count; v++) {
      normalTitik[v] = new double[3];
    }
    foreach (int[] f in F) {
      // The raw cross product is twice the triangle area. Summing it weights each vertex normal by
      // area, and half its length adds to luas.
      double[] silang = Silang(Kurang(titik[f[1]], titik[f[0]]), Kurang(titik[f[2]], titik[f[0]]));
      luas += Panjang(silang) / 2;
      for (int s = 0; s < 3; s++) {
        double[] r = normalTitik[f[s]];
        r[0] += silang[0];
        r[1] += silang[1];
        r[2] += silang[2];
      }
    }
    if (!(luas > 0)) {
      return null;
    }
    double setengah = tebalDipakai / 2;
    int nv = titik.Count;
    double[][] posisi = new double[nv * 2][];
    for (int v = 0; v < nv; v++) {
      double p = Panjang(normalTitik[v]);
      // A summed normal that is near zero falls back to the +z direction.
      double x = p > 1e-12 ? normalTitik[v][0] / p : 0;
      double y = p > 1e-12 ? normalTitik[v][1] / p : 0;
      double z = p > 1e-12 ? normalTitik[v][2] / p : 1;
      // Index v is the copy shifted +half along its normal, and v + nv is the copy shifted -half.
      posisi[v] = new double[] { titik[v][0] + x * setengah,
                                 titik[v][1] + y * setengah,
                                 titik[v][2] + z * setengah };
      posisi[v + nv] = new double[] { titik[v][0] - x * setengah,
                                      titik[v][1] - y * setengah,
                                      titik[v][2] - z * setengah };
    }
    List<int[]> hasil = new List<int[]>(F.Count * 2 + LOFT_PROFIL);
    foreach (int[] f in F) {
      hasil.Add(new int[] { f[0], f[1], f[2] });
      // The offset copy reverses winding so the two sheets face opposite ways.
      hasil.Add(new int[] { f[2] + nv, f[1] + nv, f[0] + nv });
    }
    // Directed-edge counts show which edges have no matching reverse. A consistently oriented
    // interior edge has count 1 and reverse 1, so it gets no wall.
    Dictionary<long, int> arahTepi = new Dictionary<long, int>();
    foreach (int[] f in F) {
      for (int s = 0; s < 3; s++) {
        long key = Kunci(f[s], f[(s + 1) % 3]);
        arahTepi.TryGetValue(key, out int n);
        arahTepi[key] = n + 1;
      }
    }
    foreach (KeyValuePair<long, int> entri in arahTepi) {
      int a = (int)(entri.Key / 10000000L);
      int b = (int)(entri.Key % 10000000L);
      arahTepi.TryGetValue(Kunci(b, a), out int balik);
      // Each unmatched use of a→b adds a quad of two triangles joining the edge on both sheets. A
      // negative difference adds nothing.
      for (int k = 0; k < entri.Value - balik; k++) {
        hasil.Add(new int[] { b, a, a + nv });
        hasil.Add(new int[] { b, a + nv, b + nv });
      }
    }
    // Every directed edge of the result must appear exactly as often as its reverse. Otherwise the
    // shell is not closed and null is returned.
    Dictionary<long, int> periksa = new Dictionary<long, int>();
    foreach (int[] f in hasil) {
      for (int s = 0; s < 3; s++) {
        long key = Kunci(f[s], f[(s + 1) % 3]);
        periksa.TryGetValue(key, out int n);
        periksa[key] = n + 1;
      }
    }
    foreach (KeyValuePair<long, int> entri in periksa) {
      int a = (int)(entri.Key / 10000000L);
      int b = (int)(entri.Key % 10000000L);
      periksa.TryGetValue(Kunci(b, a), out int balik);
      if (entri.Value != balik) {
        return null;
      }
    }
    // Index triangles are expanded back to flat coordinates through the shifted positions.
    double[] keluar = new double[hasil.Count * 9];
    for (int t = 0; t < hasil.Count; t++) {
      for (int s = 0; s < 3; s++) {
        double[] p = posisi[hasil[t][s]];
        keluar[t * 9 + s * 3] = p[0];
        keluar[t * 9 + s * 3 + 1] = p[1];
        keluar[t * 9 + s * 3 + 2] = p[2];
      }
    }
    sebab = "";
    return keluar;
  }
}

}
