/*
 * Builds and drives an in-game hotkey bar made of Virindi HUD views: a main bar with one to three
 * rows of 13 hot icons, laid out horizontally or vertically, plus a separate configuration window.
 * Per-character options arrive as a string through SetCharOptions, which parses them, rebuilds
 * both views and applies the spellbar setting; the window buttons and checkboxes write changes
 * back into the same option map and save them through ConfigManager. The bar also tracks a current
 * page and a keyboard selection cursor, which the static Hotkey dispatcher moves and fires. Clicks
 * and selections end in HotkeyManager.FireHotkey. All static entry points work through _Instance,
 * the first PageManager constructed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Linq;

using System.Data.SQLite;
using System.Drawing;

using VirindiViewService.Controls;

using VirindiViewService;


namespace Defective {
	/// <summary>
	/// Single instance reached through static members; _Instance is set by the first constructor
	/// call and cleared in Shutdown, so static calls only work between those two points.
	/// </summary>
	public class PageManager {
		private static PageManager _Instance;
		
		private HudView _Config;
		private HudFixedLayout _clayout;
		private HudCheckBox _cbSBVis;
		private HudCheckBox _cbHK;
		private HudView _MainBar;
		/// <summary>
		/// Which extra rows are shown: MainOnly gives 1 row, WithCtrl and WithShift give 2, AllBars
		/// gives 3. The member names are persisted through ToString under "BarState", so renaming
		/// one stops saved values from matching.
		/// </summary>
		private enum BarState { MainOnly = 0, WithCtrl = 1, WithShift = 2, AllBars = 3 }
		private BarState _bar;
		private HudView.cUserWindowButton _Rotate;
		private HudView.cUserWindowButton _BarCtrl;
		private HudView.cUserWindowButton _BarShift;
		private HudView.cUserWindowButton _Help;
		
		/// <summary>
		/// Selection column, an index into _lstHks from 0 to 12; -1 means nothing is selected.
		/// </summary>
		private int _selx;
		/// <summary>
		/// Selection row number from 1 to 3, where 1 is the plain-key row, 2 the first modifier row
		/// and 3 the Shift row.
		/// </summary>
		private int _sely;
		
		/// <summary>
		/// Current page; PageUp and PageDown keep it in 1..14, wrapping at both ends.
		/// </summary>
		private int _page;
		private int _rows;
		
		private bool _vertical;
		
		private ACImage _ImgHelp;
		private ACImage _ImgHVToggle;
		private ACImage _ImgChaosFlake;
		private ACImage _ImgCtrlVisExpand;
		private ACImage _ImgCtrlVisContract;
		private ACImage _ImgShiftVisExpand;
		private ACImage _ImgShiftVisContract;
		
		private HudPageSwitch _pager;
		private HudFixedLayout _layout;
		
		/// <summary>
		/// The 13 key names that form each row; a name's index is its column, and SelStr relies on
		/// this same order to map a column back to a key.
		/// </summary>
		private List<string> _lstHks;
		/// <summary>
		/// Maps each icon control back to its hotkey string so _Icon_Click can tell which icon was
		/// clicked.
		/// </summary>
		private Dictionary<object, string> _rev;
		/// <summary>
		/// Per-character options as strings; keys read or written here are Rotate, BarState,
		/// HotkeysDisabled and SBVis.
		/// </summary>
		private Dictionary<string, string> _options;
		
		
		/// <summary>
		/// Hotkey string to icon for the current bar; _xsel and _ysel record each hotkey's column
		/// and row. All three are recreated on every rebuild.
		/// </summary>
		private Dictionary<string, HudHotIcon> _icons;
		private Dictionary<string, int> _xsel;
		private Dictionary<string, int> _ysel;
		
		/// <summary>
		/// Only loads the embedded images and sets defaults; no view exists until BuildMainView
		/// runs.
		/// </summary>
		public PageManager() {
			if(_Instance == null)
				_Instance = this;
			_selx = -1;
			_sely = 1;
			_page = 1;
			_rows = 0;
			
			_lstHks = new List<string>();
			
			_lstHks.Add("`");
			_lstHks.Add("1");
			_lstHks.Add("2");
			_lstHks.Add("3");
			_lstHks.Add("4");
			_lstHks.Add("5");
			_lstHks.Add("6");
			_lstHks.Add("7");
			_lstHks.Add("8");
			_lstHks.Add("9");
			_lstHks.Add("0");
			_lstHks.Add("-");
			_lstHks.Add("=");
			
			// Each embedded PNG is read into a Bitmap and wrapped in an ACImage; the using blocks
			// dispose the stream and bitmap once the ACImage has been created.
			using(Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.Chaosflake.png")) {
				using(Bitmap bitmap = new Bitmap(stream)) {
					_ImgChaosFlake = new ACImage(bitmap);
				}
			}
			
			using(Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.Rotate.png")) {
				using(Bitmap bitmap = new Bitmap(stream)) {
					_ImgHVToggle = new ACImage(bitmap);
				}
			}
			
			using(Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.CtrlExpand.png")) {
				using(Bitmap bitmap = new Bitmap(stream)) {
					_ImgCtrlVisExpand = new ACImage(bitmap);
				}
			}
			
			using(Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.CtrlContract.png")) {
				using(Bitmap bitmap = new Bitmap(stream)) {
					_ImgCtrlVisContract = new ACImage(bitmap);
				}
			}
			
			using(Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.ShiftExpand.png")) {
				using(Bitmap bitmap = new Bitmap(stream)) {
					_ImgShiftVisExpand = new ACImage(bitmap);
				}
			}
			
			using(Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.ShiftContract.png")) {
				using(Bitmap bitmap = new Bitmap(stream)) {
					_ImgShiftVisContract = new ACImage(bitmap);
				}
			}
			
			using(Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Defective.Help.png")) {
				using(Bitmap bitmap = new Bitmap(stream)) {
					_ImgHelp = new ACImage(bitmap);
				}
			}
			
			_bar = BarState.MainOnly;
			_vertical = false;
		}
		
		/// <summary>
		/// Only subscribes to login; the bar itself is built later by SetCharOptions.
		/// </summary>
		public void Startup() {
			Decal.Adapter.CoreManager.Current.CharacterFilter.LoginComplete += new EventHandler(_CF_LoginComplete);
			return;
		}
		public void Shutdown() {
			_Instance = null;
			if(_MainBar != null)
				_MainBar.Dispose();
			if(_Config != null)
				_Config.Dispose();
			// Removing a freshly created delegate still detaches the earlier handler, because
			// delegates compare equal when their target and method match.
			Decal.Adapter.CoreManager.Current.CharacterFilter.LoginComplete -= new EventHandler(_CF_LoginComplete);
			return;
		}
		
		void _CF_LoginComplete(object sender, EventArgs e) {
			Redraw();
		}
		
		/// <summary>
		/// Tears down and recreates the whole bar. Saved options can only set state here: a missing
		/// or non-"True" Rotate leaves _vertical as it already is.
		/// </summary>
		private void BuildMainView() {
			try {
				if(_MainBar != null)
					_MainBar.Dispose();
				
				if(_options != null) {
					if(_options.ContainsKey("Rotate")) {
						// true.ToString() is "True", the same text _Rotate_Hit stores.
						if(_options["Rotate"].Equals(true.ToString())) {
							_vertical = true;
						}
					}
					
					if(_options.ContainsKey("BarState")) {
						if(BarState.MainOnly.ToString().Equals(_options["BarState"])) {
							_bar = BarState.MainOnly;
							
						} else if(BarState.WithCtrl.ToString().Equals(_options["BarState"])) {
							_bar = BarState.WithCtrl;
							
						} else if(BarState.WithShift.ToString().Equals(_options["BarState"])) {
							_bar = BarState.WithShift;
							
						} else if(BarState.AllBars.ToString().Equals(_options["BarState"])) {
							_bar = BarState.AllBars;
						}
					}
				} else {
					// An empty map lets the button and checkbox handlers write options even when
					// none were loaded.
					_options = new Dictionary<string, string>();
				}
				
				// Every cell is 32 pixels; 448 = 14 cells, the pager plus 13 keys. Vertical is 3
				// columns (96) by 448; horizontal height follows the rows, e.g. AllBars gives 3 *
				// 32 = 96.
				int height = 32;
				int width = 448;
				string name = "[Defective]";
				switch(_bar) {
					case BarState.MainOnly:
						_rows = 1;
						break;
					case BarState.WithCtrl:
						_rows = 2;
						break;
					case BarState.WithShift:
						_rows = 2;
						break;
					case BarState.AllBars:
						_rows = 3;
						break;
				}
				
				if(_vertical) {
					name = "D";
					height = 448;
					width = 96;
				} else {
					height = _rows * 32;
				}
				
				_MainBar = new HudView(name, width, height, _ImgChaosFlake.Clone());
				
				// The window buttons belong to the new _MainBar, so they and their Hit handlers
				// are recreated on each rebuild.
				_Rotate = _MainBar.CreateWindowButton(_ImgHVToggle.Clone(), _ImgHVToggle.Clone(), 5);
				_Rotate.FriendlyName = "Rotate Bars";
				_Rotate.ShowInBar = true;
				_Rotate.ShowInMenu = true;
				
				_Rotate.Hit += new EventHandler(_Rotate_Hit);
				
				// The Ctrl button shows the contract image while the Ctrl row is visible and the
				// expand image otherwise; the Shift button below follows the same rule.
				if(_bar == BarState.WithCtrl || _bar == BarState.AllBars) {
					_BarCtrl = _MainBar.CreateWindowButton(_ImgCtrlVisContract.Clone(), _ImgCtrlVisContract.Clone(), 2);
					_BarCtrl.FriendlyName = "Bar Contract (Ctrl)";
				} else {
					_BarCtrl = _MainBar.CreateWindowButton(_ImgCtrlVisExpand.Clone(), _ImgCtrlVisExpand.Clone(), 2);
					_BarCtrl.FriendlyName = "Bar Expand (Ctrl)";
				}
				_BarCtrl.ShowInBar = true;
				_BarCtrl.ShowInMenu = true;
				
				_BarCtrl.Hit += new EventHandler(_CtrlVis_Hit);
				
				if(_bar == BarState.WithShift || _bar == BarState.AllBars) {
					_BarShift = _MainBar.CreateWindowButton(_ImgShiftVisContract.Clone(), _ImgShiftVisContract.Clone(), 3);
					_BarShift.FriendlyName = "Bar Contract (Shift)";
				} else {
					_BarShift = _MainBar.CreateWindowButton(_ImgShiftVisExpand.Clone(), _ImgShiftVisExpand.Clone(), 3);
					_BarShift.FriendlyName = "Bar Expand (Shift)";
				}
				_BarShift.ShowInBar = true;
				_BarShift.ShowInMenu = true;
				
				_BarShift.Hit += new EventHandler(_ShiftVis_Hit);
				
				_Help = _MainBar.CreateWindowButton(_ImgHelp.Clone(), _ImgHelp.Clone(), 6);
				_Help.FriendlyName = "Help";
				_Help.ShowInBar = true;
				_Help.ShowInMenu = true;
				
				_Help.Hit += new EventHandler(_Help_Hit);
				
				
				_layout = new HudFixedLayout();
				_MainBar.Controls.HeadControl = _layout;
				_layout.Image = new ACImage(Color.Transparent);
				
				_rev = new Dictionary<object, string>();
				_xsel = new Dictionary<string, int>();
				_ysel = new Dictionary<string, int>();
				_icons = new Dictionary<string, HudHotIcon>();
				
				// Created with the stored _page so the current page survives a rebuild.
				_pager = new HudPageSwitch(_page);
				_pager.PageSwitched += new PageSwitchEventHandler(_PageSwitched);
				if(_vertical) {
					_layout.AddControl(_pager, new Rectangle(64, 0, 32, 32));
				} else {
					// The pager sits at the left of the bottom row; with 3 rows its top is (3 - 1)
					// * 32 = 64.
					_layout.AddControl(_pager, new Rectangle(0, (_rows - 1) * 32, 32, 32));
				}
				
				int y;
				string hk;
				HudHotIcon hot;
				// Plain-key row. Horizontally, column y starts at x = y * 32 + 32, so "=" at index
				// 12 starts at 416 and ends at 448; vertically it fills the rightmost column (x =
				// 64) below the pager.
				for(y = 0; y < _lstHks.Count; y++) {
					hk = _lstHks[y];
					
					hot = new HudHotIcon();
					hot.Click += new EventHandler(_Icon_Click);
					_rev[hot] = hk;
					_icons[hk] = hot;
					_xsel[hk] = y;
					_ysel[hk] = 1;
					
					if(_vertical) {
						_layout.AddControl(hot, new Rectangle(64, y * 32 + 32, 32, 32));
					} else {
						_layout.AddControl(hot, new Rectangle(y * 32 + 32, (_rows - 1) * 32, 32, 32));
					}
					
					hot.Hotkey = hk;
				}
				
				// Second row, placed one row above the plain keys (vertically, one column to the
				// left). It uses the "S+" prefix only for WithShift and "C+" for WithCtrl and
				// AllBars, matching SelStr.
				if(_rows > 1) {
					int i;
					string key, key2;
					HudHotIcon hot2;
					
					for(i = 0; i < _lstHks.Count; i++) {
						key = _lstHks[i];
						if(_bar == BarState.WithShift) {
							key2 = "S+" + key;
						} else {
							key2 = "C+" + key;
						}
						
						hot2 = new HudHotIcon();
						hot2.Click += new EventHandler(_Icon_Click);
						_rev[hot2] = key2;
						_icons[key2] = hot2;
						_xsel[key2] = i;
						_ysel[key2] = 2;
						
						if(_vertical) {
							_layout.AddControl(hot2, new Rectangle(32, i * 32 + 32, 32, 32));
						} else {
							_layout.AddControl(hot2, new Rectangle(i * 32 + 32, (_rows - 2) * 32, 32, 32));
						}
						hot2.Hotkey = key2;
					}
					
					// Third row appears only for AllBars: Shift keys at the top (y = 0) or
					// leftmost column, giving Shift, Ctrl, plain from top to bottom.
					if(_rows > 2) {
						for(i = 0; i < _lstHks.Count; i++) {
							key = _lstHks[i];
							key2 = "S+" + key;
							
							HudHotIcon icon = new HudHotIcon();
							icon.Click += new EventHandler(_Icon_Click);
							_rev[icon] = key2;
							_icons[key2] = icon;
							_xsel[key2] = i;
							_ysel[key2] = 3;
							
							if(_vertical) {
								_layout.AddControl(icon, new Rectangle(0, i * 32 + 32, 32, 32));
							} else {
								_layout.AddControl(icon, new Rectangle(i * 32 + 32, 0, 32, 32));
							}
							icon.Hotkey = key2;
						}
					}
				}
				
				for(int i = 1; i < 15; i++) {
					// For pages 1 to 14 of the current character, registers the "`" key with a
					// PeaceToggler action marked readonly.
					ActionManager.Add(Decal.Adapter.CoreManager.Current.CharacterFilter.Id, i, @"`", typeof(PeaceToggler).ToString(), "readonly=true;", "");
				}
				
				_MainBar.GhostStickyRight = true;
				_MainBar.GhostStickyBottom = true;
				
				_MainBar.UserAlphaChangeable = false;
				_MainBar.UserClickThroughable = false;
				_MainBar.UserResizeable = false;
				
				// Saved window settings are loaded after the user-change flags are set and before
				// the bar is shown.
				_MainBar.LoadUserSettings();
				_MainBar.Visible = true;
				
				BuildIcons();
				
			} catch (Exception ex) {
				DefectiveCore.PluginHost.Actions.AddChatText("Defective could not build its bar: " + ex.Message, 12);
			}
		}
		
		/// <summary>
		/// Recreates the config window. The checkbox Change handlers are attached only after the
		/// initial Checked values are set from options, so those assignments cannot invoke them.
		/// </summary>
		private void BuildConfigView() {
			try {
				if(_Config != null)
					_Config.Dispose();
				_Config = new HudView("Defective Config", 300, 300, new ACImage(8041));
				_Config.Location = new Point(200, 200);
				
				_clayout = new HudFixedLayout();
				_Config.Controls.HeadControl = _clayout;
				_clayout.Image = new ACImage(Color.Transparent);
				
				HudStaticText _text = new HudStaticText();
				_clayout.AddControl(_text, new Rectangle(0, 0, 250, 30));
				_text.Text = "Defective Configuration Options";
				
				_cbHK = new HudCheckBox();
				_clayout.AddControl(_cbHK, new Rectangle(0, 35, 250, 14));
				_cbHK.Text = "Enable Hotkeys";
				_cbHK.Checked = true;
				
				_cbSBVis = new HudCheckBox();
				_clayout.AddControl(_cbSBVis, new Rectangle(0, 50, 250, 14));
				_cbSBVis.Text = "Prevent Spellbar Panel from Opening";
				
				HudButton _button = new HudButton();
				_clayout.AddControl(_button, new Rectangle(5, 145, 250, 50));
				_button.Text = "Clear Saved Options (This Character)";
				_button.Hit += new EventHandler(_ClearSavedOptions);
				
				HudButton _button2 = new HudButton();
				_clayout.AddControl(_button2, new Rectangle(5, 200, 250, 50));
				_button2.Text = "Clear Saved Options (All Characters)";
				_button2.Hit += new EventHandler(_WipeDB);
				
				// Both options are stored as the inverse of their box: HotkeysDisabled "True"
				// clears Enable Hotkeys, and SBVis "False" ticks the spellbar-prevention box.
				if(_options != null) {
					if(_options.ContainsKey("HotkeysDisabled")) {
						if(_options["HotkeysDisabled"].Equals(true.ToString())) {
							_cbHK.Checked = false;
						}
					}
					if(_options.ContainsKey("SBVis")) {
						if(_options["SBVis"].Equals(false.ToString())) {
							_cbSBVis.Checked = true;
						}
					}
				}
				
				_cbHK.Change += new EventHandler(_cbHK_Change);
				_cbSBVis.Change += new EventHandler(_cbSBVis_Change);
				
				_Config.LoadUserSettings();
			} catch(Exception ex) {
				DefectiveCore.PluginHost.Actions.AddChatText("Defective could not build its config window: " + ex.Message, 12);
			}
		}
		
		private void _ClearSavedOptions(object sender, EventArgs e) {
			ConfigManager.WipeAllCharInfo();
		}
		private void _WipeDB(object sender, EventArgs e) {
			ConfigManager.WipeDB();
		}
		private void _cbHK_Change(object sender, EventArgs e) {
			HotkeyManager.Instance.SetHKEnabled(_cbHK.Checked);
			// Stored negated so the option means "disabled".
			_options["HotkeysDisabled"] = (!_cbHK.Checked).ToString();
			ConfigManager.SaveCharOptions();
		}
		
		private void _cbSBVis_Change(object sender, EventArgs e) {
			// Leaves magic combat mode for peace before changing spellbar visibility.
			if(DefectiveCore.PluginHost.Actions.CombatMode == Decal.Adapter.Wrappers.CombatState.Magic)
				DefectiveCore.PluginHost.Actions.SetCombatMode(Decal.Adapter.Wrappers.CombatState.Peace);
			
			_options["SBVis"] = (!_cbSBVis.Checked).ToString();
			DragHooker.DragHooker.SBVis(!_cbSBVis.Checked);
			ConfigManager.SaveCharOptions();
		}
		
		/// <summary>
		/// Raised by the pager control itself; records its page and redraws the icons.
		/// </summary>
		private void _PageSwitched(object sender, PageSwitchEventArgs e) {
			_page = e.Page;
			BuildIcons();
		}
		
		private void _Help_Hit(object sender, EventArgs e) {
			DefectiveCore.PluginHost.Actions.AddChatText("Defective help is not currently available. Sorry!", 12);
		}
		
		private void _Icon_Click(object sender, EventArgs e) {
			// Icons from before a rebuild are not in the new _rev, so their clicks do nothing.
			if(_rev.ContainsKey(sender)) {
				HotkeyManager.Instance.FireHotkey(_rev[sender]);
			}
		}
		
		private void BuildIcons() {
			foreach(KeyValuePair<string, HudHotIcon> entry in _icons) {
				entry.Value.Redraw();
			}
		}
		
		/// <summary>
		/// Saves the new orientation before rebuilding so BuildMainView reads it back.
		/// </summary>
		private void _Rotate_Hit(object sender, EventArgs e) {
			_vertical = !_vertical;
			_options["Rotate"] = _vertical.ToString();
			ConfigManager.SaveCharOptions();
			BuildMainView();
		}
		
		/// <summary>
		/// Flips only the Ctrl row and keeps the Shift row: MainOnly and WithCtrl swap, and
		/// WithShift and AllBars swap.
		/// </summary>
		private void _CtrlVis_Hit(object sender, EventArgs e) {
			switch(_bar) {
				case BarState.MainOnly:
					_bar = BarState.WithCtrl;
					break;

				case BarState.WithCtrl:
					_bar = BarState.MainOnly;
					break;

				case BarState.WithShift:
					_bar = BarState.AllBars;
					break;

				case BarState.AllBars:
					_bar = BarState.WithShift;
					break;
			}
			
			_options["BarState"] = _bar.ToString();
			ConfigManager.SaveCharOptions();
			BuildMainView();
		}
		
		/// <summary>
		/// Flips only the Shift row: MainOnly and WithShift swap, and WithCtrl and AllBars swap.
		/// </summary>
		private void _ShiftVis_Hit(object sender, EventArgs e) {
			switch(_bar) {
				case BarState.MainOnly:
					_bar = BarState.WithShift;
					break;

				case BarState.WithCtrl:
					_bar = BarState.AllBars;
					break;

				case BarState.WithShift:
					_bar = BarState.MainOnly;
					break;

				case BarState.AllBars:
					_bar = BarState.WithCtrl;
					break;
			}
			
			_options["BarState"] = _bar.ToString();
			ConfigManager.SaveCharOptions();
			BuildMainView();
		}
		
		/// <summary>
		/// Sets the page with no range check and tells the pager to match.
		/// </summary>
		public void SetPage(int page) {
			_page = page;
			_pager.SetPage(page);
			BuildIcons();
		}
		
		/// <summary>
		/// Wraps 14 to 1; the pager control is stepped as well so both stay in step.
		/// </summary>
		public void PageUp() {
			if(_page < 14) {
				_page++;
			} else {
				_page = 1;
			}
			_pager.PageUp();
			BuildIcons();
		}
		
		public void PageDown() {
			if(_page > 1) {
				_page--;
			} else {
				_page = 14;
			}
			_pager.PageDown();
			BuildIcons();
		}
		
		/// <summary>
		/// Turns a column and row into a hotkey name, e.g. (0, 3) gives "S+`". Returns null when
		/// nothing is selected or the row is not 1 to 3; a column outside the list throws inside
		/// the try and also yields null.
		/// </summary>
		private string SelStr(int x, int y) {
			try {
				if(_selx == -1)
					return null;
				if(y == 1) {
					return _lstHks[x];
				} else if(y == 2) {
					if(_bar == BarState.WithShift) {
						return "S+" + _lstHks[x];
					}
					return "C+" + _lstHks[x];
				} else if (y == 3) {
					return "S+" + _lstHks[x];
				}
			} catch(Exception) { }
			return null;
		}
		
		/// <summary>
		/// Clears every highlight, then highlights the chosen icon if that key exists on the
		/// current bar.
		/// </summary>
		public void SetSelection(int x, int y) {
			foreach(KeyValuePair<string, HudHotIcon> entry in _icons) {
				entry.Value.Highlighted = false;
			}
			_selx = x;
			_sely = y;
			string sel = SelStr(x, y);
			if(sel != null && _icons.ContainsKey(sel)) {
				_icons[sel].Highlighted = true;
			}
		}
		
		/// <summary>
		/// Vertically the 13 keys run top to bottom, so up steps the column back, wrapping 0 to 12
		/// and starting at 12 on row 1 when nothing is selected. Horizontally row 1 is lowest, so
		/// up raises the row and wraps, e.g. with 2 rows, 2 becomes 1.
		/// </summary>
		public void SelUp() {
			string before = SelStr(_selx, _sely);
			if(before != null && _icons.ContainsKey(SelStr(_selx, _sely))) {
				_icons[before].Highlighted = false;
			}
			
			if(_vertical) {
				if(_selx == -1) {
					_selx = 12;
					_sely = 1;
				}
				else if(_selx == 0) {
					_selx = 12;
				} else {
					_selx--;
				}
			} else {
				if(_rows > _sely) {
					_sely++;
				} else if(_rows == _sely) {
					_sely = 1;
				}
			}
			
			string str = SelStr(_selx, _sely);
			if(str != null && _icons.ContainsKey(SelStr(_selx, _sely))) {
				_icons[str].Highlighted = true;
			}
		}
		
		/// <summary>
		/// Mirror of SelUp: vertically the column steps forward, wrapping 12 to 0 and starting at
		/// 0; horizontally the row drops, wrapping 1 to _rows.
		/// </summary>
		public void SelDown() {
			string before = SelStr(_selx, _sely);
			if(before != null && _icons.ContainsKey(SelStr(_selx, _sely))) {
				_icons[before].Highlighted = false;
			}
			
			if(_vertical) {
				if(_selx == -1) {
					_selx = 0;
					_sely = 1;
				}
				else if(_selx == 12) {
					_selx = 0;
				} else {
					_selx++;
				}
			} else {
				if(_sely == 1) {
					_sely = _rows;
				} else {
					_sely--;
				}
			}
			
			string str = SelStr(_selx, _sely);
			if(str != null && _icons.ContainsKey(SelStr(_selx, _sely))) {
				_icons[str].Highlighted = true;
			}
		}
		
		/// <summary>
		/// Vertically the rows are columns with row 1 rightmost, so left raises the row and wraps;
		/// horizontally the column steps back, wrapping 0 to 12.
		/// </summary>
		public void SelLeft(){
			string before = SelStr(_selx, _sely);
			if(before != null && _icons.ContainsKey(SelStr(_selx, _sely))) {
				_icons[before].Highlighted = false;
			}
			
			if(_vertical) {
				if(_rows > _sely) {
					_sely++;
				} else if(_rows == _sely) {
					_sely = 1;
				}
			} else {
				if(_selx == -1) {
					_selx = 12;
					_sely = 1;
				}
				else if(_selx == 0) {
					_selx = 12;
				} else {
					_selx--;
				}
			}
			
			string str = SelStr(_selx, _sely);
			if(str != null && _icons.ContainsKey(SelStr(_selx, _sely))) {
				_icons[str].Highlighted = true;
			}
		}
		
		/// <summary>
		/// Mirror of SelLeft: vertically the row drops and wraps to _rows; horizontally the column
		/// steps forward, wrapping 12 to 0.
		/// </summary>
		public void SelRight(){
			string before = SelStr(_selx, _sely);
			if(before != null && _icons.ContainsKey(SelStr(_selx, _sely))) {
				_icons[before].Highlighted = false;
			}
			
			if(_vertical) {
				if(_sely == 1) {
					_sely = _rows;
				} else {
					_sely--;
				}
			} else {
				if(_selx == -1) {
					_selx = 0;
					_sely = 1;
				}
				else if(_selx == 12) {
					_selx = 0;
				} else {
					_selx++;
				}
			}
			
			string str = SelStr(_selx, _sely);
			if(str != null && _icons.ContainsKey(SelStr(_selx, _sely))) {
				_icons[str].Highlighted = true;
			}
		}
		
		public void SelUse() {
			// The bounds exclude the "no selection" column -1, so SelStr returns a name before
			// ContainsKey checks it against the current bar.
			if(_selx > -1 && _selx < 13 && _sely > 0 && _sely < 4 && _icons.ContainsKey(SelStr(_selx, _sely))) {
				HotkeyManager.Instance.FireHotkey(_icons[SelStr(_selx, _sely)].Hotkey);
			}
		}
		
		/// <summary>
		/// Resets to the no-selection state and clears every highlight.
		/// </summary>
		public void SelCancel() {
			_selx = -1;
			_sely = 1;
			foreach(KeyValuePair<string, HudHotIcon> entry in _icons) {
				entry.Value.Highlighted = false;
			}
		}
		
		public static void RButtonDown(Point pt) {
			
		}
		
		public static void Redraw() {
			_Instance.BuildIcons();
		}
		
		/// <summary>
		/// Redraws only the icons whose hotkey currently resolves through ActionManager to an icon
		/// equal to i.
		/// </summary>
		public static void Redraw(IActionIcon i) {
			foreach(KeyValuePair<string, HudHotIcon> entry in _Instance._icons) {
				if(ActionManager.GetIcon(entry.Value.Hotkey).Equals(i)) {
					entry.Value.Redraw();
				}
			}
		}
		
		private static bool PeaceOrMagic() {
			return DefectiveCore.PluginHost.Actions.CombatMode == Decal.Adapter.Wrappers.CombatState.Peace
				|| DefectiveCore.PluginHost.Actions.CombatMode == Decal.Adapter.Wrappers.CombatState.Magic;
		}
		
		/// <summary>
		/// Navigation keys act only in peace or magic mode; in any other mode e.Eat is set false so
		/// the key passes through. Alt keys choose pages 1 to 12, with 0, - and = giving 10, 11 and
		/// 12; "A+`" does nothing. Unmatched names return without touching e.Eat.
		/// </summary>
		public static void Hotkey(VirindiHotkeySystem.VHotkeyInfo key, VirindiHotkeySystem.VHotkeyInfo.cEatableFiredEventArgs e) {
			if(key.HotkeyName.Equals("PgUp")) {
				if(PeaceOrMagic()) {
					_Instance.PageUp();
					return;
				}
				e.Eat = false;
				return;
			}
			if(key.HotkeyName.Equals("PgDn")) {
				if(PeaceOrMagic()) {
					_Instance.PageDown();
					return;
				}
				e.Eat = false;
				return;
			}
			if(key.HotkeyName.Equals("SelUp")) {
				if(PeaceOrMagic()) {
					_Instance.SelUp();
					return;
				}
				e.Eat = false;
				return;
			}
			if(key.HotkeyName.Equals("SelDn")) {
				if(PeaceOrMagic()) {
					_Instance.SelDown();
					return;
				}
				e.Eat = false;
				return;
			}
			if(key.HotkeyName.Equals("SelLeft")) {
				if(PeaceOrMagic()) {
					_Instance.SelLeft();
					return;
				}
				e.Eat = false;
				return;
			}
			if(key.HotkeyName.Equals("SelRight")) {
				if(PeaceOrMagic()) {
					_Instance.SelRight();
					return;
				}
				e.Eat = false;
				return;
			}
			if(key.HotkeyName.Equals("SelUse")) {
				if(PeaceOrMagic()) {
					_Instance.SelUse();
					return;
				}
				e.Eat = false;
				return;
			}
			if(key.HotkeyName.Equals("SelCancel")) {
				if(PeaceOrMagic()) {
					_Instance.SelCancel();
					return;
				}
				e.Eat = false;
				return;
			}
			if(key.HotkeyName.Equals("A+`")) {
				return;
			}
			
			if(key.HotkeyName.Equals("A+1")) {
				_Instance.SetPage(1);
				return;
			}
			if(key.HotkeyName.Equals("A+2")) {
				_Instance.SetPage(2);
				return;
			}
			if(key.HotkeyName.Equals("A+3")) {
				_Instance.SetPage(3);
				return;
			}
			if(key.HotkeyName.Equals("A+4")) {
				_Instance.SetPage(4);
				return;
			}
			if(key.HotkeyName.Equals("A+5")) {
				_Instance.SetPage(5);
				return;
			}
			if(key.HotkeyName.Equals("A+6")) {
				_Instance.SetPage(6);
				return;
			}
			if(key.HotkeyName.Equals("A+7")) {
				_Instance.SetPage(7);
				return;
			}
			if(key.HotkeyName.Equals("A+8")) {
				_Instance.SetPage(8);
				return;
			}
			if(key.HotkeyName.Equals("A+9")) {
				_Instance.SetPage(9);
				return;
			}
			if(key.HotkeyName.Equals("A+0")) {
				_Instance.SetPage(10);
				return;
			}
			if(key.HotkeyName.Equals("A+-")) {
				_Instance.SetPage(11);
				return;
			}
			
			if(key.HotkeyName.Equals("A+=")) {
				_Instance.SetPage(12);
				return;
			}
		}
		
		/// <summary>
		/// Serializes every option as key=value; pairs, e.g. "Rotate=True;BarState=AllBars;".
		/// </summary>
		public static string GetCharOptions() {
			StringBuilder sb = new StringBuilder();
			foreach(KeyValuePair<string, string> entry in _Instance._options) {
				sb.Append(entry.Key);
				sb.Append("=");
				sb.Append(entry.Value);
				sb.Append(";");
			}
			return sb.ToString();
		}
		
		/// <summary>
		/// Replaces the option map with the parsed string and rebuilds both views from it; the
		/// spellbar is hidden only when SBVis is "False".
		/// </summary>
		public static void SetCharOptions(string options) {
			_Instance._options = Misc.GetPropertyMap(options);
			_Instance.BuildMainView();
			_Instance.BuildConfigView();
			if(_Instance._options.ContainsKey("SBVis")) {
				if(_Instance._options["SBVis"].Equals(false.ToString())) {
					DragHooker.DragHooker.SBVis(false);
				}
			}
		}
		
		public static int CurrentPage {
			get { return _Instance._page; }
		}
	}
	
	/// <summary>
	/// Placeholder icon that does nothing: Use returns false, property lookups return empty
	/// strings, rendering draws nothing and the tooltip is null.
	/// </summary>
	public class EmptyActionIcon : IActionIcon {
		public int _Action;
		public int ActionId { get { return _Action; } set { _Action = value; } }
		
		public void SetProperty(string key, string value) { return; }
		public string GetProperty(string key) { return ""; }
		public string GetPropertyString() { return ""; }
		public string GetExtra() { return ""; }
		
		public EmptyActionIcon() { this._Action = 0; }
		public EmptyActionIcon(int Action) { this._Action = Action; }
		public bool Use() { return false; }
		public void Render(VirindiViewService.Controls.HudImageStack Target) { }
		public void RenderIcon(VirindiViewService.IRenderTarget Target) { }
		public VirindiViewService.TooltipSystem.cTooltipInfo RenderTooltip(VirindiViewService.Controls.HudControl MouseOver) { return null; }
	}
}
