/*
 * Converts chosen CAD instances into a single-layer copy placed where each original sits. Execute
 * runs Run in a repeatable loop with error handling. For each instance, Run calls Bingkai to build
 * a view frame and Tulis to gather geometry in that frame through Ambil, Poli, Jala and Entitas.
 * Tulis sends the geometry to the server and writes the returned DXF to a temp folder. Impor then
 * imports that DXF and aligns it to the same frame. Counters in a Layer0.Hitung and one shared log
 * list travel through every step, and HapusAsli, Sapu and Gaya clean up originals only after all
 * conversions are done.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Rennovel
{
	// Semua layer DWG ke 0 - objek terpilih (beberapa atau satu) beserta seluruh layernya.
	//
	// Revit tidak punya API untuk memindahkan isi DWG yang sudah ada ke layer lain. Maka:
	//   1. garis, busur, polyline, jala, dan benda padat tiap DWG dibaca dari Revit, lalu
	//      server Rennovel menulisnya ulang ke layer tunggal "0" dalam DXF, dengan warna
	//      dan jenis garis ByLayer;
	//   2. Revit meng-import DXF itu di posisi, rotasi, dan pin yang sama;
	//   3. DWG aslinya disembunyikan (di family: dimatikan di Visibility Settings), atau kalau
	//      pengguna mencentang Hapus, dihapus beserta layernya.
	// Semuanya dalam satu transaksi, jadi bisa di-Undo sekaligus. Berkas DWG di disk tidak disentuh.
	[Transaction(TransactionMode.Manual)]
	public class CmdDwgLayer0 : IExternalCommand
	{
		/// <summary>
		/// Used as the dialog title, the progress title, part of the transaction name and the value
		/// put into Bug.Fitur.
		/// </summary>
		private const string JUDUL = "All Layer DWG to 0";

		public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
		{
			// Collects success across repeated passes, so a later cancelled pass still reports
			// Succeeded once an earlier pass has changed the model.
			bool sudahTulis = false;
			Result r;
			Ui.Wrote = false;
			if (!Gerbang.Boleh(cd, JUDUL, true))
				return Result.Cancelled;
			Bug.Fitur = JUDUL;
			try
			{
				// The loop clears Ui.Repeat before each pass and runs again only if it is set
				// again during that pass.
				do
				{
					Ui.Repeat = false;
					Ui.MulaiJalan();
					try
					{
						r = Run(cd, ref msg, els);
					}
					catch (Exception ex)
					{
						// An exception escaping Run leaves its transaction disposed without a
						// commit, which Revit rolls back, so this pass is reported as Failed with
						// the model unchanged.
						Bug.Galat(JUDUL, ex);
						Ui.Error("Gagal, semua perubahan dibatalkan.");
						r = Result.Failed;
					}
					finally
					{
						// Runs after success, cancel or error alike, so the progress display is
						// always closed before a repeat or a return.
						Kemajuan.Selesai();
					}
					sudahTulis |= r == Result.Succeeded;
				} while (Ui.Repeat);
			}
			finally
			{
				// Cleared in a finally block, so the feature name is reset even if the loop
				// throws.
				Bug.Fitur = "";
			}
			return sudahTulis || Ui.Wrote ? Result.Succeeded : r;
		}

		private Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
		{
			UIDocument uidoc = cd.Application.ActiveUIDocument;
			Document doc = uidoc.Document;

			// Sudah dipilih dulu sebelum tombolnya ditekan - langsung tanpa PickObjects.
			List<ImportInstance> terpilih = new List<ImportInstance>();
			// Errors while reading the selection are ignored, and whatever was gathered so far is
			// kept; an empty list falls back to picking.
			try
			{
				foreach (ElementId eid in uidoc.Selection.GetElementIds())
				{
					ImportInstance ii = doc.GetElement(eid) as ImportInstance;
					if (ii != null) terpilih.Add(ii);
				}
			}
			catch
			{
			}

			// Decides both whether the picking hint is shown in the dialog and whether PickObjects
			// runs after the dialog.
			bool dariTerpilih = terpilih.Count > 0;
			List<Field> f = new List<Field>();
			if (!dariTerpilih)
				f.Add(Field.Note("Sesudah Lanjut, pilih DWG di layar (2D atau 3D, link maupun import), lalu tekan Finish di bilah opsi Revit."));
			f.Add(Field.Note("Hasilnya import baru di posisi yang sama: semua garis dan bidangnya, termasuk isi block, di layer 0 dengan warna dan jenis garis ByLayer."));
			f.Add(Field.Check("hapus", "Hapus DWG asli beserta semua layernya", false));
			f.Add(Field.Note("Tanpa centang, DWG aslinya cuma disembunyikan. Dicentang, DWG asli yang dipilih dihapus dan layernya hilang dari Object Styles, jadi yang tersisa cuma layer 0. DWG link ikut lepas dari Manage Links; berkasnya di disk tidak disentuh. Bisa di-Undo."));
			f.Add(Field.Note("Tanpa program lain. Teks di dalam DWG tidak ikut, karena Revit tidak membukanya ke add-in."));
			Dictionary<string, string> jawab = Ui.Ask(JUDUL, f.ToArray());
			if (jawab == null)
				return Result.Cancelled;
			// The checkbox answer comes back as the string "1" when ticked.
			bool hapus = jawab["hapus"] == "1";

			if (!dariTerpilih)
			{
				try
				{
					// SaringCad allows only ImportInstance elements; pressing Esc throws
					// OperationCanceledException, which ends the command as Cancelled.
					foreach (Reference r in uidoc.Selection.PickObjects(ObjectType.Element, new SaringCad(), Lang.T("Pilih DWG yang mau dijadikan layer 0, lalu tekan Finish")))
					{
						ImportInstance ii = doc.GetElement(r) as ImportInstance;
						if (ii != null) terpilih.Add(ii);
					}
				}
				catch (Autodesk.Revit.Exceptions.OperationCanceledException)
				{
					return Result.Cancelled;
				}
				if (terpilih.Count == 0) return Result.Cancelled;
			}

			List<string> log = new List<string>();
			List<string> namaRevit = new List<string>();
			List<Element> dibuat = new List<Element>();
			// The GUID in "N" format gives a folder name unique to this run; the finally block at
			// the end deletes it.
			string tmp = Path.Combine(Path.GetTempPath(), "RennovelLayer0_" + Guid.NewGuid().ToString("N"));
			Kemajuan.Mulai(JUDUL);
			Kemajuan.Tahap("Memindahkan isi DWG ke layer 0", 0.05, 0.95);
			long entitas = 0;
			int lepas = 0;
			// Maps an original's id to a pending [PERIKSA] message from Family, logged later only
			// if that original is hidden rather than deleted.
			Dictionary<long, string> keluarga = new Dictionary<long, string>();
			try
			{
				Directory.CreateDirectory(tmp);
				using (Transaction t = new Transaction(doc, "Rennovel - " + JUDUL))
				{
					t.Start();
					// Warning Revit ditelan supaya tidak ada jendela dialog di tengah jalan -
					// semuanya direkap sebagai satu baris [INFO] di akhir.
					CmdDoorLegend.Hush(t, namaRevit);
					// Every exception except HitungGagal is caught per instance, so one bad
					// instance does not stop the others.
					for (int i = 0; i < terpilih.Count; i++)
					{
						Kemajuan.Langkah(i, terpilih.Count);
						ImportInstance ii = terpilih[i];
						string nama = Label(ii);
						try
						{
							Layer0.Hitung hitung = new Layer0.Hitung();
							// The index prefix keeps file names apart when two instances share a
							// label, e.g. "1_…" and "2_…".
							string fileDxf = Path.Combine(tmp, (i + 1) + "_" + Layer0.NamaBerkas(nama) + " - layer 0.dxf");
							// A view-specific (2D) instance is read and re-imported in its owner
							// view; a model instance gets a null view and an identity frame.
							View view = ii.ViewSpecific ? doc.GetElement(ii.OwnerViewId) as View : null;
							Transform bingkai = Bingkai(view);
							// The inverse frame turns world points into view coordinates, so 2D
							// content is written in the view's own plane.
							Tulis(ii, view, bingkai.Inverse, fileDxf, hitung);
							if (hitung.Jumlah == 0)
							{
								log.Add("[LEWAT] " + Lang.F("'{0}': tidak ada garis atau bidang yang terbaca dari Revit, jadi dilewati.", nama));
								continue;
							}
							// Model instances are imported into ViewImpor's view and are not
							// limited to that view; only view-specific ones use ThisViewOnly.
							ImportInstance baru = Impor(doc, view ?? ViewImpor(doc), view != null, fileDxf, bingkai, nama, log);
							try
							{
								// Copying the pin state is best effort; a failure leaves the new
								// import unpinned.
								baru.Pinned = ii.Pinned;
							}
							catch
							{
							}
							// Only family documents use Visibility Settings; a non-null key means
							// the original could not be switched off.
							string key = doc.IsFamilyDocument ? Family(ii, baru, nama, log) : null;
							if (key != null)
								keluarga[Util.Eid(ii.Id)] = key;
							if (doc.IsWorkshared)
							{
								try
								{
									Parameter bd = baru.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
									Parameter sd = ii.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
									// In a workshared model the new import takes the original's
									// workset when the parameter is writable.
									if (bd != null && sd != null && !bd.IsReadOnly) bd.Set(sd.AsInteger());
								}
								catch
								{
								}
							}
							// Holds the originals, not the new imports, because the hide or delete
							// step below acts on the originals.
							dibuat.Add(ii);
							entitas += hitung.Jumlah;
							log.Add("[SELESAI] " + Lang.F("'{0}': {1} garis, {2} busur/lingkaran, {3} polyline, {4} bidang segitiga - semuanya layer 0, ByLayer.",
								nama, hitung.Garis, hitung.Busur, hitung.Poli, hitung.Muka));
							if (hitung.Blok > 0)
								log.Add("[INFO] " + Lang.F("'{0}': {1} jala dan benda padat ditulis sebagai blok sendiri-sendiri (tetap layer 0), jadi benda yang bersentuhan tidak dilebur Revit jadi satu - Converter 3D membacanya sama seperti DWG aslinya.", nama, hitung.Blok));
							if (hitung.Lewat > 0)
								log.Add("[INFO] " + Lang.F("'{0}': {1} lengkung atau bidang tidak bisa diurai Revit, jadi tidak ikut.", nama, hitung.Lewat));
						}
						catch (HitungGagal ex)
						{
							// Rethrown so a bad server reply aborts the whole run; the outer catch
							// reports it after the transaction rolls back.
							throw;
						}
						catch (Exception ex)
						{
							log.Add("[PERIKSA] " + Lang.F("'{0}' gagal dijadikan layer 0 ({1}), jadi DWG aslinya dibiarkan.", nama, SchedIO.OneLine(ex.Message)));
						}
					}
					// With nothing converted the transaction is rolled back and the model is
					// untouched.
					if (dibuat.Count == 0)
					{
						t.RollBack();
					}
					else
					{
						// DWG aslinya: disembunyikan, atau kalau diminta dihapus beserta layernya.
						List<Element> sembunyi = hapus ? HapusAsli(doc, dibuat, log) : dibuat;
						// Counts the deleted originals; e.g. 3 converted with 1 failed deletion
						// gives sembunyi = 1 and lepas = 2.
						lepas = dibuat.Count - sembunyi.Count;
						foreach (Element e in sembunyi)
						{
							string pesanK;
							// Family messages matter only for originals still present, so deleted
							// ones skip them.
							if (keluarga.TryGetValue(Util.Eid(e.Id), out pesanK))
								log.Add(pesanK);
						}
						if (sembunyi.Count > 0)
							CmdConvert3D.Sembunyi(doc, sembunyi, log, out int dibatasi);
						if (namaRevit.Count > 0)
							log.Add("[INFO] " + Lang.F("{0} peringatan Revit dijawab sendiri supaya tidak menyela: {1}", namaRevit.Count, string.Join(" ", namaRevit.ToArray())));
						// If Revit refuses the commit, the counts are reset so the summary reports
						// no change.
						if (t.Commit() != TransactionStatus.Committed)
						{
							log.Add("[PERIKSA] " + Lang.T("Revit membatalkan pekerjaan ini, jadi model tidak berubah."));
							dibuat.Clear();
							lepas = 0;
						}
						else
						{
							Ui.Wrote = true;
						}
					}
				}
			}
			catch (HitungGagal ex)
			{
				// Reached after the using block has disposed the uncommitted transaction, so
				// nothing from this run remains.
				Ui.Error(ex);
				return Result.Cancelled;
			}
			finally
			{
				// The temp folder and its DXF files are removed on every path, and a failed delete
				// is ignored.
				try { Directory.Delete(tmp, true); }
				catch { }
			}

			List<string> bagian = new List<string>();
			// Example: 3 selected, 2 converted, Hapus ticked, 1 deleted gives "1 replaced", "1
			// could not be deleted, so hidden" and "1 not done".
			if (dibuat.Count > 0 && !hapus)
				bagian.Add(Lang.F("{0} DWG kini punya kembaran layer 0 di posisi yang sama ({1} garis dan bidang, warna dan jenis garis ByLayer). DWG aslinya disembunyikan, tidak dihapus.", dibuat.Count, entitas));
			if (lepas > 0)
				bagian.Add(Lang.F("{0} DWG diganti versi layer 0 di posisi yang sama ({1} garis dan bidang, warna dan jenis garis ByLayer). DWG aslinya dihapus beserta layernya.", lepas, entitas));
			if (dibuat.Count > lepas)
			{
				if (hapus)
					bagian.Add(Lang.F("{0} DWG asli tidak bisa dihapus, jadi disembunyikan - lihat baris [PERIKSA] di bawah.", dibuat.Count - lepas));
			}
			// terpilih also counts instances skipped for having no readable geometry, so they
			// appear here as not done.
			if (dibuat.Count < terpilih.Count)
				bagian.Add(Lang.F("{0} DWG belum berhasil - lihat baris [PERIKSA] di bawah.", terpilih.Count - dibuat.Count));
			Ui.ShowLog(JUDUL, string.Join(" ", bagian), log);
			// Succeeded only when at least one instance was converted, even if the commit later
			// failed.
			return dibuat.Count > 0 ? Result.Succeeded : Result.Cancelled;
		}

		// Family: kembarannya ikut Visibility Settings DWG asli, lalu DWG asli dimatikan
		// di Coarse, Medium, dan Fine. Kalau gagal, pesan [PERIKSA]-nya dikembalikan.
		private static string Family(ImportInstance asal, ImportInstance baru, string nama, List<string> log)
		{
			try
			{
				// The copy must take the original's settings before the original is switched off,
				// or it would copy an all-off state.
				baru.SetVisibility(asal.GetVisibility());
			}
			catch (Exception ex)
			{
				log.Add("[PERIKSA] " + Lang.F("'{0}': Visibility Settings aslinya tidak bisa disalin ke kembarannya ({1}), jadi kembarannya tampil di semua view dan detail level.", nama, SchedIO.OneLine(ex.Message)));
			}
			try
			{
				// A fresh visibility object is read, so the copy above keeps the original's
				// unchanged settings.
				FamilyElementVisibility fev = asal.GetVisibility();
				fev.IsShownInCoarse = false;
				fev.IsShownInMedium = false;
				fev.IsShownInFine = false;
				asal.SetVisibility(fev);
				log.Add("[INFO] " + Lang.F("'{0}': DWG aslinya dimatikan di Visibility Settings (Coarse, Medium, Fine), jadi tidak ikut tampil saat family dimuat ke proyek. Ia tetap ada di family dan bisa dinyalakan lagi di sana.", nama));
				return null;
			}
			catch (Exception ex)
			{
				// Returned instead of logged, so Run can drop it when the original ends up
				// deleted.
				return "[PERIKSA] " + Lang.F("'{0}': DWG aslinya tidak bisa dimatikan di Visibility Settings ({1}), jadi di proyek ia tampil bertumpuk dengan kembarannya. Matikan sendiri: pilih DWG aslinya, Visibility Settings, hapus centang Coarse, Medium, dan Fine.", nama, SchedIO.OneLine(ex.Message));
			}
		}

		// DWG asli dihapus beserta layernya.
		// Layernya dibiarkan kalau masih ada DWG lain dari berkas yang sama.
		private static List<Element> HapusAsli(Document doc, List<Element> asli, List<string> log)
		{
			// Returned to Run as the originals that stay in the model and must be hidden instead.
			List<Element> gagal = new List<Element>();
			Dictionary<long, ElementId> mat = new Dictionary<long, ElementId>();
			Dictionary<long, string> namaMat = new Dictionary<long, string>();
			Dictionary<long, int> jumlah = new Dictionary<long, int>();
			// These maps are keyed by type id, so several deleted originals of one CAD type are
			// cleaned up once, with later entries overwriting earlier ones.
			Dictionary<long, ElementId> katId = new Dictionary<long, ElementId>();
			foreach (Element e in asli)
			{
				string nama = Label(e);
				ElementId tm = e.GetTypeId();
				int n = 0;
				ElementId katDasar = e.Category != null ? e.Category.Id : ElementId.InvalidElementId;
				// The layer count is read before deletion, because the category may disappear with
				// the type.
				try { if (e.Category != null) n = e.Category.SubCategories.Size; }
				catch { }
				try
				{
					// Unpinned first because a pinned element can block deletion; a failure here
					// is ignored.
					try { e.Pinned = false; }
					catch { }
					doc.Delete(e.Id);
					log.Add("[SELESAI] " + Lang.F("'{0}': DWG aslinya dihapus.", nama));
					// A type is recorded only after its instance was actually deleted.
					if (tm != null && tm != ElementId.InvalidElementId)
					{
						long kunci = Util.Eid(tm);
						mat[kunci] = tm;
						namaMat[kunci] = nama;
						jumlah[kunci] = n;
						katId[kunci] = katDasar;
					}
				}
				catch (Exception ex)
				{
					log.Add("[PERIKSA] " + Lang.F("'{0}': DWG aslinya tidak bisa dihapus ({1}), jadi disembunyikan saja.", nama, SchedIO.OneLine(ex.Message)));
					gagal.Add(e);
				}
			}
			foreach (KeyValuePair<long, ElementId> kv in mat)
			{
				string nama = namaMat[kv.Key];
				// Instances still using this type, including ones not selected, keep it alive,
				// since deleting the type would delete them too.
				int salinan = new FilteredElementCollector(doc)
					.OfClass(typeof(ImportInstance))
					.Count(x => x.GetTypeId() == kv.Value);
				if (salinan > 0)
				{
					log.Add("[INFO] " + Lang.F("'{0}': {1} layer-nya tetap ada karena {2} DWG lain dari berkas yang sama masih ada - menghapus layernya berarti ikut menghapus DWG itu.", nama, jumlah[kv.Key], salinan));
					continue;
				}
				try
				{
					// Deleting the CAD type removes the file's entry; its layer category may go
					// with it.
					doc.Delete(kv.Value);
					{
						Category katDWG = null;
						try { katDWG = Category.GetCategory(doc, katId[kv.Key]); }
						catch { }
						// A category that no longer resolves means its layers were deleted along
						// with the type.
						if (katDWG == null)
							log.Add("[SELESAI] " + Lang.F("'{0}': {1} layer-nya ikut dihapus dari Object Styles.", nama, jumlah[kv.Key]));
						else
							Sapu(doc, katDWG, nama, log);
					}
				}
				catch (Exception ex)
				{
					// One message per type, whether the type itself or the category lookup failed.
					log.Add("[PERIKSA] " + Lang.F("'{0}': layernya tidak bisa dihapus ({1}) - hapus lewat Manage, Purge Unused.", nama, SchedIO.OneLine(ex.Message)));
				}
			}
			return gagal;
		}

		private static void Sapu(Document doc, Category k, string nama, List<string> log)
		{
			// Layer yang masih dipakai DWG mana pun di dokumen ini dibiarkan, begitu pula layer 0.
			HashSet<long> pakai = new HashSet<long>();
			// Layers used by any remaining import in the document are gathered first, including
			// geometry nested in blocks.
			foreach (ImportInstance ii in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>())
			{
				Options q = new Options();
				// View-specific imports only return geometry when the Options name their owner
				// view.
				if (ii.ViewSpecific) q.View = doc.GetElement(ii.OwnerViewId) as View;
				try { Gaya(doc, ii.get_Geometry(q), pakai); }
				catch { }
			}
			List<string> dihapus = new List<string>(), tertahan = new List<string>();
			List<Category> sapu = new List<Category>();
			// Layer "0" and layers still in use are kept; the list is built before deleting, so
			// the collection is not changed while it is walked.
			foreach (Category c in k.SubCategories)
				if (c.Name != "0" && !pakai.Contains(Util.Eid(c.Id)))
					sapu.Add(c);
			foreach (Category c in sapu)
			{
				string nm = c.Name;
				try
				{
					// Each layer is deleted on its own, so one refusal does not stop the rest.
					doc.Delete(c.Id);
					dihapus.Add(nm);
				}
				catch (Exception ex) { tertahan.Add(nm + " (" + SchedIO.OneLine(ex.Message) + ")"); }
			}
			if (dihapus.Count > 0)
				log.Add("[SELESAI] " + Lang.F("'{0}': {1} layer-nya ikut dihapus dari Object Styles ({2}).", nama, dihapus.Count, string.Join(", ", dihapus.ToArray())));
			if (tertahan.Count > 0)
				log.Add("[PERIKSA] " + Lang.F("'{0}': layernya tidak bisa dihapus ({1}) - hapus lewat Manage, Purge Unused.", nama, string.Join("; ", tertahan.ToArray())));
		}

		private static void Gaya(Document doc, GeometryElement ge, HashSet<long> pakai)
		{
			if (ge == null) return;
			foreach (GeometryObject o in ge)
			{
				// A style that cannot be resolved or has no category adds nothing.
				GraphicsStyle gs = o.GraphicsStyleId != ElementId.InvalidElementId ? doc.GetElement(o.GraphicsStyleId) as GraphicsStyle : null;
				if (gs != null && gs.GraphicsStyleCategory != null)
					pakai.Add(Util.Eid(gs.GraphicsStyleCategory.Id));
				GeometryInstance gi = o as GeometryInstance;
				// Recurses into symbol geometry without a depth limit, unlike Ambil.
				if (gi != null)
					Gaya(doc, gi.GetSymbolGeometry(), pakai);
			}
		}

		private static string Label(Element e)
		{
			try
			{
				// Prefers the CAD type name; an empty name falls back to category name plus id,
				// and any exception to the id alone.
				CADLinkType cad = e.Document.GetElement(e.GetTypeId()) as CADLinkType;
				if (cad != null && cad.Name.Length > 0) return cad.Name;
				return (e.Category != null ? e.Category.Name : "DWG") + " " + Util.EidText(e.Id);
			}
			catch
			{
				return Util.EidText(e.Id);
			}
		}

		// Transform orientasi view: XYZ dunia = origin + right*U + up*V + arah view*W.
		// Tanpa view: identitas.
		internal static Transform Bingkai(View v)
		{
			// Example: a plan with origin (10,0,0), right X, up Y and view direction Z; its
			// inverse maps world (12,3,0) to (2,3,0).
			Transform t = Transform.Identity;
			if (v == null) return t;
			t.Origin = v.Origin;
			t.BasisX = v.RightDirection;
			t.BasisY = v.UpDirection;
			t.BasisZ = v.ViewDirection;
			return t;
		}

		private static void Tulis(ImportInstance ii, View v, Transform inv, string jalur, Layer0.Hitung h)
		{
			Options o = new Options();
			// References and invisible objects are not needed, since only drawable shapes are
			// sent.
			o.ComputeReferences = false;
			o.IncludeNonVisibleObjects = false;
			// With a view, geometry is as shown there; without one, Fine detail gives the most
			// complete model geometry.
			if (v != null) o.View = v;
			else o.DetailLevel = ViewDetailLevel.Fine;
			List<Dictionary<string, object>> sg = new List<Dictionary<string, object>>();
			List<List<Dictionary<string, object>>> blok = new List<List<Dictionary<string, object>>>();
			// Separate blocks are used only for model instances (no view); in a view, meshes and
			// solids go into the flat list.
			Ambil(ii.get_Geometry(o), inv, v == null ? blok : null, sg, h, 0);
			object dj = Akun.Hitung("cad-layer0", new Dictionary<string, object> {
				{ "duaDimensi", v != null }, { "blok", blok }, { "entitas", sg }
			}, 180000);
			// JSON numbers arrive as double, so muka and blok must be doubles and dxf non-empty,
			// or the whole run is aborted with HitungGagal.
			string dxf = Konektor.Json.Get(dj, "dxf") as string;
			object o2 = Konektor.Json.Get(dj, "muka");
			object o3 = Konektor.Json.Get(dj, "blok");
			if (string.IsNullOrEmpty(dxf) || !(o2 is double) || !(o3 is double))
				throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
			h.Muka = (int)(double)o2;
			h.Blok = (int)(double)o3;
			// Written as UTF-8 without a byte order mark.
			File.WriteAllText(jalur, dxf, new System.Text.UTF8Encoding(false));
		}

		// GeometryInstance diurai berulang (paling dalam 8 tingkat). Garis, busur, lengkung,
		// dan polyline masuk ke "sg"; jala dan benda padat di view 3D masing-masing jadi
		// blok sendiri di "blok", di view 2D ikut ke "sg".
		private static void Ambil(GeometryElement ge, Transform inv, List<List<Dictionary<string, object>>> blok, List<Dictionary<string, object>> sg, Layer0.Hitung h, int dalam)
		{
			// Stops silently below eight nested instance levels; deeper content is neither written
			// nor counted.
			if (ge == null || dalam > 8)
				return;
			foreach (GeometryObject g in ge)
			{
				GeometryInstance gg = g as GeometryInstance;
				if (gg != null)
				{
					GeometryElement isi = null;
					// GetInstanceGeometry already applies the instance transform, so only inv is
					// needed; a failure gives null, which the recursive call ignores.
					try { isi = gg.GetInstanceGeometry(); }
					catch { }
					Ambil(isi, inv, blok, sg, h, dalam + 1);
					continue;
				}
				try
				{
					Line ln = g as Line;
					if (ln != null)
					{
						// Unbound lines are skipped without being counted.
						if (!ln.IsBound) continue;
						XYZ a = inv.OfPoint(ln.GetEndPoint(0));
						XYZ b = inv.OfPoint(ln.GetEndPoint(1));
						sg.Add(Entitas("line", a.X, a.Y, a.Z, b.X, b.Y, b.Z));
						h.Garis++;
						continue;
					}
					Arc busur = g as Arc;
					double z = busur != null ? inv.OfVector(busur.Normal).Z : 0;
					// Kept as an arc only if its normal, in view coordinates, lies along ±Z within
					// 1e-9; tilted arcs fall through to tessellation below.
					if (busur != null && Math.Abs(Math.Abs(z) - 1) < 1e-9)
					{
						XYZ pusat = inv.OfPoint(busur.Center);
						if (!busur.IsBound)
							sg.Add(Entitas("circle", pusat.X, pusat.Y, pusat.Z, busur.Radius));
						else
						{
							XYZ aw = inv.OfPoint(busur.GetEndPoint(0)), ak = inv.OfPoint(busur.GetEndPoint(1));
							double sa = Math.Atan2(aw.Y - pusat.Y, aw.X - pusat.X) * 180 / Math.PI;
							double su = Math.Atan2(ak.Y - pusat.Y, ak.X - pusat.X) * 180 / Math.PI;
							// Angles are in degrees and measured counterclockwise about +Z; for a
							// -Z normal the ends are swapped, e.g. start 0° and end 90° become 90°
							// to 0°.
							sg.Add(Entitas("arc", pusat.X, pusat.Y, pusat.Z, busur.Radius, z > 0 ? sa : su, z > 0 ? su : sa));
						}
						h.Busur++;
						continue;
					}
					Curve cv = g as Curve;
					if (cv != null)
					{
						// Any other curve, such as a tilted arc, is tessellated into a polyline.
						Poli(sg, inv, cv.Tessellate(), h);
						continue;
					}
					PolyLine pl = g as PolyLine;
					if (pl != null)
					{
						Poli(sg, inv, pl.GetCoordinates(), h);
						continue;
					}
					Mesh mj = g as Mesh;
					if (mj != null)
					{
						// Jala jadi blok sendiri, satuMuka=false.
						if (mj.NumTriangles == 0) continue;
						// In 3D each mesh gets its own list, which becomes one block; in 2D it
						// goes straight into sg.
						List<Dictionary<string, object>> wadah = blok != null ? new List<Dictionary<string, object>>() : sg;
						Jala(wadah, inv, mj, false);
						if (blok != null && wadah.Count > 0) blok.Add(wadah);
						continue;
					}
					Solid sd = g as Solid;
					// Solids with no faces are skipped without being counted.
					if (sd != null && sd.Faces.Size > 0)
					{
						// Setiap muka solid ditriangulasi sendiri lalu hasilnya digabung
						// jadi satu blok, satuMuka=true.
						List<Dictionary<string, object>> wadah = blok != null ? new List<Dictionary<string, object>>() : sg;
						try
						{
							foreach (Face muka in sd.Faces)
							{
								Mesh mo = null;
								try { mo = muka.Triangulate(); }
								catch { }
								// A face that fails to triangulate is counted in Lewat while the
								// other faces are still written.
								if (mo != null)
									Jala(wadah, inv, mo, true);
								else
									h.Lewat++;
							}
						}
						finally
						{
							// In a finally block, so faces already written still become a block if
							// the loop throws; the outer catch then counts one skip.
							if (blok != null && wadah.Count > 0) blok.Add(wadah);
						}
						continue;
					}
				}
				catch (Exception)
				{
					// Any failure on one object counts once in Lewat and moves on to the next
					// object.
					h.Lewat++;
				}
			}
		}

		private static Dictionary<string, object> Entitas(string jenis, params double[] xyz)
		{
			// xyz is a flat list: six numbers for a line, four for a circle (center and radius),
			// six for an arc (center, radius, two angles).
			return new Dictionary<string, object> { { "jenis", jenis }, { "xyz", xyz } };
		}

		private static double[] Datar(Transform inv, IList<XYZ> p)
		{
			// Three doubles per point in order, e.g. 2 points give 6 values.
			double[] xyz = new double[p.Count * 3];
			for (int i = 0; i < p.Count; i++)
			{
				XYZ t = inv.OfPoint(p[i]);
				xyz[3 * i] = t.X;
				xyz[3 * i + 1] = t.Y;
				xyz[3 * i + 2] = t.Z;
			}
			return xyz;
		}

		private static void Poli(List<Dictionary<string, object>> keluar, Transform inv, IList<XYZ> p, Layer0.Hitung h)
		{
			// Fewer than two points cannot form a polyline and are counted as skipped.
			if (p == null || p.Count < 2)
			{
				h.Lewat++;
				return;
			}
			double[] xyz = Datar(inv, p);
			keluar.Add(Entitas("poly", xyz));
			h.Poli++;
		}

		// Jala: titik-titiknya dikali inv, segitiganya sebagai indeks ke titik-titik itu.
		private static void Jala(List<Dictionary<string, object>> keluar, Transform inv, Mesh m, bool satuMuka)
		{
			int nt = m.NumTriangles;
			if (nt == 0) return;
			// Datar keeps the vertex order, so the triangle indices below still point to the right
			// vertices.
			double[] xyz = Datar(inv, m.Vertices);
			int[] tri = new int[nt * 3];
			for (int i = 0; i < nt; i++)
			{
				MeshTriangle s = m.get_Triangle(i);
				for (int k = 0; k < 3; k++)
					tri[3 * i + k] = (int)s.get_Index(k);
			}
			keluar.Add(new Dictionary<string, object> { { "jenis", "mesh" }, { "xyz", xyz }, { "tri", tri }, { "satuMuka", satuMuka } });
		}

		// DXF di-import ke view, lalu diputar dan digeser sampai sumbu X dan origin-nya
		// sama dengan bingkai. Di satu view, geseran searah arah view diabaikan.
		internal static ImportInstance Impor(Document doc, View v, bool satuView, string dxf, Transform bingkai, string nama, List<string> log)
		{
			if (v == null) throw new InvalidOperationException(Lang.T("tidak ada denah atau view 3D untuk tempat import"));
			DWGImportOptions op = new DWGImportOptions();
			// True only for view-specific sources, so the copy stays in that one view.
			op.ThisViewOnly = satuView;
			op.Placement = ImportPlacement.Centered;
			// Coordinates were taken in Revit's internal feet, so the DXF is read in feet.
			op.Unit = ImportUnit.Foot;
			ElementId id;
			ImportInstance ii = null;
			if (doc.Import(dxf, op, v, out id) && id != null && id != ElementId.InvalidElementId)
				ii = doc.GetElement(id) as ImportInstance;
			if (ii == null) throw new InvalidOperationException(Lang.T("Revit menolak meng-import DXF hasilnya"));
			// Unpinned so it can be rotated and moved; Run copies the original pin state
			// afterwards.
			ii.Pinned = false;
			XYZ poros = bingkai.BasisZ;
			Transform tiba = ii.GetTotalTransform();
			// Angle from the imported X axis to the frame's X axis about the frame's Z; values
			// near 0 or a full turn are treated as no rotation.
			double putar = tiba.BasisX.AngleOnPlaneTo(bingkai.BasisX, poros);
			if (putar > 1e-9 && putar < 2 * Math.PI - 1e-9)
				ElementTransformUtils.RotateElement(doc, id, Line.CreateBound(tiba.Origin, tiba.Origin + poros), putar);
			// The origin is read again after the rotation.
			XYZ kirim = bingkai.Origin - ii.GetTotalTransform().Origin;
			if (satuView)
				kirim -= poros.Multiply(kirim.DotProduct(poros));
			if (kirim.GetLength() > 1e-9)
				ElementTransformUtils.MoveElement(doc, id, kirim);
			if (!satuView)
			{
				double kemiringan = ii.GetTotalTransform().BasisZ.Normalize().DotProduct(bingkai.BasisZ);
				// 0.9999 is the cosine of about 0.8°; any larger tilt of the Z axis is reported.
				if (kemiringan < 0.9999)
					log.Add("[PERIKSA] " + Lang.F("'{0}': hasil import tidak tegak (sumbu Z-nya miring {1} derajat dari aslinya) - periksa letaknya, dan jalankan lagi dari denah atau view 3D.", nama, (Math.Acos(Math.Max(-1.0, Math.Min(1.0, kemiringan))) * 180 / Math.PI).ToString("0", CultureInfo.InvariantCulture)));
			}
			double perbesaran = ii.GetTotalTransform().Scale;
			if (Math.Abs(perbesaran - 1) > 1e-6)
				log.Add("[PERIKSA] " + Lang.F("'{0}': Revit meng-import hasilnya dengan skala {1}, bukan 1 - ukurannya bisa berbeda dari aslinya.", nama, perbesaran.ToString("0.######", CultureInfo.InvariantCulture)));
			return ii;
		}

		// View tempat import: view aktif kalau denah atau 3D, selain itu denah atau view 3D pertama.
		internal static View ViewImpor(Document doc)
		{
			View v = null;
			try { v = doc.ActiveView; }
			catch { }
			// Templates and other view types are passed over; a null result makes Impor throw,
			// which Run logs for that instance.
			if (v != null && !v.IsTemplate && (v is ViewPlan || v is View3D))
				return v;
			foreach (View k in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<View>())
				if (!k.IsTemplate) return k;
			foreach (View k in new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View>())
				if (!k.IsTemplate) return k;
			return null;
		}

		// Hanya DWG (import maupun link) yang bisa dipilih.
		private sealed class SaringCad : ISelectionFilter
		{
			public bool AllowElement(Element e)
			{
				return e is ImportInstance;
			}

			public bool AllowReference(Reference r, XYZ p)
			{
				// No sub-element references are allowed, so only whole elements can be picked.
				return false;
			}
		}
	}
}
