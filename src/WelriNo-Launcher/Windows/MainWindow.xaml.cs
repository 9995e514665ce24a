/*
 * Builds the launcher's main WPF window and routes its user input to the static Core members
 * imported with using static. OnInitialized restores the window size and theme and fills every
 * list from Core. It then subscribes to Core's update events so later changes refill the combo
 * boxes and mod list, and only at the end sets AllowEvents. Every event handler returns at once
 * until AllowEvents is true, so control changes made while filling the window never call back into
 * Core. UI sounds go through TryPlayUiSound, which shares a fixed pool of three static sound
 * players across the whole window.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

using static ALBELOR.Core;

namespace ALBELOR
{
	/// <summary>
	/// Logica di interazione per MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Gate that every event handler checks first; OnInitialized sets it only after the
		/// controls are filled, so the selection and text events raised during setup are ignored.
		/// </summary>
		public static bool AllowEvents { get; set; } = false;

		/// <summary>
		/// Fixed pool of reusable players, so at most three UI sounds overlap; TryPlayUiSound picks
		/// a channel from this array.
		/// </summary>
		private static readonly AlbelorSoundPlayer[] SoundChannels = new AlbelorSoundPlayer[3];

		public MainWindow()
		{
			InitializeComponent();
		}

		// initialize

		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);
			Title = NameAndVersion;

			// Filled before AllowEvents is set, so no handler can reach TryPlayUiSound while a
			// slot is still null.
			for (int x = 0; x < SoundChannels.Length; x++)
			{
				// create sound players for reuse
				SoundChannels[x] = new AlbelorSoundPlayer();
			}

			// init selected theme
			UpdateTheme(SelectedTheme, true);
			// Restores the size that OnSizeChanged writes back into WindowResolution whenever the
			// window is resized.
			Width = WindowResolution[0];
			Height = WindowResolution[1];

			EnableLogging = LogLevel.Normal;
			// Setting ExtraParamsTextBox.Text here raises TextChanged, but AllowEvents is still
			// false, so the handler does not write the value back to ExtraParams.
			ConsoleTextBox.Text = ConsoleText;
			ExtraParamsTextBox.Text = ExtraParams;
			UpdateAll();

			// Subscribed after the initial fill; each event carries the new list and, for combo
			// boxes, the item to select.
			OnEngineUpdate += (s, y) => UpdateComboBox(EngineList, y);
			OnIwadUpdate += (s, y) => UpdateComboBox(IwadList, y);
			OnModUpdate += (s, y) => UpdateModList(y);
			OnModPresetUpdate += (s, y) => UpdateComboBox(ModPresetList, y);
			OnLaunchPresetUpdate += (s, y) => UpdateComboBox(LaunchPresetList, y);

			// Console text is marshalled through the application dispatcher, and the caret and
			// scroll are moved to the end so the newest log line stays visible.
			Core.OnPropertyChanged += (s, y) =>
			{
				switch (y.PropertyName)
				{
					case nameof(ConsoleText):
						Application.Current.Dispatcher.Invoke(() =>
						{
							ConsoleTextBox.Text = ConsoleText;
							ConsoleTextBox.CaretIndex = ConsoleTextBox.Text.Length;
							ConsoleTextBox.ScrollToEnd();
						});
						break;

					case nameof(ExtraParams):
						ExtraParamsTextBox.Text = ExtraParams;
						break;
				}
			};

			// this has to run async because it locks up startup for longer than a second if there's no internet
			System.Threading.Tasks.Task.Run(() =>
			{
				// Item1 says whether an update exists and Item2 names it; Cancel or closing the
				// box does nothing, while No turns the startup check off in the options.
				var update = CheckForLauncherUpdates();

				if (update.Item1)
				{
					var result = MessageBox.Show($"{update.Item2} is available. Go to the downloads page?{Environment.NewLine}{Environment.NewLine}Choosing No will stop checking for updates on start.",
						"Update available!", MessageBoxButton.YesNoCancel);

					switch (result)
					{
						case MessageBoxResult.Yes: // open releases page
							OpenReleasesPage(update.Item2);
							break;

						case MessageBoxResult.No:
							Core.Options.CheckForLauncherUpdates = false;
							break;
					}
				}
			});

			// Enabled last, once lists, theme and subscriptions are in place.
			AllowEvents = true;

			_ = LaunchButton.Focus();
		}

		// functions

		private void UpdateAll()
		{
			// Engine and IWAD boxes reselect Core's current choice; the two preset boxes pass
			// noSelect, so they show no selection after a refresh and no preset is loaded.
			UpdateComboBox(EngineList, new ItemUpdateEventArgs() { NewList = AllEngines, ToSelect = SelectedEngine });
			UpdateComboBox(IwadList, new ItemUpdateEventArgs() { NewList = AllIwads, ToSelect = SelectedIwad });
			UpdateComboBox(ModPresetList, new ItemUpdateEventArgs() { NewList = AllModPresets }, true);
			UpdateComboBox(LaunchPresetList, new ItemUpdateEventArgs() { NewList = AllLaunchPresets }, true);
			UpdateModList();
		}

		/// <summary>
		/// Called with null from UpdateAll and from the UpdateMod continuation; args only matters
		/// for the ScrollToBottom request.
		/// </summary>
		private void UpdateModList(ModUpdateEventArgs? args = null)
		{
			// dispatch here because this usually gets hit on alternate threads
			Dispatcher.Invoke(() =>
			{
				// Clearing ItemsSource first makes the list rebind even when AllMods is the same
				// collection instance as before.
				ModList.ItemsSource = null;
				ModList.ItemsSource = AllMods;

				// scroll to bottom if something new was added
				if (args != null && args.ScrollToBottom)
				{
					if (ModList.Items.Count > 0)
					{
						ModList.ScrollIntoView(ModList.Items[^1]);
					}
				}

				// Walks a copy from last to first, so the final ScrollIntoView lands on the
				// changed mod nearest the top: with changes at indexes 2 and 7, the view ends on
				// index 2.
				var modsToCheck = new List<Mod>(AllMods);

				// reselect changed mods and scroll to them
				for (int x = modsToCheck.Count - 1; x >= 0; x--)
				{
					if (modsToCheck[x].HasChanged)
					{
						ModList.SelectedItems.Add(modsToCheck[x]);
						ModList.ScrollIntoView(modsToCheck[x]);
					}
				}
			});
		}

		/// <summary>
		/// Null or an unchanged theme only resyncs ThemeList; force is used at startup and on F5 to
		/// reapply brushes to the already selected theme.
		/// </summary>
		private void UpdateTheme(Theme? newTheme, bool force = false) // null = no change
		{
			if (newTheme == null || (Core.SelectedTheme == newTheme && !force))
			{
				ThemeList.SelectedItem = Core.SelectedTheme;
				return; // same theme, bail
			}

			Core.SelectedTheme = newTheme;

			// Only resource keys that already exist in the application are replaced; an unknown
			// key is logged as Critical with its leading Theme.ColorPrefix cut off.
			foreach (string brush in newTheme.Brushes.Keys)
			{
				if (Application.Current.Resources[brush] != null)
				{
					Application.Current.Resources[brush] = newTheme.Brushes[brush];
				}
				else
				{
					Core.Log($"Error loading color for element \"{brush[Theme.ColorPrefix.Length..]}\" in theme \"{newTheme}\": element not found.", LogLevel.Critical);
				}
			}

			// Forced reapplies stay quiet, so only a user's theme change is logged.
			if (!force)
			{
				Core.Log($"Updated theme to \"{newTheme}\".");
			}
		}

		/// <summary>
		/// Each step adds or removes 1.3333 and the result is clamped to 4 through 21.3333, which
		/// is 16 steps; for example 12 becomes 13.3333, and 21.0 plus a step stops at 21.3333.
		/// Senders other than ModList and ConsoleTextBox are ignored.
		/// </summary>
		private void ChangeFontSize(object sender, double incr)
		{
			if (sender == ModList)
			{
				ModList.FontSize = Math.Clamp(ModList.FontSize + (incr * 1.3333333333333333), 4, 21.333333333333332); // number conversion magic
			}

			if (sender == ConsoleTextBox)
			{
				ConsoleTextBox.FontSize = Math.Clamp(ConsoleTextBox.FontSize + (incr * 1.3333333333333333), 4, 21.333333333333332); // number conversion magic
			}
		}

		/// <summary>
		/// Gets the theme's sound for this UI event and resolves its path relative to the folder of
		/// the theme file. It returns silently when sounds are disabled, no sound is set, or the
		/// file is missing.
		/// </summary>
		private static void TryPlayUiSound(Theme.UiSound type)
		{
			if (!Core.Options.EnableUiSounds)
			{
				return;
			}

			Core.SelectedTheme.UiSounds.TryGetValue(type, out var sound);

			if (string.IsNullOrEmpty(sound?.Path))
			{
				return;
			}

			string path = Path.Combine(Core.SelectedTheme.Location.DirectoryName, sound.Path);

			if (!File.Exists(path))
			{
				return; // don't play if for some reason the file gets deleted
			}

			var uri = new Uri(path);

			// throttle sounds so they don't get annoying
			var player = SoundChannels.FirstOrDefault(x => !x.IsPlayingSound || x.Player.Source.Equals(uri));

			// have to demand that at least some time passes (40ms) so that sounds don't bitch too much
			if (player != null && player.SoundLimiter.ElapsedMilliseconds > 40)
			{
				player.Player.Source = uri;
				player.Player.Volume = sound.Volume;
				player.Player.Play();
				player.IsPlayingSound = true;
				player.SoundLimiter.Restart();
			}
		}

		/// <summary>
		/// Closes the launcher only after Core reports a successful launch, when Ctrl XOR
		/// InvertGameLaunchBehavior is true: Ctrl without inversion closes, inversion without Ctrl
		/// closes, and both together keep the window open.
		/// </summary>
		private static void LaunchGame()
		{
			if (Core.LaunchGame())
			{
				// close if user is holding control, unless the behavior is inverted
				if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) ^ Core.Options.InvertGameLaunchBehavior)
				{
					Application.Current.Shutdown();
				}
			}
		}

		private static void ShowHelpBox()
		{
			var strb = new StringBuilder();
			foreach (string text in Core.GetHelpText())
			{
				// AppendLine plus the extra NewLine leaves a blank line between help entries.
				strb.AppendLine(text + Environment.NewLine);
			}

			_ = MessageBox.Show(strb.ToString(), "Free help, starts at $1/mo.",
				MessageBoxButton.OK);
		}

		// events

		private void OnClick(object sender, RoutedEventArgs e)
		{
			if (!AllowEvents)
			{
				return;
			}

			// Created up front and used only by the engine and IWAD add buttons, which set their
			// own filter and multiselect.
			var ofd = new OpenFileDialog()
			{
				CheckFileExists = true,
				CheckPathExists = true,
			};

			// primary controls first
			if (sender == LaunchButton)
			{
				TryPlayUiSound(Theme.UiSound.ClickLaunchButton);
				LaunchGame();
				return;
			}

			// ui sounds
			if (sender is ToggleButton tb && tb.IsEnabled)
			{
				TryPlayUiSound(Theme.UiSound.OpenDropDown);
			}
			else if (sender is Button b && b.IsEnabled)
			{
				TryPlayUiSound(Theme.UiSound.ClickButton);
			}

			// dropdown and mod item clicks
			if (sender is Border bd)
			{
				if (bd.TemplatedParent is ComboBoxItem item && item.IsEnabled)
				{
					TryPlayUiSound(Theme.UiSound.ClickDropDownItem);
				}
				else if (bd.TemplatedParent is ListBoxItem item1 && item1.IsEnabled)
				{
					TryPlayUiSound(Theme.UiSound.ClickMod);
				}
			}

			// reset focus to the launch button after a click
			if (sender is Button)
			{
				_ = LaunchButton.Focus();
			}

			// utility buttons
			if (sender == AddEngineButton)
			{
				ofd.Filter = "Doom engine (*.exe)|*.exe";
				if (ofd.ShowDialog(this) == true)
				{
					AddEngine(ofd.FileName);
				}
			}
			else if (sender == RemoveEngineButton && EngineList.SelectedItem != null)
			{
				RemoveEngine(EngineList.SelectedItem as Engine);
			}
			else if (sender == AddIwadButton)
			{
				ofd.Multiselect = true;
				ofd.Filter = "IWAD (*.ipk3, *.pk3, *.wad)|*.ipk3;*.pk3;*.wad";
				if (ofd.ShowDialog(this) == true)
				{
					AddIwad(ofd.FileNames);
				}
			}
			else if (sender == RemoveIwadButton)
			{
				RemoveIwad(IwadList.SelectedItem as Iwad);
			}
			else if (sender == AddModPresetButton)
			{
				// Uses the editable box's typed text as the new preset name.
				AddModPreset(ModPresetList.Text);
			}
			else if (sender == RemoveModPresetButton)
			{
				RemoveModPreset(ModPresetList.SelectedItem as ModPreset);
				_ = ModPresetList.Focus();
			}
			else if (sender == AddLaunchPresetButton)
			{
				AddLaunchPreset(LaunchPresetList.Text);
			}
			else if (sender == RemoveLaunchPresetButton)
			{
				RemoveLaunchPreset(LaunchPresetList.SelectedItem as LaunchPreset);
				_ = LaunchPresetList.Focus();
			}
			else if (sender == ModList)
			{
				_ = ModList.Focus();
			}
			else if (sender == DisableModsButton)
			{
				if (ModList.SelectedItems.Count > 0)
				{
					ToggleMod(ModList.SelectedItems.Cast<Mod>());
					_ = ModList.Focus();
				}
			}
			else if (sender == AddSeparatorButton)
			{
				// SelectedIndex is -1 when no mod is selected.
				AddSeparator(ModList.SelectedIndex);
				_ = ModList.Focus();
			}
			else if (sender == GitSyncButton)
			{
				// With SkipPullDialog set, result stays Yes and a pull happens; No passes no
				// flags, which the dialog text describes as fetch only, and Cancel aborts.
				var result = MessageBoxResult.Yes;
				if (!Core.Options.SkipPullDialog)
				{
					result = MessageBox.Show("Do you want to PULL any updates? Pressing No will only FETCH changes." + Environment.NewLine + Environment.NewLine +
					"NOTE: When updating multiple private repositories for the first time, you may get a login window spam. Log in using one of the windows and close the rest. It should work from then onward.",
					"STAY UP TO DATE OR ELSE", MessageBoxButton.YesNoCancel);

					if (result == MessageBoxResult.Cancel)
					{
						return; // abort
					}
				}

				CheckForModUpdates(result == MessageBoxResult.Yes ? CheckUpdateFlags.Pull : 0);
			}
			else if (sender == ThemePickerButton)
			{
				if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) // ctrl+click browses for more themes
				{
					Core.BrowseMoreThemes();
				}
				else
				{
					// The list is refilled without auto-selection and then pointed at the current
					// theme, so opening it does not trigger a theme change.
					if (ThemeList.Visibility == Visibility.Collapsed)
					{
						// reveal the list
						ThemeList.Visibility = Visibility.Visible;
						UpdateComboBox(ThemeList, new ItemUpdateEventArgs() { NewList = AllThemes }, true);
						if (SelectedTheme != null)
						{
							ThemeList.SelectedItem = SelectedTheme;
						}
					}
					else
					{
						ThemeList.Visibility = Visibility.Collapsed;
					}
				}
			}
		}

		private void OnRightClick(object? sender, MouseButtonEventArgs e)
		{
			if (!AllowEvents)
			{
				return;
			}

			// A menu opens only when the right-clicked entry is the current selection and not a
			// separator.
			if (sender is ListBoxItem lbi)
			{
				// populate context menu
				if (ModList.SelectedItem == lbi.Content)
				{
					var mod = (Mod)lbi.Content;

					if (!mod.IsSeparator)
					{
						var menu = Resources["ModListContextMenu"] as ContextMenu;
						// The mod is stored in the menu's Tag so OnMenuItemClick can read it back
						// from the ContextMenu.
						menu!.Tag = lbi.Content;
						menu.PlacementTarget = lbi;
						menu.IsOpen = true;

						TryPlayUiSound(Theme.UiSound.OpenContextMenu);

						foreach (object item in menu.Items)
						{
							if (item is MenuItem mi)
							{
								// Git items are enabled only for git-backed mods, and play time
								// only when AllTimes has an entry under the mod's CleanName.
								if (mi.Name == "OpenGitRepo" || mi.Name == "UpdateMod")
								{
									mi.IsEnabled = mod.IsGitRepository;
								}

								if (mi.Name == "ShowPlayTime")
								{
									mi.IsEnabled = AllTimes.ContainsKey(mod.CleanName);
								}
							}
						}
					}
				}
			}
		}

		private void OnMenuItemClick(object sender, RoutedEventArgs e)
		{
			if (!AllowEvents)
			{
				return;
			}

			if (sender is MenuItem mi)
			{
				if (mi.Parent is ContextMenu cm)
				{
					if (mi.IsEnabled)
					{
						TryPlayUiSound(Theme.UiSound.ClickContextMenuItem);
					}

					object? cmParent = cm.Tag;

					if (cmParent is Mod selItem)
					{
						switch (mi.Name)
						{
							case "OpenLocation":
								selItem.OpenLocation();
								return;
							case "OpenWithSLADE":
								selItem.OpenWithSlade();
								return;
							case "OpenGitRepo":
								selItem.OpenGitRepository();
								return;
							case "UpdateMod":
								// Runs the pull on the thread pool; the continuation also runs off
								// the UI thread, which UpdateModList handles through its own
								// Dispatcher.Invoke.
								_ = System.Threading.Tasks.Task.Run(() => selItem.CheckForUpdates(Core.CheckUpdateFlags.Pull | Core.CheckUpdateFlags.LogIfNoUpdates)).ContinueWith(_ => UpdateModList());
								return;
							case "ShowPlayTime":
								selItem.ShowPlayTime();
								return;
						}
					}
				}
			}
		}

		private void OnKeyPress(object sender, KeyEventArgs e)
		{
			if (!AllowEvents)
			{
				return;
			}

			switch (e.Key)
			{
				case Key.F1:
					ShowHelpBox();
					return;

				case Key.Escape:
					// Marked handled so Escape goes no further.
					e.Handled = true;
					return;

				case Key.Enter:
					if (sender == ModPresetList)
					{
						LoadModPreset(ModPresetList.SelectedItem as ModPreset);
					}
					else if (sender == LaunchPresetList)
					{
						LoadLaunchPreset(LaunchPresetList.SelectedItem as LaunchPreset);
					}
					else if (sender == EngineList)
					{
						SelectEngine(EngineList.SelectedItem as Engine);
					}
					else if (sender == LauncherCommandsTextBox)
					{
						// execute command
						HandleCommand(LauncherCommandsTextBox.Text);
						LauncherCommandsTextBox.Clear();
					}
					else if (sender is TextBox tb && tb.TemplatedParent is ComboBox) // typing into an editable preset list doesn't launch
					{
						break;
					}
					else
					{
						TryPlayUiSound(Theme.UiSound.ClickLaunchButton);
						LaunchGame();
					}
					break;

				case Key.F5:
					// Repeats are ignored so holding F5 refreshes once. Themes are reloaded before
					// ThemeList is refilled so it shows the new set, then the current theme is
					// reapplied with force.
					if (!e.IsRepeat)
					{
						Core.Log("Refreshed.", LogLevel.Normal);

						// check for files that went missing
						Core.CheckMissingFiles();
						UpdateAll(); // update engine/iwad list

						// reload themeset
						Core.InitThemes();
						UpdateComboBox(ThemeList, new ItemUpdateEventArgs() { NewList = AllThemes }, true);
						if (SelectedTheme != null)
						{
							ThemeList.SelectedItem = SelectedTheme;
						}

						UpdateTheme(SelectedTheme, true);
					}
					break;

				// interactions with selecteditems need to be disabled if the mod list is empty
				case Key.Delete:
					// Non-repeat only, so holding Delete removes the selection once.
					if (sender == ModList && ModList.SelectedItems.Count > 0 && !e.IsRepeat)
					{
						RemoveMod(ModList.SelectedItems.Cast<Mod>());
					}
					break;

				case Key.C:
					if (sender == ModList && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
					{
						string list = GetLoadOrderAsText();
						// An empty load order is only logged and leaves the clipboard untouched.
						if (!string.IsNullOrEmpty(list))
						{
							Core.Log("Copied load order.", LogLevel.Normal);
							Clipboard.SetText(list);
						}
						else
						{
							Core.Log("Nothing to copy!", LogLevel.Normal);
						}
					}
					break;

				case Key.D:
					if (!e.IsRepeat && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
					{
						ModList.UnselectAll();
					}
					break;

				case Key.Tab: // accept the autocompleted command
					// Autocompletion leaves the predicted suffix selected; Tab moves the caret
					// past it to accept it, and is marked handled so focus does not move on.
					if (sender == LauncherCommandsTextBox && LauncherCommandsTextBox.SelectionLength > 0)
					{
						LauncherCommandsTextBox.CaretIndex = LauncherCommandsTextBox.Text.Length;
						e.Handled = true;
					}
					break;

				case Key.Up:
					// Marked handled so the list does not also move its own selection with the
					// arrow key.
					if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && ModList.SelectedItems.Count > 0)
					{
						MoveMod(ModList.SelectedItems.Cast<Mod>(), Core.MoveDirection.Up);
						e.Handled = true;
					}
					break;

				case Key.Down:
					if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && ModList.SelectedItems.Count > 0)
					{
						MoveMod(ModList.SelectedItems.Cast<Mod>(), Core.MoveDirection.Down);
						e.Handled = true;
					}
					break;
			}
		}

		private void OnMouseScroll(object sender, MouseWheelEventArgs e)
		{
			if (!AllowEvents)
			{
				return;
			}

			// Ctrl+wheel moves the selected mods when over ModList with a selection; otherwise it
			// resizes text, and a zero delta does nothing.
			if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
			{
				bool isMod = false;

				if (sender == ModList && ModList.SelectedItems.Count > 0)
				{
					isMod = true;
				}

				if (e.Delta > 0)
				{
					if (isMod)
					{
						MoveMod(ModList.SelectedItems.Cast<Mod>(), Core.MoveDirection.Up);
					}
					else
					{
						ChangeFontSize(sender, 1);
					}

					e.Handled = true;
				}
				else if (e.Delta < 0)
				{
					if (isMod)
					{
						MoveMod(ModList.SelectedItems.Cast<Mod>(), Core.MoveDirection.Down);
					}
					else
					{
						ChangeFontSize(sender, -1);
					}

					e.Handled = true;
				}
			}
		}

		private void OnModDrop(object sender, DragEventArgs e)
		{
			if (!AllowEvents)
			{
				return;
			}

			// If any .zdl file is dropped, only the last one is loaded and the other files are
			// ignored: dropping a.wad, b.zdl and c.zdl loads c.zdl alone. Otherwise all files go
			// to AddMod with the current Shift and Ctrl states.
			if (e.Data.GetData(DataFormats.FileDrop) is string[] list)
			{
				// support zdl files
				string? zdlFile = null;

				foreach (string file in list)
				{
					if (file.EndsWith(".zdl", StringComparison.OrdinalIgnoreCase))
					{
						zdlFile = file;
					}
				}

				if (zdlFile != null)
				{
					Core.LoadZdlFile(zdlFile);
				}
				else
				{
					AddMod(list, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift), Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
				}
			}
		}

		private void OnDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (!AllowEvents)
			{
				return;
			}

			// Right-button double-clicks and clicks with nothing selected are ignored.
			if (e.ChangedButton == MouseButton.Right || ModList.SelectedItem == null)
			{
				return;
			}

			if (sender is ListBoxItem lbi)
			{
				var selItem = (Mod)ModList.SelectedItem;

				// double clicking on a separator opens a rename window instead of toggling
				if (selItem.IsSeparator)
				{
					// The rename dialog opens prefilled with the separator's current name, and the
					// name is applied only when the dialog returns true.
					var renameWindow = new RenameWindow() { NewName = selItem.CustomName };
					if (renameWindow.ShowDialog() == true)
					{
						RenameSeparator(selItem, renameWindow.NewName);
					}
					return;
				}

				// Toggles the whole selection, but only when the double-clicked entry is part of
				// it.
				if (ModList.SelectedItems.Contains(lbi.Content))
				{
					ToggleMod(ModList.SelectedItems.Cast<Mod>());
				}
			}
		}

		private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Pure deselections, such as those caused by clearing ItemsSource, are ignored.
			if (e.AddedItems.Count == 0 || !AllowEvents)
			{
				return;
			}

			if (sender == IwadList)
			{
				// Combo boxes commit only while their dropdown is open, so programmatic changes
				// from UpdateComboBox never reach Core; with the dropdown closed, engine and
				// presets are committed by Enter in OnKeyPress.
				if (IwadList.IsDropDownOpen)
				{
					SelectIwad(e.AddedItems[0] as Iwad);
					_ = LaunchButton.Focus();
				}
			}
			else if (sender == EngineList)
			{
				if (EngineList.IsDropDownOpen)
				{
					SelectEngine(e.AddedItems[0] as Engine);
					_ = LaunchButton.Focus();
				}
			}
			else if (sender == ModPresetList)
			{
				if (ModPresetList.IsDropDownOpen)
				{
					LoadModPreset((ModPreset)e.AddedItems[0]!);
					_ = LaunchButton.Focus();
				}
			}
			else if (sender == LaunchPresetList)
			{
				if (LaunchPresetList.IsDropDownOpen)
				{
					LoadLaunchPreset((LaunchPreset)e.AddedItems[0]!);
					_ = LaunchButton.Focus();
				}
			}
			else if (sender == ThemeList)
			{
				// Theme changes apply on any selection change, with or without an open dropdown.
				UpdateTheme(ThemeList.SelectedItem as Theme);
			}
		}

		private void OnTextChanged(object sender, TextChangedEventArgs e)
		{
			if (!AllowEvents)
			{
				return;
			}

			if (sender == ExtraParamsTextBox)
			{
				ExtraParams = ExtraParamsTextBox.Text;
			}
			else if (sender == LauncherCommandsTextBox)
			{
				// command line autocompletion
				foreach (var change in e.Changes)
				{
					// only add stuff on textadded
					if (change.AddedLength == 1)
					{
						var result = Predict(LauncherCommandsTextBox.Text);
						if (result != null)
						{
							LauncherCommandsTextBox.Text = result.Item1;

							LauncherCommandsTextBox.Select(result.Item2, result.Item1.Length - result.Item2);
						}
					}
				}
			}
		}

		private void OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (!AllowEvents)
			{
				return;
			}

			if (sender == this)
			{
				// Truncated to whole numbers and read back into Width and Height at the next
				// start.
				WindowResolution[0] = (int)Width;
				WindowResolution[1] = (int)Height;
			}
		}

		#region Hover Sounds

		private void OnMouseEnter(object? sender, MouseEventArgs e)
		{
			if (!AllowEvents)
			{
				return;
			}

			if (sender is MenuItem mi && mi.Parent is ContextMenu)
			{
				if (mi.IsEnabled)
				{
					TryPlayUiSound(Theme.UiSound.HoverContextMenuItem);
				}
			}

			if (sender is ListBoxItem lbi) // mods
			{
				if (lbi.IsEnabled)
				{
					TryPlayUiSound(Theme.UiSound.HoverMod);
					// Mod tooltips are enabled on enter and disabled again in OnMouseLeave, so
					// they show only while the entry is hovered.
					ToolTipService.SetIsEnabled(lbi, true);
				}
			}

			if (sender is Border bd) // dropdown items
			{

				if (bd.TemplatedParent is ComboBoxItem cbi)
				{
					if (cbi.IsEnabled)
					{
						TryPlayUiSound(Theme.UiSound.HoverDropDownItem);
					}
				}
			}

			if (sender is Button b)
			{
				if (b.IsEnabled)
				{
					// The launch button gets its own hover sound; every other enabled button
					// shares one.
					TryPlayUiSound(sender == LaunchButton ? Theme.UiSound.HoverLaunchButton : Theme.UiSound.HoverButton);
				}
			}
		}

		private void OnMouseLeave(object? sender, MouseEventArgs e)
		{
			if (!AllowEvents)
			{
				return;
			}

			if (sender is ListBoxItem lbi) // mods
			{
				ToolTipService.SetIsEnabled(lbi, false);
			}
		}
		#endregion

		// utility

		private static void UpdateComboBox(ComboBox box, ItemUpdateEventArgs args, bool noSelect = false)
		{
			// Rebinds the list and, unless noSelect, selects ToSelect. Without it, the previous
			// item is kept if it is still in the list, and the first item is used as a last
			// resort; refreshing engines after the selected one was removed, with no ToSelect,
			// selects the first engine.
			var selected = box.SelectedItem;
			box.ItemsSource = null;
			box.ItemsSource = args.NewList;

			if (!noSelect)
			{
				box.SelectedItem = args.ToSelect ?? selected;
				if (box.SelectedItem == null && box.Items.Count > 0)
				{
					box.SelectedItem = box.Items[0];
				}
			}
		}
	}
}
