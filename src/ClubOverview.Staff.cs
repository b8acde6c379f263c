/*
 * Builds the lower right part of the club page: a card grid of the club's titles, a staff column,
 * and this season's incoming and outgoing transfers. Each section draws into a fixed Box slot and
 * links its header and rows to matching FM screens. Staff rows are registered in StaffRows, and
 * StaffPopups, run every frame, turns the row under the pointer into a popup. That popup is either
 * FM's own, shown through a near-invisible copy of FM's staff table, or one drawn here from bound
 * probes that StaffLoad creates once per row index. StaffClose and StaffRemoveAll reset the shared
 * popup state.
 */
using BepInEx;
using BepInEx.Logging;
using SI.Bindable;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia
{
	internal static partial class ClubOverview
	{
		// ---------------------------------------------------------------- titles

		private static void Titles(Data d, bool de)
		{
			// The header count is the total number of wins across all titles, not the number of
			// distinct titles.
			var sum = d.Titles.Sum(t => t.Count);
			var slot = Box(836, 580, 440, 370, (de ? "Titel" : "Titles") + (sum > 0 ? " · " + sum : ""));
			HeadLink(slot, de ? "Erfolge" : "Honours", () => FmNav.Item(de ? "Erfolge" : "Honours",
				   new[] { "Honours", "Trophy Cabinet", "Trophies", "Erfolge", "Titel", "Trophäen", "Trophäenschrank" },
				   new[] { "History", "Historie", "Geschichte", "Vereinsgeschichte" }));

			var picked = RankedTitles(d);
			if (picked.Count == 0) { T(slot, de ? "Noch keine Titel – oder FM liefert sie noch." : "No titles yet – or FM is still sending them.", 14, 40, 13, Dim, "r", 412); return; }

			// real trophy pictures out of the game itself, sized to the slab – the name band
			//   below carries the title where no picture loaded
			var grid = El(slot, 14, 36, 412, 320);
			// At most six cards in three columns: card n sits at column n % 3 and row n / 3, so
			// card 4 lands at x 143, y 160.
			for (var n = 0; n < Math.Min(6, picked.Count); n++)
			{
				Title t = picked[n];
				var tier = TitleTier(t);
				int col = n % 3, row = n / 3;
				VisualElement bar;
				var card = CardShell(grid, col * 143, 2 + row * 158, 0.6f, tier, new List<string>(), out bar, quiet: true);

				var well = new VisualElement { pickingMode = PickingMode.Ignore };
				well.style.height = 156; well.style.alignItems = Align.Center;
				var dish = El(well, 40, 112, 130, 34);
				Round(dish, 17); dish.style.backgroundColor = new Color(1f, 0.886f, 0.588f, 0.07f);
				var pic = new VisualElement { pickingMode = PickingMode.Ignore };
				pic.style.width = 160; pic.style.height = 128; pic.style.marginTop = 4;
				Texture2D picture = TrophyPicture(t);
				// With no picture loaded the well stays empty and only the name band below
				// identifies the title.
				if (picture != null) { pic.style.backgroundImage = new StyleBackground(picture); Mode(pic, ScaleMode.ScaleToFit); }
				well.Add(pic);
				var cnt = new Label { text = t.Count + "×", pickingMode = PickingMode.Ignore };
				cnt.AddToClassList("jm-co__t"); cnt.AddToClassList("jm-co--bc");
				cnt.style.position = Position.Absolute; cnt.style.bottom = 0; cnt.style.fontSize = 28;
				cnt.style.color = new Color(0.118f, 0.09f, 0.031f);
				// The count badge takes the first metal colour of the card's tier, so it matches
				// the card frame.
				cnt.style.backgroundColor = CardParts.Metal(CardParts.Tiers[tier]).Item1;
				cnt.style.paddingLeft = cnt.style.paddingRight = 9; Round(cnt, 5);
				cnt.style.unityTextAlign = TextAnchor.MiddleCenter;
				well.Add(cnt);
				card.Add(well);
				CardBand(card, tier, (t.Short.Length > 0 ? t.Short : t.Name), 19);

				// A Last of 0 leaves the label empty but still in place, keeping every card the
				// same height.
				var newest = new Label { text = t.Last > 0 ? (de ? "ZULETZT " : "LAST ") + t.Last : "", pickingMode = PickingMode.Ignore };
				newest.AddToClassList("jm-co__t"); newest.AddToClassList("jm-co--bc");
				newest.style.fontSize = 17; newest.style.color = new Color(0.788f, 0.749f, 0.686f);
				newest.style.unityTextAlign = TextAnchor.MiddleCenter;
				newest.style.marginTop = 6;
				card.Add(newest);

				bar.tooltip = $"{t.Name}: {t.Count}×" + (t.Rep > 0 ? (de ? $" · Ansehen {t.Rep}" : $" · reputation {t.Rep}") : "");
				// The index is copied into a local so the click handler keeps this card's value
				// and not a shared loop variable.
				var idx = t.Index;
				Link(bar, t.Name, () => RowProbe(Honours, idx, "Competition.Name"));
			}
			// Logs once for each combination of club id and number of picked titles.
			if (Logged.Add("titles" + d.Id + picked.Count))
				Plugin.Logger.LogInfo($"Club page: titles by reputation {string.Join(", ", picked.Take(8).Select(t => $"{t.Name} {t.Count}× (reputation {t.Rep}, tier {TitleTier(t)})"))}.");
		}

		/// <summary>
		/// Returns the index of the first JobOrder group with a keyword contained in the lowercased
		/// job. Null, or no match, gives 99, which sorts after every ranked job.
		/// </summary>
		private static int JobRank(string job)
		{
			var j = (job ?? "").ToLowerInvariant();
			for (var n = 0; n < JobOrder.Length; n++) if (JobOrder[n].Any(k => j.Contains(k))) return n;
			return 99;
		}

		private static void StaffBox(Data d, bool de)
		{
			var slot = Box(1286, 580, 300, 370, "Staff" + (d.Staff.Count > 0 ? " · " + d.Staff.Count : ""));
			HeadLink(slot, "Staff", () => FmNav.Item("Staff", new[] { "Staff", "Mitarbeiter", "Betreuerstab", "Personal" }, FirstTeam, new[] { "Team Report", "Teambericht", "Mannschaftsbericht" }));
			// Until FM has sent any staff, a placeholder is shown instead of rows.
			if (d.Staff.Count == 0) { T(slot, de ? "FM liefert den Staff noch …" : "FM is still sending the staff …", 14, 40, 13, Dim, "r", 272); return; }

			// the real order of staff, each ranked job held by one person at most
			var rows = d.Staff.Where(p => p.Id != d.ManagerId).OrderBy(p => JobRank(p.Job)).ThenBy(p => p.Index)
				.GroupBy(p => JobRank(p.Job) < 99 ? JobRank(p.Job).ToString() : "x" + p.Index).Select(g => g.First()).Take(8).ToList();
			// Rows start below the header at y 38 and are 38 high, so the eight allowed rows end
			// at y 342 inside the 370 high box.
			var y = 38f;
			foreach (var p in rows)
			{
				var row = El(slot, 14, y, 272, 38);
				Round(row, 0, 4, 30, FaceOf(p, Staff));
				T(row, "<u>" + p.Name + "</u>", 40, 3, 13.5f, Tx, "sb", 200);
				T(row, p.Job, 40, 19, 11.5f, Mu, "r", 200);
				// A nation of 0 or less means no flag; the flag is pinned near the row's right
				// edge.
				var flag = p.Nation > 0 ? (FmImages.Nation(p.Nation, "jm-co__flag")) : null;
				if (flag != null) { flag.style.position = Position.Absolute; flag.style.left = 250; flag.style.top = 12; flag.style.width = 20; flag.style.height = 13; row.Add(flag); }
				var idx = p.Index;
				Link(row, p.Name, () => RowProbe(Staff, idx, "Name"));
				StaffPreview(row, p);
				y += 38;
			}
		}

		// ---------------------------------------------------------------- transfers

		private static void Transfers(Data d, bool de)
		{
			var slot = Box(1596, 580, 288, 370, "Transfers", de ? "diese Saison" : "this season");
			HeadLink(slot, "Transfers", () => FmNav.Tab("Transfers", new[] { "Transfers", "Transfer" }));
			// Incoming moves are listed first, up to five, then outgoing ones, up to four. Each
			// group has a 20 px header, 27 px rows and 10 px spacing after it.
			var y = 36f;
			foreach (var (list, incoming) in new[] { (d.In, true), (d.Out, false) })
			{
				T(slot, (incoming ? (de ? "ZUGÄNGE · " : "IN · ") : (de ? "ABGÄNGE · " : "OUT · ")) + list.Count, 14, y, 12.5f, Mu, "r", 160);
				y += 20;
				foreach (var move in list.Take(incoming ? 5 : 4))
				{
					var row = El(slot, 14, y, 260, 27);
					Round(row, 0, 1, 24, Face(move.Id, move.Name));
					T(row, "<u>" + move.Name + "</u>", 32, 5, 13, Tx, "r", 156);
					T(row, move.Fee, 186, 5, 13, incoming ? Tx : Mu, "sb", 74, TextAnchor.UpperRight);
					if (move.Club.Length > 0) row.tooltip = (incoming ? (de ? "von " : "from ") : (de ? "zu " : "to ")) + move.Club;
					// The feed and index tell the click handler and the preview which transfer
					// list and row to read.
					var feed = incoming ? TransIn : TransOut;
					var idx = move.Index;
					Link(row, move.Name, () => RowProbe(feed, idx, "Person.Name", "Player.Name", "Name"));
					PersonPreview(row, move.Name, () => TransferPerson(feed, idx), move.Id);
					y += 27;
				}
				// An empty list shows a dash and still takes up vertical space.
				if (list.Count == 0) { T(slot, "–", 14, y, 13, Dim, "r", 0); y += 22; }
				y += 10;
			}
		}

		// -------------------------------------------------------- staff popups

		private static void StaffPreview(VisualElement row, Person p)
		{
			// Only indexes 0 to 59 get a popup; other rows keep a plain link.
			if (row == null || p == null || p.Index < 0 || p.Index >= 60) return;
			// The tooltip is cleared so it cannot overlap the hover popup.
			row.tooltip = "";
			StaffRows.Add(new StaffRow { Row = row, Index = p.Index, Id = p.Id, Nation = p.Nation, Name = p.Name, Job = p.Job });
			Elevens.Add((row, p.Name, 0));
		}

		/// <summary>
		/// If this file exists, FM's staff table is never built. It is only read once, so deleting
		/// it takes effect the next time the cached flag is reset.
		/// </summary>
		private static string StaffTableOffFile => Path.Combine(Paths.BepInExRootPath, "IxveVia", "staff-table-off.txt");

		private static void StaffTableTick()
		{
			// Nothing is built until the host is attached to a panel, and nothing is rebuilt while
			// an earlier table is still attached.
			if (_host == null || _host.panel == null) return;
			if (_staffTable?.panel != null) return;
			// _staffTableOff is a nullable flag: null means the off file has not been checked yet.
			// A failed file check counts as not off.
			if (_staffTableOff == null)
			{
				try { _staffTableOff = File.Exists(StaffTableOffFile); } catch (Exception) { _staffTableOff = false; }
				if (_staffTableOff == true) Plugin.Logger.LogInfo("Club page: FM staff table is off (staff-table-off.txt – delete it to try again).");
			}
			if (_staffTableOff == true) return;
			if (!Templates.Complete(StaffTableTpl))
			{ Once("stafftablewait", "Club page: FM " + StaffTableTpl + " not complete yet – staff with own popup."); return; } // the next tick retries
			HookLog();
			var block = Templates.Instantiate(StaffTableTpl);
			if (block == null)
			{ Once("stafftablenone", "Club page: FM " + StaffTableTpl + " missing – staff with own popup."); _staffTableOff = true; return; }
			var frame = Bind.Remap("team", "club.MainTeam", 1145176088u,
				("Team", "club.MainTeam"), ("reportcontextteam", "club.MainTeam"));
			frame.name = "jm-co-stafftable"; frame.pickingMode = PickingMode.Ignore;
			frame.style.position = Position.Absolute; frame.style.left = 0; frame.style.top = 0;
			frame.style.width = StaffBoxW; frame.style.height = 3200;
			// The opacity is 0.01 rather than hidden, so FM still lays out the table and its popup
			// spots over the staff rows.
			frame.style.visibility = Visibility.Visible; frame.style.opacity = 0.01f;
			block.style.flexGrow = 1;
			frame.Add(block);
			_host.Add(frame);
			_staffTable = frame;
			// The build time lets StaffFmSpot wait 4 seconds before reporting a table without
			// popup spots.
			_staffTableAt = UnityEngine.Time.unscaledTime;
			Bind.Now(frame);
			Once("stafftable", "Club page: FM staff table built in invisibly (FM's own staff popup over the staff rows).");
		}

		/// <summary>Does FM's own staff table offer a popup spot for this name?</summary>
		private static bool StaffFmSpot(string name)
		{
			if (_staffTable?.panel == null) return false;
			// Only popup spots that are attached and lie inside the staff table count. The lookup
			// happens on every call, so a spot that appears later is still found.
			var spots = FmSpots().Where(x => x.Spot.panel != null && Inside(x.Spot, _staffTable)).ToList();
			if (spots.Count > 0) Once("stafftablespots", $"Club page: FM staff table has {spots.Count} popup spots ({string.Join(", ", spots.Take(6).Select(x => x.Name))}).");
			else if (UnityEngine.Time.unscaledTime - _staffTableAt > 4 && Logged.Add("stafftablenospots")) { Plugin.Logger.LogInfo($"Club page: FM staff table without popup spots after 4 s ({StaffBlockRows(_staffTable)} rows, {_staffTable.layout.width:0}×{_staffTable.layout.height:0}) – staff with own popup."); try { TreeDump.WriteSubtree(_staffTable, "stafftable"); } catch (Exception) { } }
			return spots.Any(x => SameName(name, x.Name));
		}

		/// <summary>Probes for one row's facts, created and bound once.</summary>
		private static StaffInfo StaffLoad(int idx)
		{
			var lists = _host == null ? null : Tree.ByName(_host, "jm-lists");
			if (lists == null) return null;
			// A cached entry is reused only while its probes are still attached. Otherwise a fresh
			// StaffInfo replaces it, which also drops any attribute probes it held.
			if (StaffInfos.TryGetValue(idx, out var info) && info.Probes?.panel != null) return info;
			info = new StaffInfo();
			var pre = Staff.Prefix + idx;
			var probes = new VisualElement { name = "jm-co-staff" + idx, pickingMode = PickingMode.Ignore };
			// Probe children follow the order of StaffFacts, so StaffFact can read fact i as child
			// i.
			foreach (var (f, _, _) in StaffFacts) probes.Add(Bind.Probe(pre + "." + f));
			lists.Add(probes);
			Bind.Now(probes);
			info.Probes = probes;
			StaffInfos[idx] = info;
			return info;
		}

		/// <summary>
		/// Returns an empty string when there are no probes or i is past the last child.
		/// </summary>
		private static string StaffFact(StaffInfo info, int i) => info?.Probes != null && i < info.Probes.childCount ? Bind.Value(info.Probes[i]).Trim() : "";

		/// <summary>Probes for one row's attributes and diagnostics, created and bound once.</summary>
		private static void StaffAttrLoad(StaffInfo info, int idx)
		{
			if (info == null || info.Attrs?.panel != null) return;
			var lists = _host == null ? null : Tree.ByName(_host, "jm-lists");
			if (lists == null) return;
			var pre = Staff.Prefix + idx;
			var probes = new VisualElement { name = "jm-co-staffattr" + idx, pickingMode = PickingMode.Ignore };
			// The children are laid out with every key of each StaffAttrs entry in turn, then the
			// StaffDiag keys; readers must index them in this order.
			foreach (var (_, _, _, keys) in StaffAttrs) foreach (var k in keys) probes.Add(Bind.Probe(pre + "." + k));
			foreach (var k in StaffDiag) probes.Add(Bind.Probe(pre + "." + k));
			lists.Add(probes);
			Bind.Now(probes);
			// Checked is reset and the time stored so the new attributes can be inspected afresh
			// once they have bound.
			info.Attrs = probes; info.AttrsAt = Time.unscaledTime; info.Checked = false;
		}

		private static void StaffDrop()
		{
			StaffRows.Clear();
			try { _staffPop?.RemoveFromHierarchy(); } catch (Exception) { }
			_staffPop = null;
			// The hovered row and its key survive while a staff box is open, so the box can find
			// its row again after the list is rebuilt.
			if (_staffBox == null) { _staffOn = null; _staffKey = ""; }
		}

		/// <summary>Tears down everything the staff column fed, at the end of the game.</summary>
		private static void StaffRemoveAll()
		{
			try { _staffTable?.RemoveFromHierarchy(); } catch (Exception) { }
			_staffTable = null;
			StaffRows.Clear(); StaffClose(); StaffInfos.Clear();
		}

		/// <summary>Every frame from the ticker, beside the player popup: the popup of the staff row under the pointer.</summary>
		internal static void StaffPopups()
		{
			if (_layer == null || _canvas == null) return;
			StaffTableTick();
			try
			{
				var now = Time.unscaledTime;
				// Loading is throttled to one missing row every 0.15 s, so the probes of a full
				// column bind over several frames rather than in one.
				if (now >= _staffNextLoad)
				{
					_staffNextLoad = now + 0.15f;
					var under = StaffRows.FirstOrDefault(r => !StaffInfos.TryGetValue(r.Index, out var x) || x.Probes?.panel == null);
					if (under != null) StaffLoad(under.Index);
				}
				// If the rows were redrawn, the hovered entry is swapped for the new row with the
				// same index that is attached.
				if (_staffOn != null && _staffOn.Row.panel == null)
				{
					var again = StaffRows.FirstOrDefault(r => r.Index == _staffOn.Index && r.Row.panel != null);
					if (again != null) _staffOn = again;
				}
				var m = default(Vector2);
				StaffRow hit = null;
				// only react with no modal in front – the staff box's own holder may be the one open modal
				bool clear = Hover.Modal.Count == 0 || (Hover.Modal.Count == 1 && _staffBox?.Holder != null && Hover.Modal[0] == _staffBox.Holder);
				if (clear && MouseInput.InPanel(_layer, out m))
				{
					foreach (var r in StaffRows) if (r.Row.panel != null && r.Row.worldBound.Contains(m)) { hit = r; break; }
					// With the pointer over the open popup, the current row counts as hovered, so
					// moving into the popup keeps it open.
					if (hit == null && _staffOn != null && (_staffBox?.Holder ?? _staffPop)?.panel != null && (_staffBox?.Holder ?? _staffPop).worldBound.Contains(m)) hit = _staffOn;
				}
				if (hit == null) { StaffClose(); return; }
				// When FM's own table has a spot for this name, the drawn popup is closed so FM's
				// popup is shown alone.
				if (StaffFmSpot(hit.Name)) { StaffClose(); Once("stafffm", "Club page: FM's own staff popup over the staff row (first: " + hit.Name + ")."); return; }
				var info = StaffLoad(hit.Index);
				var useBlock = StaffBlockUsable();
				// The key combines row, display mode, whether a face exists, and all fact values.
				// When a probe value arrives later the key changes and the popup is redrawn.
				var key = hit.Index + "|" + useBlock + "|" + (Face(hit.Id, hit.Name) != null) + "|" + StaffKey(info);
				// With an unchanged key and a live popup, only the per-frame step runs.
				if (_staffOn != null && _staffOn.Index == hit.Index && key == _staffKey && (_staffBox?.Holder?.panel != null || _staffPop?.panel != null)) { StaffBoxStep(hit); return; }
				// For the same row with a changed key, the open box keeps its holder and only
				// redraws the head, avoiding a close and reopen flicker.
				var keepHead = _staffOn != null && _staffOn.Index == hit.Index && _staffBox?.Holder?.panel != null;
				if (!keepHead) StaffClose();
				_staffOn = hit; _staffKey = key;
				if (useBlock) { if (!keepHead) StaffBoxOpen(hit, info); else StaffHeadRedraw(hit, info); StaffBoxStep(hit); }
				else
				{
					// The drawn popup is always replaced as a whole.
					try { _staffPop?.RemoveFromHierarchy(); } catch (Exception) { }
					_staffPop = StaffDraw(hit, info);
				}
			}
			catch (Exception e) { if (Logged.Add("staffpop" + e.Message)) Plugin.Logger.LogWarning("Club page, staff popup: " + e); StaffClose(); }
		}

		private static string StaffKey(StaffInfo info)
		{
			if (info == null) return "";
			var sb = new System.Text.StringBuilder();
			// Every fact ends with a separator, so empty facts in different positions still give
			// different keys.
			for (var i = 0; i < StaffFacts.Length; i++) sb.Append(StaffFact(info, i)).Append('|');
			return sb.ToString();
		}

		private static void StaffClose()
		{
			try { _staffPop?.RemoveFromHierarchy(); } catch (Exception) { }
			try { _staffBox?.Holder?.RemoveFromHierarchy(); } catch (Exception) { }
			// The holder has to leave Hover.Modal before _staffBox is cleared; afterwards its
			// reference is gone and it would block hover for good.
			if (_staffBox?.Holder != null) Hover.Modal.Remove(_staffBox.Holder);
			_staffPop = null; _staffBox = null; _staffHead = null; _staffOn = null; _staffKey = "";
		}

	/// <summary>
	/// Accepts values of 1 to 24 characters, except "-", "0", anything starting with "FM." and
	/// "true" or "false" in any case. For example, "FM.Name" and "False" are rejected.
	/// </summary>
	private static bool StaffUsable(string v) => v.Length > 0 && v.Length <= 24 && v != "-" && v != "0" && !v.StartsWith("FM.", StringComparison.Ordinal) && !v.Equals("true", StringComparison.OrdinalIgnoreCase) && !v.Equals("false", StringComparison.OrdinalIgnoreCase);
	}
}
