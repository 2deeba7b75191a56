/*
 * Builds the settings page's code-side pieces: language switching, keyboard shortcut editing saved
 * to a JSON file, library and exclusion lists, missing-file selection, VR preferences and license
 * display. The VR setters write straight to AppSettings.Instance, call Save on each real change,
 * then raise change notifications for the properties derived from them. CreateSettingsLayout
 * stacks five sections whose controls bind through ViewModelBinding, which always uses this page
 * as the source and puts ViewModel. in front of every path. Shortcut saves go through the
 * KeyShortCutCreate dialog, then read, change and rewrite the whole shortcut array in its file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using VallaTix.Controls;
using VallaTix.CustomDialogs;
using VallaTix.Data;
using VallaTix.Enums;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.ViewModels;
using Newtonsoft.Json;
using Windows.Globalization;
using Windows.Storage;
using Windows.System;
using Application = Microsoft.UI.Xaml.Application;

namespace VallaTix.Views
{
	public sealed partial class SettingsPage : Page
	{
		#region LanguageManagement

		private bool LanguageIsChanged { get; set; }

		/// <summary>
		/// The handler reads the language code from Label, so Label has to hold a code such as de
		/// when the command is executed.
		/// </summary>
		public XamlUICommand ChangeLanguageCommand { get; } = new()
		{
			Label = "Change the language of the UI"
		};

		/// <summary>
		/// Both branches store the Label value in AppSettings.Instance.Language and
		/// ApplicationLanguages.PrimaryLanguageOverride before ChangeLanguage runs; the en case
		/// differs only in writing the literal.
		/// </summary>
		private void ChangeLanguageCommand_OnExecuteRequested(XamlUICommand sender, ExecuteRequestedEventArgs args)
		{
			switch (sender.Label)
			{
				case "en":
					AppSettings.Instance.Language = "en"; // Set Default English Language
					ApplicationLanguages.PrimaryLanguageOverride = "en";
					ChangeLanguage();
					break;
				default:
					AppSettings.Instance.Language =
						sender.Label; // Set Language to 'LanguageCode' of ComboBox [sample: de]
					ApplicationLanguages.PrimaryLanguageOverride = sender.Label;
					ChangeLanguage();
					break;
			}
		}

		#endregion

		#region Keyboard Shortcuts

		public ObservableCollection<KeyboardShortCut> KeyboardShortCutsPrivate { get; set; } = [];
		public AdvancedCollectionView KeyboardShortCuts { get; set; }
		public string KeyboardShortCutsTitle => resourceLoader.GetString("PlayerPage_KeyboardShortCuts/Header");

		/// <summary>
		/// Starts the Creation of the KeyboardShortCut and you can add or edit them.
		/// Saving doesn't set it directly active either
		/// </summary>
		/// <param name="item">Item to edit, if null new item will be added</param>
		public async Task CreateKeyboardShortCut(KeyboardShortCut item)
		{
			// Records whether the call began without an item, because item is reassigned below and
			// can no longer tell the two cases apart.
			var newItem = false;
			if (item != null)
			{
				// Editing: shows the existing command id and key code as fixed text and copies the
				// modifier flags into the dialog's check boxes.
				KeyShortCutCreate.ShortCutActions = ShortcutAction.FullTitleWithTip;
				KeyShortCutCreate.EditShortcutCommandId = new TextBlock
				{ Text = item.CommandId, Margin = new Thickness(5) };
				KeyShortCutCreate.EditShortcutKeyCode = new TextBlock
				{ Text = item.KeyCode, Margin = new Thickness(5) };
				KeyShortCutCreate.IsCtrl.IsChecked = item.Ctrl;
				KeyShortCutCreate.IsShift.IsChecked = item.Shift;
				KeyShortCutCreate.IsAlt.IsChecked = item.Alt;
			}
			else
			{
				// New item: clears the edit text and the modifiers so values from an earlier use
				// of the shared dialog do not carry over.
				newItem = true;
				KeyShortCutCreate.ShortCutActions = ShortcutAction.FullTitle;
				KeyShortCutCreate.EditShortcutCommandId = null;
				KeyShortCutCreate.EditShortcutKeyCode = null;
				KeyShortCutCreate.IsCtrl.IsChecked = false;
				KeyShortCutCreate.IsShift.IsChecked = false;
				KeyShortCutCreate.IsAlt.IsChecked = false;
			}

			KeyShortCutCreate.ContentBox.IsOpen = false;
			await KeyShortCutCreate.ShowAsync();
			// Only the Primary result saves; any other result leaves the file untouched.
			if (KeyShortCutCreate.DialogResult == ContentDialogResult.Primary)
			{
				item ??= new KeyboardShortCut();
				// Saving needs both a key other than VirtualKey.None and non-empty command text;
				// otherwise nothing is written and no toast appears.
				if (KeyShortCutCreate.KeyCode != VirtualKey.None &&
				    !string.IsNullOrEmpty(KeyShortCutCreate.CommandIdText))
				{
					// Rebuilds the item from the dialog but keeps KeyCode and Name from the prior
					// item, so when editing, the dialog's key serves only as the check above; for
					// a new item both come from the fresh instance.
					item = new KeyboardShortCut
					{
						CommandId = KeyShortCutCreate.CommandIdText,
						KeyCode = item.KeyCode,
						Ctrl = KeyShortCutCreate.IsCtrl.IsChecked == true,
						Shift = KeyShortCutCreate.IsShift.IsChecked == true,
						Alt = KeyShortCutCreate.IsAlt.IsChecked == true,
						Name = item.Name
					};
					var folder =
						await StorageFolder.GetFolderFromPathAsync(AppSettings.Instance.SettingsFolder);
					// The whole array in this file is read and rewritten on every save, not
					// patched in place.
					var file = item.KeyShortCutsConfigFile;
					switch (newItem)
					{
						case false:
						{
							// Edit: replaces the first entry whose CommandId and KeyCode both
							// equal the rebuilt item's, e.g. a rebuilt Pause/Space replaces only a
							// stored Pause/Space; with no match the array is written back
							// unchanged.
							var arr =
								JsonConvert.DeserializeObject<KeyboardShortCut[]>(
									File.ReadAllText(file.Path));
							if (arr != null)
							{
								for (var i = 0; i < arr.Length; i++)
								{
									if (arr[i].CommandId != item.CommandId || arr[i].KeyCode != item.KeyCode) continue;
									arr[i] = item;
									break;
								}

								await FileIO.WriteTextAsync(file,
									JsonConvert.SerializeObject(arr, Formatting.Indented));
							}
							else
							{
								// Empty or literal null content deserializes to null; the file is
								// handed to FixCorruptedFile with an empty array and a localized
								// message, and the edit itself is not written.
								await ManageSettingsFiles.FixCorruptedFile(file, Array.Empty<KeyboardShortCut>(),
									resourceLoader.GetString(
										"PlayerPage_KeyboardShortCut/Corruption"));
							}
						}
							break;
						// The guard above made CommandIdText non-empty, so every new item reaches
						// this case.
						case true when item is { CommandId: not null }:
						{
							// Fills a missing key code from the dialog's VirtualKey name, e.g.
							// VirtualKey.F5 is stored as "F5".
							item.KeyCode ??= KeyShortCutCreate.KeyCode.ToString();
							// A null result becomes an empty array, so saving into an empty file
							// produces a one-element array.
							var stored = JsonConvert.DeserializeObject<KeyboardShortCut[]>(File.ReadAllText(file.Path)) ?? [];
							await FileIO.WriteTextAsync(file,
								JsonConvert.SerializeObject(stored.Append(item).ToArray(), Formatting.Indented));
							// Only the new-item path shows this toast; edits save silently.
							ShowToast("KeyShortCutCreate_Saved".GetLocalized("Keyboard shortcut saved"), "\uE73E");
						}
							break;
					}
				}
			}
		}

		#endregion

		#region LibraryManagement

		public Folder[] LibraryFolders { get; set; }
		public ObservableCollection<Folder> LibraryFoldersPrivate { get; set; } = [];

		public ObservableCollection<Video> ExcludedFiles { get; set; } = [];
		public string ExcludedFilesEmpty => resourceLoader.GetString("SettingsPage_ExcludeFiles/NoExcludedFiles");
		/// <summary>
		/// Computed from the current count on each read; a binding picks up a new value only when a
		/// change notification for this name is raised.
		/// </summary>
		public bool NoExcludedFiles => ExcludedFiles.Count == 0;
		public string ExcludedFilesTitle => resourceLoader.GetString("SettingsPage_ExcludeFiles/Title");

		public string ExcludedFoldersEmpty => resourceLoader.GetString("SettingsPage_ExcludeFolders/NoExcludedFolders");
		public bool NoExcludedFolders => ExcludedFolders.Count == 0;

		public ObservableCollection<ExcludedFolderItem> ExcludedFolders { get; set; } = [];

		public string ExcludedFoldersTitle =>
			resourceLoader.GetString("SettingsPage_ExcludeFolders/Title");

		/// <summary>
		/// Allow to add new import folders
		/// </summary>
		public XamlUICommand AddFoldersCommand { get; } = new()
		{
			Label = "Button.Content",
			IconSource = new SymbolIconSource { Symbol = Symbol.Add }
		};

		/// <summary>
		/// Able to change the Status of each Library (loading or not, Watcher True/False)
		/// </summary>
		private async void AddFoldersCommand_OnExecuteRequested(XamlUICommand sender, ExecuteRequestedEventArgs args)
		{
			// Forwards to the view model's async command with a null parameter and waits for it to
			// finish.
			await ViewModel.AddFoldersCommand.ExecuteAsync(null);
		}

		public bool LibraryLoading => ViewModel.LibraryLoading;

		public string VideoFoldersTitle => resourceLoader.GetString("SettingsPage_ImportFolders/Content");

		#endregion

		#region Missing Files Settings

		private List<string> _selectedMissingMediaFiles;

		/// <summary>
		/// The setter compares references, so assigning a different list with the same contents
		/// still notifies; DetailsVisible is notified too because it is derived from this list.
		/// </summary>
		public List<string> SelectedMissingMediaFiles
		{
			get => _selectedMissingMediaFiles;
			set
			{
				if (value == _selectedMissingMediaFiles) return;
				_selectedMissingMediaFiles = value;
				OnPropertyChanged();
				OnPropertyChanged(nameof(DetailsVisible));
			}
		}

		/// <summary>
		/// False both for null and for an empty list.
		/// </summary>
		public bool DetailsVisible => SelectedMissingMediaFiles is { Count: > 0 };

		private string _selectedMissingFilesSection;

		public string SelectedMissingFilesSection
		{
			get => _selectedMissingFilesSection;
			set
			{
				if (value == _selectedMissingFilesSection) return;
				_selectedMissingFilesSection = value;
				OnPropertyChanged();
			}
		}

		#endregion

		#region VR Settings

		private CancellationTokenSource _vrScanCts;

		/// <summary>
		/// Each real change is saved at once; VrCurvatureVisible is notified as well because it
		/// reads the same setting.
		/// </summary>
		public bool VrCurvatureEnabled
		{
			get => AppSettings.Instance.VrCurvatureEnabled;
			set
			{
				if (AppSettings.Instance.VrCurvatureEnabled == value) return;
				AppSettings.Instance.VrCurvatureEnabled = value;
				AppSettings.Instance.Save();
				OnPropertyChanged();
				OnPropertyChanged(nameof(VrCurvatureVisible));
			}
		}

		/// <summary>
		/// Values are clamped to 0.1–1.0, e.g. 1.5 becomes 1.0 and 0.05 becomes 0.1; a clamped
		/// value within 0.001 of the stored one causes no save and no notification.
		/// </summary>
		public double VrCurvatureAmount
		{
			get => AppSettings.Instance.VrCurvatureAmount;
			set
			{
				var clamped = Math.Clamp(value, 0.1, 1.0);
				if (Math.Abs(AppSettings.Instance.VrCurvatureAmount - clamped) < 0.001) return;
				AppSettings.Instance.VrCurvatureAmount = clamped;
				AppSettings.Instance.Save();
				OnPropertyChanged();
				OnPropertyChanged(nameof(VrCurvatureAmountLabel));
			}
		}

		public bool VrCurvatureVisible => AppSettings.Instance.VrCurvatureEnabled;

		/// <summary>
		/// Index 1 maps to SBS_LR and any other stored mode reads as 0; on write, any index other
		/// than 1, e.g. 2, stores 2D.
		/// </summary>
		public int VrInitialModeIndex
		{
			get => AppSettings.Instance.VrInitialMode == "SBS_LR" ? 1 : 0;
			set
			{
				var mode = value == 1 ? "SBS_LR" : "2D";
				if (AppSettings.Instance.VrInitialMode == mode) return;
				AppSettings.Instance.VrInitialMode = mode;
				AppSettings.Instance.Save();
				OnPropertyChanged();
			}
		}

		public bool IsVrScanning { get; set; }
		public bool IsNotVrScanning => !IsVrScanning;

		private string _vrScanStatusText = "";

		public string VrScanStatusText
		{
			get => _vrScanStatusText;
			set
			{
				if (value == _vrScanStatusText) return;
				_vrScanStatusText = value;
				OnPropertyChanged();
			}
		}

		private double _vrScanProgress;

		public double VrScanProgress
		{
			get => _vrScanProgress;
			set
			{
				// Changes smaller than 0.001 are ignored, so tiny progress steps raise no
				// notification.
				if (Math.Abs(value - _vrScanProgress) < 0.001) return;
				_vrScanProgress = value;
				OnPropertyChanged();
			}
		}

		public IRelayCommand CancelVrScanCommand { get; }

		#endregion

		/// <summary>
		/// Registers SettingsPagePrivate as a SettingsPage-typed dependency property with a null
		/// default.
		/// </summary>
		public static readonly DependencyProperty SettingsPagePrivateProperty =
			DependencyProperty.Register(nameof(SettingsPagePrivate), typeof(SettingsPage), typeof(SettingsPage),
				new PropertyMetadata(null));

		public string AboutPanelText =>
			$"{resourceLoader.GetString("AboutPanelText/TextBlock1")}\n{resourceLoader.GetString("AboutPanelText/TextBlock2")}";

		public string LicenseTierText =>
			ViewModel.IsPro
				? resourceLoader.GetString("SettingsPage_License/TierPro")
				: resourceLoader.GetString("SettingsPage_License/TierFree");

		/// <summary>
		/// Keys that are null, empty or at most 7 characters come back unmasked (null as "");
		/// otherwise the text up to and including the second dash is kept, then three bullets, a
		/// dash and the last four characters, e.g. ABCD-EFGH-IJKL-MNOP gives ABCD-EFGH-•••-MNOP;
		/// with one dash only the first group stays, and with none only the bullets and last four
		/// remain.
		/// </summary>
		public string LicenseKeyMasked
		{
			get
			{
				var key = Services.LicenseService.LicenseKey;
				if (string.IsNullOrEmpty(key) || key.Length <= 7) return key ?? "";
				var last4 = key[^4..];
				var firstDash = key.IndexOf('-');
				var secondDash = firstDash > 0 ? key.IndexOf('-', firstDash + 1) : -1;
				var prefix = secondDash > 0 ? key[..(secondDash + 1)] : key[..(firstDash + 1)];
				return $"{prefix}\u2022\u2022\u2022-{last4}";
			}
		}

		/// <summary>
		/// A missing issue date, or one at or before the Unix epoch, gives the localized Unknown
		/// text; otherwise the date is shown in local time in the short date format.
		/// </summary>
		public string LicenseIssuedText
		{
			get
			{
				var ts = Services.LicenseService.IssuedDate is { } issued ? new DateTimeOffset(issued).ToUnixTimeSeconds() : 0;
				if (ts <= 0) return resourceLoader.GetString("SettingsPage_License/Unknown");
				return DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime.ToString("d");
			}
		}

		public bool IsPro => ViewModel.IsPro;

		/// <summary>
		/// Any exception from the activation dialog is shown as a toast with its message instead of
		/// propagating.
		/// </summary>
		public async Task CreateLicense()
		{
			try
			{
				await ProFeatureDialog.ShowInAppActivationDialogAsync(XamlRoot);
			}
			catch (Exception e)
			{
				ShowToast(e.Message, "\uE783");
			}
		}

		#region Version

		public string VersionDescription =>
			ViewModel.VersionDescription;

		#endregion

		#region Layout

		/// <summary>
		/// The page's own resources are searched first, then the application's; a resource that is
		/// not an IValueConverter fails the cast.
		/// </summary>
		private IValueConverter FindConverter(string key) =>
			(IValueConverter)(Resources.ContainsKey(key) ? Resources[key] : Application.Current.Resources[key]);

		/// <summary>
		/// Every path is resolved under this page's ViewModel property, e.g. "IsPro" becomes
		/// ViewModel.IsPro; a converter is looked up only when a key is given.
		/// </summary>
		private Binding ViewModelBinding(string path, BindingMode mode = BindingMode.OneWay, string converterKey = null) =>
			new()
			{
				Source = this,
				Path = new PropertyPath($"ViewModel.{path}"),
				Mode = mode,
				Converter = converterKey is null ? null : FindConverter(converterKey)
			};

		/// <summary>
		/// Creates a TextBlock whose Text follows the given path one way.
		/// </summary>
		private TextBlock BoundText(string path)
		{
			var textBlock = new TextBlock();
			textBlock.SetBinding(TextBlock.TextProperty, ViewModelBinding(path));
			return textBlock;
		}

		/// <summary>
		/// Sections are stacked in this order: license, missing files, shortcuts, VR, exclusions.
		/// </summary>
		private StackPanel CreateSettingsLayout()
		{
			var root = new StackPanel();
			root.Children.Add(CreateLicenseLayout());
			root.Children.Add(CreateMissingFilesLayout());
			root.Children.Add(CreateShortcutsLayout());
			root.Children.Add(CreateVrLayout());
			root.Children.Add(CreateExclusionsLayout());
			return root;
		}

		private StackPanel CreateLicenseLayout()
		{
			// The pro and free panels bind to the same IsPro value through converters keyed as
			// normal and inverse.
			var proPanel = new StackPanel();
			proPanel.SetBinding(UIElement.VisibilityProperty,
				ViewModelBinding("IsPro", converterKey: "BoolToVisibilityConverter"));

			var freePanel = new StackPanel();
			freePanel.SetBinding(UIElement.VisibilityProperty,
				ViewModelBinding("IsPro", converterKey: "InverseBoolToVisibilityConverter"));

			var tierText = BoundText("LicenseTierText");
			tierText.SetBinding(TextBlock.ForegroundProperty,
				ViewModelBinding("IsPro", converterKey: "BoolToProBadgeForegroundConverter"));

			// The badge's text color, background and border all come from IsPro through separate
			// converters.
			var badge = new Border { Child = tierText };
			badge.SetBinding(Border.BackgroundProperty,
				ViewModelBinding("IsPro", converterKey: "BoolToProBadgeBackgroundConverter"));
			badge.SetBinding(Border.BorderBrushProperty,
				ViewModelBinding("IsPro", converterKey: "BoolToProBadgeBorderConverter"));

			var section = new StackPanel();
			section.Children.Add(proPanel);
			section.Children.Add(freePanel);
			section.Children.Add(BoundText("LicenseIssuedText"));
			section.Children.Add(BoundText("LicenseKeyMasked"));
			section.Children.Add(badge);
			section.Children.Add(BoundText("VersionDescription"));
			return section;
		}

		private StackPanel CreateMissingFilesLayout()
		{
			var section = new StackPanel();
			section.Children.Add(BoundText("SelectedMissingFilesSection"));
			return section;
		}

		private StackPanel CreateShortcutsLayout()
		{
			// The grid's loading state, item count, items and title each come from its own
			// binding.
			var shortcutsView = new FluentGridView();
			shortcutsView.SetBinding(FluentGridView.IsLoadingProperty, ViewModelBinding("ShortcutLoading"));
			shortcutsView.SetBinding(FluentGridView.ItemsCountProperty,
				ViewModelBinding("KeyboardShortCutsPrivate.Count"));
			shortcutsView.SetBinding(FluentGridView.MyItemsSourceProperty, ViewModelBinding("KeyboardShortCuts"));
			shortcutsView.SetBinding(FluentGridView.MyTitleProperty, ViewModelBinding("KeyboardShortCutsTitle"));

			var section = new StackPanel();
			section.Children.Add(shortcutsView);
			section.Children.Add(BoundText("KeyboardShortCutsPrivate.Count"));
			return section;
		}

		private StackPanel CreateVrLayout()
		{
			var scanButton = new Button();
			// The scan button is enabled only while IsNotVrScanning is true.
			scanButton.SetBinding(Control.IsEnabledProperty, ViewModelBinding("IsNotVrScanning"));

			var scanningPanel = new StackPanel();
			scanningPanel.SetBinding(UIElement.VisibilityProperty,
				ViewModelBinding("IsVrScanning", converterKey: "BoolToVisibilityConverter"));

			var idleStatus = BoundText("VrScanStatusText");
			idleStatus.SetBinding(UIElement.VisibilityProperty,
				ViewModelBinding("IsVrScanning", converterKey: "InverseBoolToVisibilityConverter"));

			var scanProgress = new ProgressBar();
			scanProgress.SetBinding(ProgressBar.ValueProperty, ViewModelBinding("VrScanProgress"));

			var cancelButton = new Button();
			// OneTime binding reads the command once when the binding is applied; later
			// replacement of the property would not reach the button.
			cancelButton.SetBinding(Button.CommandProperty,
				ViewModelBinding("CancelVrScanCommand", BindingMode.OneTime));

			var curvatureToggle = new ToggleSwitch();
			// TwoWay bindings send user edits through the setters above, so toggling, sliding or
			// choosing a mode saves settings immediately and the slider value is clamped.
			curvatureToggle.SetBinding(ToggleSwitch.IsOnProperty,
				ViewModelBinding("VrCurvatureEnabled", BindingMode.TwoWay));

			var curvaturePanel = new StackPanel();
			curvaturePanel.SetBinding(UIElement.VisibilityProperty,
				ViewModelBinding("VrCurvatureEnabled", converterKey: "BoolToVisibilityConverter"));

			var curvatureSlider = new Slider();
			curvatureSlider.SetBinding(Slider.ValueProperty,
				ViewModelBinding("VrCurvatureAmount", BindingMode.TwoWay));

			var initialModeBox = new ComboBox();
			initialModeBox.SetBinding(ComboBox.SelectedIndexProperty,
				ViewModelBinding("VrInitialModeIndex", BindingMode.TwoWay));

			var section = new StackPanel();
			section.Children.Add(scanButton);
			section.Children.Add(scanningPanel);
			section.Children.Add(idleStatus);
			section.Children.Add(scanProgress);
			section.Children.Add(BoundText("VrScanStatusText"));
			section.Children.Add(cancelButton);
			section.Children.Add(curvatureToggle);
			section.Children.Add(curvaturePanel);
			section.Children.Add(curvatureSlider);
			section.Children.Add(BoundText("VrCurvatureAmount"));
			section.Children.Add(initialModeBox);
			return section;
		}

		private StackPanel CreateExclusionsLayout()
		{
			// Each empty-state text shows through its NoExcluded flag next to the matching list.
			var noExcludedFilesText = BoundText("ExcludedFilesEmpty");
			noExcludedFilesText.SetBinding(UIElement.VisibilityProperty,
				ViewModelBinding("NoExcludedFiles", converterKey: "BoolToVisibilityConverter"));

			var excludedFilesView = new GridView();
			excludedFilesView.SetBinding(ItemsControl.ItemsSourceProperty, ViewModelBinding("ExcludedFiles"));

			var noExcludedFoldersText = BoundText("ExcludedFoldersEmpty");
			noExcludedFoldersText.SetBinding(UIElement.VisibilityProperty,
				ViewModelBinding("NoExcludedFolders", converterKey: "BoolToVisibilityConverter"));

			var excludedFoldersList = new ItemsControl();
			excludedFoldersList.SetBinding(ItemsControl.ItemsSourceProperty, ViewModelBinding("ExcludedFolders"));

			var section = new StackPanel();
			section.Children.Add(noExcludedFilesText);
			section.Children.Add(excludedFilesView);
			section.Children.Add(BoundText("ExcludedFilesTitle"));
			section.Children.Add(noExcludedFoldersText);
			section.Children.Add(excludedFoldersList);
			section.Children.Add(BoundText("ExcludedFoldersTitle"));
			return section;
		}

		#endregion
	}

}
